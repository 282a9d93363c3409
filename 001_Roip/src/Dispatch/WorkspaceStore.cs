using System.Text.Json;

namespace Roip.Dispatch;

public sealed class OpenChannel
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Transmit { get; set; }
    public bool Record { get; set; }
    public bool Muted { get; set; }
}
public sealed class Workspace
{
    public List<OpenChannel> Channels { get; set; } = [];
    /// <summary>
    /// 0x91 is the Scroll Lock virtual-key code used as the default push-to-talk key.
    /// </summary>
    public int PttKey { get; set; } = 0x91;   // VK_SCROLL
    public int PttModifiers { get; set; }     // Win32 MOD_* bitfield (Alt/Ctrl/Shift/Win)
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
}
public sealed class WorkspaceStore
{
    private string directory;
    private readonly object gate = new();
    public WorkspaceStore(string directory) => this.directory = directory;
    public string FilePath => Path.Combine(directory, "workspace.json");
    public void Save(Workspace workspace)
    {
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            var temp = FilePath + ".tmp";
            // FileShare.None keeps other handles off the temporary file while it is written.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, workspace, new JsonSerializerOptions { WriteIndented = true });
                // Flush(true) forces the bytes to disk before the rename, so a crash leaves either
                // the old or the new file complete.
                stream.Flush(true);
            }
            // The previous file is kept as .bak before being replaced.
            if (File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".bak", true);
            // The overwriting move replaces workspace.json in one step; readers never see a
            // half-written file.
            File.Move(temp, FilePath, true);
        }
    }
}
