namespace Roip.Dispatch;

/// <summary>
/// Stand-in for the program's hidden-strings table, which is not in these sources: every entry
/// returns its own name.
/// </summary>
public static class Localised
{
    public static readonly Texts L = new();

    public sealed class Texts
    {
        public string Disconnected => nameof(Disconnected);
        public string SessionEnded => nameof(SessionEnded);
        public string SynchronizationTimeout => nameof(SynchronizationTimeout);
        public string ServerHealthTimeout => nameof(ServerHealthTimeout);
        public string OutboundCapacity => nameof(OutboundCapacity);
        public string Connecting => nameof(Connecting);
        public string Connected => nameof(Connected);
        public string MalformedVoice => nameof(MalformedVoice);
    }
}
