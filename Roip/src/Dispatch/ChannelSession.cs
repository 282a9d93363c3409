/*
 * Keeps one server connection and channel alive and carries its outgoing traffic. Start launches
 * RunAsync once in the background, and each ConnectOnceAsync attempt opens TCP, negotiates TLS,
 * sends version and credentials, then runs a writer, a reader and a pinger. All three share one
 * bounded queue until any of them ends. TrySend and SetRecording enqueue under gate, stamped with
 * the current generation, so the writer discards anything queued for an earlier connection.
 * DisposeAsync cancels the host source and waits for the run task to finish.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Roip.Clients;

namespace Roip.Dispatch;

/// <summary>
/// One live connection and channel, including connect, authentication, ping,
/// reconnect, and ordered voice-plane transmission.
/// </summary>
public sealed partial class ChannelSession : ITransmitChannel, IAsyncDisposable
{
    private ServerDefinition server;
    private readonly Func<ServerDefinition, CancellationToken, Task<ServerDefinition>>? refreshCredentials;
    private readonly SessionOptions options;
    private Task? runTask;
    private Task? disposeTask;
    private Channel<Outgoing>? outgoing;
    /// <summary>
    /// Incremented once per connection attempt that reaches the queue setup; read through
    /// Generation with Interlocked.
    /// </summary>
    private long generationValue;
    /// <summary>
    /// Burst number given to voice frames queued by TrySend; it advances only when an end frame is
    /// queued.
    /// </summary>
    private long nextBurst;
    private CancellationTokenSource? transmitCts;
    /// <summary>
    /// Busy compares against this Stopwatch timestamp.
    /// </summary>
    private long lastKeyValue;
    private volatile bool ready;
    private volatile bool recording;
    private volatile bool moderated;
    private readonly CancellationTokenSource host = new();
    private readonly object gate = new();
    /// <summary>
    /// Highest burst that has been ended; -1 lets every burst number from 0 upward through the
    /// writer's filter.
    /// </summary>
    private long pendingBurst = -1;
    private string status = Localised.L.Disconnected;

    public string Key => server.Key;
    public long Generation => Interlocked.Read(ref generationValue);
    public bool Ready => ready;
    public bool CanTransmit => ready && !recording && !moderated;
    /// <summary>
    /// True for 500 ms after the stored timestamp, e.g. 200 ms later it is still busy, 600 ms later
    /// it is not.
    /// </summary>
    public bool Busy => Stopwatch.GetElapsedTime(Interlocked.Read(ref lastKeyValue)) < TimeSpan.FromMilliseconds(500);
    public string Status => status;

    /// <summary>Raised for server audio. Handlers must not mutate the payload.</summary>
    public event Action<ReceivedAudio>? Audio;
    /// <summary>Raised when the session status changes.</summary>
    public event Action<string>? Changed;
    /// <summary>Raised for non-fatal protocol diagnostics such as malformed audio.</summary>
    public event Action<string>? Error;

    /// <summary>Creates a session without opening a socket.</summary>
    public ChannelSession(ServerDefinition server, SessionOptions? options = null, Func<ServerDefinition, CancellationToken, Task<ServerDefinition>>? refreshCredentials = null) { this.server = server; this.options = options ?? new(); this.refreshCredentials = refreshCredentials; }
    /// <summary>Begins reconnecting until <see cref="DisposeAsync"/>.</summary>
    public void Start() { lock (gate) runTask ??= Task.Run(RunAsync); }
    /// <summary>
    /// Changed handlers run synchronously on whichever thread changes the status.
    /// </summary>
    private void SetStatus(string value) { status = value; Changed?.Invoke(value); }
    /// <summary>Queues one stored Opus payload. Non-blocking and returns false when unavailable or full.</summary>
    public bool TrySend(byte[] opus, long generation, bool end = false) { lock (gate) { if (!ready || Generation != generation || outgoing is null) return false; var burst = nextBurst; if (end) { Interlocked.Exchange(ref pendingBurst, burst); nextBurst++; } var accepted = outgoing.Writer.TryWrite(new((ushort)PacketType.Voice, opus, generation, Stopwatch.GetTimestamp(), true, end, burst)); if (end && !accepted) transmitCts?.Cancel(); return accepted; } }
    /// <summary>Publishes this user's authoritative local recording state. Safe while disconnected.</summary>
    public void SetRecording(bool value) { lock (gate) { var writer = outgoing; if (writer is null) return; writer.Writer.TryWrite(new((ushort)PacketType.User, Wire.Serialize(new UserMessage { Recording = value }), Generation, 0, false, false, 0)); } }

    /// <summary>
    /// One TLS attempt: connect, authenticate, then run ping/read/write tasks.
    /// The first faulted task cancels and drains the other two.
    /// </summary>
    private async Task ConnectOnceAsync(CancellationToken stop, PasswordRecoveryBudget passwordRecovery)
    {
        // Stored as transmitCts, so cancelling it from TrySend also ends this attempt.
        var localStop = CancellationTokenSource.CreateLinkedTokenSource(stop);
        TcpClient? tcp = null;
        SslStream? tls = null;
        try
        {
            // A null Remaining means no deadline is applied.
            if (passwordRecovery.Remaining is { } remainingBudget)
            {
                // The connect/authentication attempt shares the fail-fast authentication deadline.
                localStop.CancelAfter(remainingBudget);
            }
            tcp = new() { NoDelay = true };
            CancellationTokenSource? connectTimeout = null;
            try
            {
                // Separate timeout sources give the TCP connect and the TLS handshake each a full
                // ConnectTimeout, both still bounded by localStop.
                connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(localStop.Token);
                connectTimeout.CancelAfter(options.ConnectTimeout);
                await tcp.ConnectAsync(server.Host, server.Port, connectTimeout.Token);
            }
            finally { connectTimeout?.Dispose(); }
            tls = new(tcp.GetStream(), false);
            CancellationTokenSource? handshakeTimeout = null;
            try
            {
                handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(localStop.Token);
                handshakeTimeout.CancelAfter(options.ConnectTimeout);
                await tls.AuthenticateAsClientAsync(new() { TargetHost = server.Host }, handshakeTimeout.Token);
            }
            finally { handshakeTimeout?.Dispose(); }
            await Wire.WriteAsync(tls, (ushort)PacketType.Version, Wire.Serialize(new VersionMessage()), localStop.Token);
            await Wire.WriteAsync(tls, (ushort)PacketType.Authentication, Wire.Serialize(new AuthMessage { Username = server.Login, Password = server.Password }), localStop.Token);

            // Holds 32 packets; in Wait mode TryWrite returns false when full instead of dropping
            // older items.
            var channel = Channel.CreateBounded<Outgoing>(new BoundedChannelOptions(32) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
            var generation = Interlocked.Increment(ref generationValue);
            // These fields are swapped under gate so TrySend never pairs the new queue with burst
            // counters from the old one. The incremented generation makes frames stamped with an
            // earlier generation get rejected.
            lock (gate) { outgoing = channel; transmitCts = localStop; nextBurst = 0; pendingBurst = -1; }
            // Each new connection starts with both flags cleared, so CanTransmit depends only on
            // ready.
            moderated = recording = false;
            var heartbeat = new Heartbeat();
            var writer = WriteAsync(tls, channel.Reader, generation, localStop.Token);
            // The callback clears the fail-fast deadline set above and resets the recovery budget.
            var reader = ReadAsync(tls, channel.Writer, heartbeat, () => { localStop.CancelAfter(Timeout.InfiniteTimeSpan); passwordRecovery.Reset(); }, localStop.Token);
            var ping = PingAsync(channel.Writer, heartbeat, localStop.Token);
            Exception? failure = null;
            try
            {
                // The outer await yields the first task to finish and the inner one rethrows its
                // exception. A normal finish still reaches the throw below, so any ending is
                // treated as a failure.
                await await Task.WhenAny(reader, writer, ping);
                throw new IOException(Localised.L.SessionEnded);
            }
            catch (Exception exception) { failure = exception; }
            // Teardown order: clearing ready makes TrySend refuse, cancellation and closing the
            // socket unblock pending I/O, and completing the queue ends the writer's loop before
            // all three are awaited.
            ready = false;
            localStop.Cancel();
            tcp.Close();
            channel.Writer.TryComplete();
            // Exceptions from the other two tasks are swallowed; only the first failure is
            // reported.
            try { await Task.WhenAll(reader, writer, ping); } catch { }
            // Rethrows with the original stack trace preserved.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        finally
        {
            localStop.Dispose();
            tls?.Dispose();
            tcp?.Dispose();
        }
    }

    /// <summary>Drains queued packets to the stream in order, dropping stale or superseded voice frames.</summary>
    private async Task WriteAsync(Stream stream, ChannelReader<Outgoing> queue, long generation, CancellationToken stop)
    {
        // Rises by 2 for each non-end voice frame, while an end frame reuses the last value. For
        // example, three frames are sent as 2, 4 and 6, and the end frame as 6.
        ulong expectedSequence = 0;
        await foreach (var packet in queue.ReadAllAsync(stop))
        {
            // Packets stamped for another connection are skipped.
            if (packet.Generation != generation) continue;
            var body = packet.Body;
            if (packet.Voice)
            {
                // Non-end frames are dropped when their burst has already ended or when they
                // waited in the queue longer than 250 ms.
                if ((!packet.End && packet.Burst <= Interlocked.Read(ref pendingBurst)) ||
                    (!packet.End && Stopwatch.GetElapsedTime(packet.Created) > TimeSpan.FromMilliseconds(250)))
                    continue;
                if (!packet.End) expectedSequence += 2;
                body = Wire.VoicePacket(body, expectedSequence, packet.End);
            }
            // Each write is limited to HealthTimeout, so a stalled stream faults the writer.
            using var send = CancellationTokenSource.CreateLinkedTokenSource(stop);
            send.CancelAfter(options.HealthTimeout);
            await Wire.WriteAsync(stream, packet.Type, body, send.Token);
        }
    }

    /// <summary>
    /// Fails the session when synchronisation takes longer than SyncTimeout, when no pong arrives
    /// within HealthTimeout, or when the queue is too full to accept a ping. Otherwise it queues a
    /// ping every PingInterval.
    /// </summary>
    private async Task PingAsync(ChannelWriter<Outgoing> writer, Heartbeat heartbeat, CancellationToken stop)
    {
        while (true)
        {
            stop.ThrowIfCancellationRequested();
            if (!ready && Stopwatch.GetElapsedTime(heartbeat.StartedAt) > options.SyncTimeout)
                throw new TimeoutException(Localised.L.SynchronizationTimeout);
            if (Stopwatch.GetElapsedTime(Interlocked.Read(ref heartbeat.LastPong)) > options.HealthTimeout)
                throw new TimeoutException(Localised.L.ServerHealthTimeout);
            if (!writer.TryWrite(new((ushort)PacketType.Ping, Wire.Serialize(new PingMessage { Timestamp = (ulong)Stopwatch.GetTimestamp() }), Generation, 0, false, false, 0)))
                throw new IOException(Localised.L.OutboundCapacity);
            await Task.Delay(options.PingInterval, stop);
        }
    }

    /// <summary>Cancels reconnect work, waits for it to stop, and releases the stop source.</summary>
    public ValueTask DisposeAsync()
    {
        // The ??= under gate lets concurrent or repeated callers share one dispose task.
        lock (gate) return new(disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        host.Cancel();
        if (runTask is not null) await runTask;
        host.Dispose();
    }

    /// <summary>
    /// Created is a Stopwatch timestamp used for the 250 ms age check, or 0 for non-voice packets;
    /// Burst groups voice frames for the end-of-burst filter.
    /// </summary>
    private sealed record Outgoing(ushort Type, byte[] Body, long Generation, long Created, bool Voice, bool End, long Burst = 0);

    /// <summary>
    /// Both timestamps start when the connection's tasks are created; PingAsync reads LastPong with
    /// Interlocked.
    /// </summary>
    private sealed class Heartbeat
    {
        public long StartedAt = Stopwatch.GetTimestamp();
        public long LastPong = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Password records whether the failure concerned the password rather than some other
    /// authentication problem.
    /// </summary>
    private sealed class PasswordRecoveryFailure(string message, bool password) : Exception(message)
    {
        public bool Password { get; } = password;
    }
}
