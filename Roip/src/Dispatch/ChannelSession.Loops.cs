using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Concentus;
using Roip.Clients;

namespace Roip.Dispatch;

public sealed partial class ChannelSession
{
    // Set when an attempt synchronised, so the next wait starts again at RetryMinimum.
    private bool synchronised;

    /// <summary>
    /// Reconnects until <see cref="DisposeAsync"/>. Waits start at RetryMinimum and double up to
    /// RetryMaximum. A rejected password waits on the recovery budget's delays, then asks for the
    /// current definition; none means the channel is gone and the session stops.
    /// </summary>
    private async Task RunAsync()
    {
        var stop = host.Token;
        var passwordRecovery = new PasswordRecoveryBudget(options.PasswordRetryUnit);
        var delay = options.RetryMinimum;
        var refresh = false;
        while (true)
        {
            TimeSpan? wait = null;
            synchronised = false;
            try
            {
                if (refresh)
                {
                    // No definition: the channel is gone or withdrawn, and the session stops.
                    if (await refreshCredentials!(server, stop) is not { } current) break;
                    server = current;
                    refresh = false;
                }
                SetStatus(Localised.L.Connecting);
                await ConnectOnceAsync(stop, passwordRecovery);
            }
            catch (Exception) when (stop.IsCancellationRequested) { break; }
            catch (Exception failure)
            {
                SetStatus(Localised.L.Disconnected);
                Error?.Invoke(failure.Message);
                refresh = failure is PasswordRecoveryFailure { Password: true } && refreshCredentials is not null;
                // Any other failure, or a spent budget, ends the recovery: the ordinary waits apply
                // and the next rejection starts a new budget, whose deadline no longer bounds
                // attempts.
                if (!refresh || (wait = passwordRecovery.NextDelay()) is null) passwordRecovery.Reset();
            }
            if (synchronised) delay = options.RetryMinimum;
            if (wait is null)
            {
                wait = delay;
                delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, options.RetryMaximum.Ticks));
            }
            try { await Task.Delay(wait.Value, stop); }
            catch (OperationCanceledException) { break; }
        }
        SetStatus(Localised.L.Disconnected);
    }

    /// <summary>
    /// Reads server frames until cancelled: synchronisation, pongs, rejection, denials, the users
    /// (names, channel, moderation and recording flags) and the other users' voice.
    /// </summary>
    private async Task ReadAsync(Stream stream, ChannelWriter<Outgoing> writer, Heartbeat heartbeat, Action onSynchronized, CancellationToken stop)
    {
        uint? self = null;
        var users = new Dictionary<uint, UserMessage>();
        var decoders = new Dictionary<uint, IOpusDecoder>();
        while (true)
        {
            var (type, body) = await Wire.ReadAsync(stream, stop);
            switch ((PacketType)type)
            {
                case PacketType.ServerSync:
                    self = Wire.Deserialize<SyncMessage>(body).Session;
                    ready = synchronised = true;
                    SetStatus(Localised.L.Connected);
                    onSynchronized();
                    if (server.ChannelId is { } channelId)
                        writer.TryWrite(new((ushort)PacketType.User, Wire.Serialize(new UserMessage { Session = self, ChannelId = channelId }), Generation, 0, false, false, 0));
                    break;
                case PacketType.Ping:
                    Interlocked.Exchange(ref heartbeat.LastPong, Stopwatch.GetTimestamp());
                    break;
                case PacketType.Reject:
                    var reject = Wire.Deserialize<RejectMessage>(body);
                    // Reject types 3 and 4 are a wrong user password and a wrong server password.
                    throw new PasswordRecoveryFailure(reject.Reason, reject.Type is 3 or 4);
                case PacketType.PermissionDenied:
                    Error?.Invoke(Wire.Deserialize<DeniedMessage>(body).Reason);
                    break;
                case PacketType.User:
                    // Absent fields are unchanged; a user first seen without a channel is in the
                    // root channel, 0.
                    var update = Wire.Deserialize<UserMessage>(body);
                    if (update.Session is not { } session) break;
                    if (!users.TryGetValue(session, out var user)) users[session] = user = new() { ChannelId = 0, Mute = false, Suppress = false, Recording = false };
                    user.Name = update.Name ?? user.Name;
                    user.ChannelId = update.ChannelId ?? user.ChannelId;
                    user.Mute = update.Mute ?? user.Mute;
                    user.Suppress = update.Suppress ?? user.Suppress;
                    user.Recording = update.Recording ?? user.Recording;
                    break;
                case PacketType.UserRemove:
                    var removed = Wire.Deserialize<UserRemoveMessage>(body);
                    if (removed.Session == self) throw new IOException(removed.Reason);
                    users.Remove(removed.Session);
                    decoders.Remove(removed.Session);
                    break;
                case PacketType.Voice:
                    ReceivedAudio? audio = null;
                    try { audio = Decode(body, users, decoders); }
                    catch (Exception exception) { Error?.Invoke(exception.Message); }
                    if (audio is null) break;
                    Interlocked.Exchange(ref lastKeyValue, Stopwatch.GetTimestamp());
                    Audio?.Invoke(audio);
                    break;
            }
            // This user is moderated when muted or suppressed, and may not transmit while another
            // user in its channel records.
            if (self is { } own && users.TryGetValue(own, out var me))
            {
                moderated = me.Mute == true || me.Suppress == true;
                recording = users.Any(other => other.Key != own && other.Value.ChannelId == me.ChannelId && other.Value.Recording == true);
            }
        }
    }

    /// <summary>
    /// Decodes one tunnelled Opus voice packet: header byte, session and sequence varints, then
    /// the frame length, whose bit 0x2000 marks the last frame, and the frame.
    /// </summary>
    private ReceivedAudio Decode(byte[] body, Dictionary<uint, UserMessage> users, Dictionary<uint, IOpusDecoder> decoders)
    {
        // The header's top three bits give the codec; 4 (0x80) is Opus.
        if (body.Length == 0 || body[0] >> 5 != 4) throw new InvalidDataException(Localised.L.MalformedVoice);
        var offset = 1;
        var session = (uint)Wire.ReadVarInt(body, ref offset);
        Wire.ReadVarInt(body, ref offset);
        var header = Wire.ReadVarInt(body, ref offset);
        var length = (int)(header & 0x1FFF);
        if (offset + length > body.Length) throw new InvalidDataException(Localised.L.MalformedVoice);
        if (!decoders.TryGetValue(session, out var decoder)) decoders[session] = decoder = OpusCodecFactory.CreateDecoder(48000, 1);
        // 5760 samples are 120 ms at 48 kHz, the longest Opus packet.
        var pcm = new short[5760];
        var samples = length == 0 ? 0 : decoder.Decode(body.AsSpan(offset, length), pcm, pcm.Length);
        var speaker = users.TryGetValue(session, out var user) ? user.Name ?? string.Empty : string.Empty;
        return new(Key, session, speaker, MemoryMarshal.AsBytes(pcm.AsSpan(0, samples)).ToArray(), (header & 0x2000) != 0);
    }
}
