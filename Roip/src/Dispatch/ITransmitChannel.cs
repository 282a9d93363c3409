namespace Roip.Dispatch;

// Per-channel operations the mixer/gate/PTT engines need. One
// implementation fronts a device; others can front anything that
// encodes Opus frames. Generation changes on every relock, so pending
// frames from an old period must never be mistaken for the new one's.
public interface ITransmitChannel
{
    string Key { get; }                     // transmit key
    long Generation { get; }                // bumps on relock
    bool Ready { get; }
    bool Busy { get; }
    /// <summary>
    /// Check before each send, since Ready and Busy can change between frames.
    /// </summary>
    bool CanTransmit { get; }
    /// <summary>
    /// Pass the Generation read before encoding; a frame tagged with an older generation belongs to
    /// a previous lock period. Set end on the period's last frame.
    /// </summary>
    bool TrySend(byte[] opus, long generation, bool end = false);
}
