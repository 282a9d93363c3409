/*
 * Plain settable classes with defaults describing the dispatch workspace: open channel cards, web
 * cards, push-to-talk hotkey and options, audio devices, history retention and window layout.
 * OpenWebCard.ParseUrl validates user-entered web card addresses.
 */
namespace Roip.Dispatch;

public sealed class OpenChannel
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Transmit { get; set; }
    public bool Record { get; set; }
    public bool Muted { get; set; }
    public int? WorkspaceX { get; set; }
    public int? WorkspaceY { get; set; }
}

public sealed class OpenWebCard
{
    public string Url { get; set; } = "";
    public int? WorkspaceX { get; set; }
    public int? WorkspaceY { get; set; }
    public int Width { get; set; } = 660;
    public int Height { get; set; } = 400;

    public static Uri? ParseUrl(string? text)
    {
        text = text?.Trim();
        if (text is null || text.Length is < 1 or > 4096 || text.Any(char.IsControl) ||
            !Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") || uri.Host.Length == 0 || uri.UserInfo.Length > 0)
            return null;
        return uri;
    }
}

public sealed class Workspace
{
    /// <summary>
    /// Lists start empty rather than null, so a workspace with no cards can be iterated directly.
    /// </summary>
    public List<OpenChannel> Channels { get; set; } = [];
    public List<OpenWebCard> WebCards { get; set; } = [];
    public int PttKey { get; set; } = 0x91;   // VK_SCROLL
    public int PttModifiers { get; set; }     // bits 1 Ctrl, 2 Alt, 4 Shift (PttGesture.Hotkey)
    public bool PttBeep { get; set; } = true;
    public bool RespectBusy { get; set; } = true;
    public string? InputDevice { get; set; } = "";
    public string? OutputDevice { get; set; } = "";
    public string? HistoryDirectory { get; set; } = "";
    public int HistoryDays { get; set; } = 30;
    public int HistoryGigabytes { get; set; } = 5;
    public int Width { get; set; } = 1180;
    public int Height { get; set; } = 760;
    public bool Maximized { get; set; }
    public bool ChannelSidebarCollapsed { get; set; }
    public string MapFilter { get; set; } = FilterFunctionsExtensions.DefaultFilter;
}
