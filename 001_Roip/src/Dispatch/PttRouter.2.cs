namespace Roip.Dispatch;

public sealed class PttRouter
{
    /// <summary>
    /// All reads and writes of the active set happen under this lock, so Begin, Send and End never
    /// interleave.
    /// </summary>
    private readonly object sync = new();
    private (ITransmitChannel Channel,long Gen)[] active = Array.Empty<(ITransmitChannel,long)>();
    public IReadOnlyList<string> ActiveKeys { get { lock(sync) return active.Where(a=>a.Channel.Ready&&a.Channel.CanTransmit&&a.Channel.Generation==a.Gen).Select(a=>a.Channel.Key).ToArray(); } }
    public void BeginRequest(IEnumerable<ITransmitChannel> channels,IEnumerable<string> selectedKeys,string? individualKey,bool respectBusy){var set=selectedKeys.ToHashSet(StringComparer.Ordinal);Begin(channels.Where(c=>individualKey!=null?c.Key==individualKey:set.Contains(c.Key)),respectBusy);}
    public void Begin(IEnumerable<ITransmitChannel> selected,bool respectBusy)
    {
        lock(sync)
        {
            // Any earlier transmission gets its closing frame before the new set replaces it, so a
            // channel is never left keyed.
            End();
            // Each channel's generation is captured at start, and frames stop once that channel's
            // generation moves on.
            active=selected.Select(c=>(c,c.Generation)).Where(a=>a.Item1.Ready&&a.Item1.CanTransmit&&(!respectBusy||!a.Item1.Busy)&&a.Item1.Generation==a.Item2).ToArray();
        }
    }
    /// <summary>
    /// Returns only the keys whose send succeeded, so channels that dropped out mid-transmission
    /// are left out.
    /// </summary>
    public IReadOnlyList<string> Send(byte[] opus)
    {
        lock(sync)
            return active.Where(a=>a.Channel.Ready&&a.Channel.Generation==a.Gen&&a.Channel.CanTransmit&&a.Channel.TrySend(opus,a.Gen,false)).Select(a=>a.Channel.Key).ToArray();
    }
    public void End()
    {
        lock(sync)
        {
            foreach(var p in active)
                p.Channel.TrySend(Array.Empty<byte>(),p.Gen,true);
            active=Array.Empty<(ITransmitChannel,long)>();
        }
    }
}
