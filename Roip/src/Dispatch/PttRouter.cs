/*
 * Routes encoded push-to-talk audio to transmit channels captured at key-down: Begin picks the
 * channels, Send forwards each frame to those still valid, and End sends each an empty frame and
 * clears the set. All three share one lock, so they cannot interleave.
 */
namespace Roip.Dispatch;

public sealed class PttRouter
{
    private readonly object guard = new();
    /// <summary>
    /// Each channel is paired with its Generation at capture time. If the generation changes later,
    /// the channel drops out of Send and ActiveKeys.
    /// </summary>
    private (ITransmitChannel Channel, long Generation)[] active = [];

    public IReadOnlyList<string> ActiveKeys
    {
        get
        {
            lock (guard)
                return active.Where(a => a.Channel.Ready && a.Channel.CanTransmit && a.Channel.Generation == a.Generation).Select(a => a.Channel.Key).ToArray();
        }
    }

    public void BeginRequest(IEnumerable<ITransmitChannel> channels, IEnumerable<string> selectedKeys,
        string? individualKey, bool respectBusy)
    {
        var selected = selectedKeys.ToHashSet(StringComparer.Ordinal);
        // A non-null individualKey targets only the channel with that key and ignores the selected
        // keys.
        Begin(channels.Where(c => individualKey is null ? selected.Contains(c.Key) : c.Key == individualKey),
            respectBusy);
    }

    // Only send handles the client has already accepted are captured. This closes the
    // previous start/end race without requiring an unbounded synchronous network send.
    public void Begin(IEnumerable<ITransmitChannel> selected, bool respectBusy)
    {
        lock (guard)
        {
            // Ending any previous transmission first means a new Begin never leaves earlier
            // channels keyed.
            End();
            active = selected
                .Select(c => (c, c.Generation))
                .Where(a => a.Item1.Ready && a.Item1.CanTransmit && (!respectBusy || !a.Item1.Busy) &&
                            a.Item1.Generation == a.Generation)
                .ToArray();
        }
    }

    public IReadOnlyList<string> Send(byte[] opus)
    {
        lock (guard)
        {
            return active.Where(a => a.Channel.Ready && a.Channel.Generation == a.Generation && a.Channel.CanTransmit &&
                                     a.Channel.TrySend(opus, a.Generation, false)).Select(a => a.Channel.Key).ToArray();
        }
    }

    public void End()
    {
        lock (guard)
        {
            // Each captured channel gets an empty frame tagged with the generation it was captured
            // under.
            foreach (var (channel, generation) in active)
                channel.TrySend([], generation, true);
            active = [];
        }
    }
}
