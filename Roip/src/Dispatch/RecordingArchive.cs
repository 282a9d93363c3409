using System.Text.Json;
using System.Threading.Channels;
using NAudio.Wave;

namespace Roip.Dispatch;

/// <summary>
/// Records channel audio: each talk burst becomes one 48 kHz 16-bit mono WAV with its
/// RecordingInfo as JSON beside it. Add only queues; one background writer owns every file, so
/// the network and audio threads never wait on the disk.
/// </summary>
public sealed class RecordingArchive : IAsyncDisposable
{
    private static readonly WaveFormat Format = new(48000, 16, 1);
    // Frames that do not fit are dropped and counted rather than blocking the caller.
    private readonly Channel<Action> queue = Channel.CreateBounded<Action>(new BoundedChannelOptions(4096) { SingleReader = true });
    // One burst per channel and direction, so talking over a received burst splits neither.
    private readonly Dictionary<(string Channel, string Direction), (RecordingInfo Info, WaveFileWriter Writer)> open = new();
    private readonly Task writer;
    private volatile string directory;
    private int retentionDays;
    private long maxBytes;
    private long dropped;

    public RecordingArchive(string directory, int retentionDays, long maxBytes)
    {
        this.directory = directory;
        this.retentionDays = retentionDays;
        this.maxBytes = maxBytes;
        writer = Task.Run(RunAsync);
    }

    public event Action<string>? Error;

    public long DroppedFrames => Interlocked.Read(ref dropped);

    /// <summary>Creates the folder and proves it writable with a probe file; returns its full path.</summary>
    public static string PrepareDirectory(string path)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(full);
        var probe = Path.Combine(full, Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(probe, []);
        File.Delete(probe);
        return full;
    }

    /// <summary>
    /// A burst ends on end, on a change of speaker, or on EndChannel. An empty frame
    /// only carries the end marker.
    /// </summary>
    public void Add(string channelKey, string channelName, string speaker, string direction, byte[] pcm, bool end)
    {
        var at = DateTimeOffset.UtcNow;
        if (!queue.Writer.TryWrite(() => Write(channelKey, channelName, speaker, direction, pcm, end, at)))
            Interlocked.Increment(ref dropped);
    }

    public void EndChannel(string key) => Post(() =>
    {
        foreach (var slot in open.Keys.Where(slot => slot.Channel == key).ToList()) Close(slot);
    });

    public void SetRetention(int days, long maxBytes) => Post(() =>
    {
        retentionDays = days;
        this.maxBytes = maxBytes;
        Sweep();
    });

    /// <summary>
    /// Open recordings are closed, every finished one is moved, and recording goes on in the new
    /// folder; a failure is thrown to the caller and recording goes on in the old folder.
    /// </summary>
    public async Task SetDirectoryAsync(string path)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await queue.Writer.WriteAsync(() =>
        {
            try
            {
                foreach (var key in open.Keys.ToList()) Close(key);
                var target = PrepareDirectory(path);
                // The same folder again moves nothing.
                var same = string.Equals(target.TrimEnd('\\', '/'), Path.GetFullPath(directory).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                foreach (var info in same ? new List<RecordingInfo>() : List(null, int.MaxValue))
                {
                    File.Move(info.FilePath, Path.Combine(target, Path.GetFileName(info.FilePath)));
                    var json = Path.ChangeExtension(info.FilePath, ".json");
                    File.Move(json, Path.Combine(target, Path.GetFileName(json)));
                }
                directory = target;
                done.SetResult(true);
            }
            catch (Exception e) { done.SetException(e); }
        });
        await done.Task;
    }

    /// <summary>Finished recordings, newest first, of one channel or (null) all.</summary>
    public IReadOnlyList<RecordingInfo> List(string? channelKey, int max)
    {
        var folder = directory;
        if (!Directory.Exists(folder)) return [];
        var found = new List<RecordingInfo>();
        foreach (var json in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                // The WAV beside the JSON is the recording, wherever the folder has been moved.
                var wav = Path.ChangeExtension(json, ".wav");
                if (JsonSerializer.Deserialize<RecordingInfo>(File.ReadAllText(json)) is { } info
                    && (channelKey is null || info.ChannelKey == channelKey) && File.Exists(wav))
                    found.Add(info with { FilePath = wav });
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return found.OrderByDescending(r => r.StartedUtc).Take(max).ToList();
    }

    public async ValueTask DisposeAsync()
    {
        queue.Writer.TryComplete();
        await writer.ConfigureAwait(false);
    }

    private void Post(Action work)
    {
        // Commands must not be lost to a full queue: they wait for room instead.
        if (!queue.Writer.TryWrite(work)) _ = queue.Writer.WriteAsync(work).AsTask();
    }

    private async Task RunAsync()
    {
        Try(Sweep);
        await foreach (var work in queue.Reader.ReadAllAsync()) Try(work);
        foreach (var key in open.Keys.ToList()) Try(() => Close(key));
    }

    private void Try(Action work)
    {
        try { work(); }
        catch (Exception e) { Error?.Invoke(e.Message); }
    }

    private void Write(string key, string name, string speaker, string direction, byte[] pcm, bool end, DateTimeOffset at)
    {
        var slot = (key, direction);
        if (open.TryGetValue(slot, out var current) && current.Info.Speaker != speaker)
            Close(slot);
        if (pcm.Length > 0)
        {
            if (!open.TryGetValue(slot, out current))
            {
                Directory.CreateDirectory(directory);
                var id = at.UtcDateTime.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var path = Path.Combine(directory, id + ".wav");
                open[slot] = current = (new RecordingInfo(id, key, name, speaker, direction, at, 0, path), new WaveFileWriter(path, Format));
            }
            current.Writer.Write(pcm, 0, pcm.Length);
        }
        if (end) Close(slot);
    }

    /// <summary>The JSON is written only after the WAV is complete, so List never shows a recording in progress.</summary>
    private void Close((string, string) slot)
    {
        if (!open.TryGetValue(slot, out var current)) return;
        open.Remove(slot);
        var seconds = current.Writer.Length / (double)Format.AverageBytesPerSecond;
        current.Writer.Dispose();
        File.WriteAllText(Path.ChangeExtension(current.Info.FilePath, ".json"), JsonSerializer.Serialize(current.Info with { Seconds = seconds }));
        Sweep();
    }

    /// <summary>
    /// Deletes recordings older than the retention days, and, counting from the newest, every
    /// recording beyond the size limit.
    /// </summary>
    private void Sweep()
    {
        var cutoff = DateTimeOffset.UtcNow.AddDays(-retentionDays);
        long total = 0;
        foreach (var info in List(null, int.MaxValue))
        {
            var json = Path.ChangeExtension(info.FilePath, ".json");
            try
            {
                total += new FileInfo(info.FilePath).Length + new FileInfo(json).Length;
                if (info.StartedUtc >= cutoff && total <= maxBytes) continue;
                // The WAV goes first: one still open by a player stays listed and is retried later.
                File.Delete(info.FilePath);
                File.Delete(json);
            }
            catch (IOException) { }
        }
    }
}
