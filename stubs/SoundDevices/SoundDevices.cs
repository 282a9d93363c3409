// Stand-in for the Windows sound-device layer (WaveOut/WaveIn), which this machine lacks: playback
// appends to the WAV file named by ROIP_AUDIO_OUT, capture plays the 48 kHz 16-bit mono WAV file
// named by ROIP_AUDIO_IN (silence when unset or ended), both at real-time pace.
using System.Diagnostics;

namespace NAudio.Wave;

public readonly struct WaveOutCapabilities(string productName) { public string ProductName => productName; }

public readonly struct WaveInCapabilities(string productName) { public string ProductName => productName; }

/// <summary>The one output device: the file named by ROIP_AUDIO_OUT.</summary>
public static class WaveOut
{
    public static int DeviceCount => 1;
    public static WaveOutCapabilities GetCapabilities(int device) => new("ROIP_AUDIO_OUT");
}

/// <summary>The one input device: the file named by ROIP_AUDIO_IN.</summary>
public static class WaveIn
{
    public static int DeviceCount => 1;
    public static WaveInCapabilities GetCapabilities(int device) => new("ROIP_AUDIO_IN");
}

/// <summary>Runs a loop on its own thread, its steps paced to real time by the bytes they handle.</summary>
public abstract class PacedDevice : IDisposable
{
    private Thread? thread;
    private volatile bool running;

    protected void Begin()
    {
        if (running) throw new InvalidOperationException("Already running.");
        running = true;
        thread = new Thread(Run) { IsBackground = true };
        thread.Start();
    }

    public void Stop()
    {
        running = false;
        if (thread != Thread.CurrentThread) thread?.Join();
        thread = null;
    }

    public void Dispose() => Stop();

    /// <summary>Returns the bytes the step handled; 0 ends the loop.</summary>
    protected abstract int Step();
    protected abstract int BytesPerSecond { get; }
    protected abstract void Stopped(Exception? error);

    private void Run()
    {
        Exception? error = null;
        try
        {
            var clock = Stopwatch.StartNew();
            long done = 0;
            while (running)
            {
                if (done * 1000 / BytesPerSecond > clock.ElapsedMilliseconds) { Thread.Sleep(5); continue; }
                var bytes = Step();
                if (bytes <= 0) break;
                done += bytes;
            }
        }
        catch (Exception e) { error = e; }
        running = false;
        Stopped(error);
    }
}

public sealed class WaveOutEvent : PacedDevice
{
    private static readonly object FileGate = new();
    private IWaveProvider? provider;
    private FileStream? file;
    private byte[] chunk = [];

    public int DeviceNumber { get; set; } = -1;
    /// <summary>
    /// These latency and buffer settings are never read here. In NAudio they size the playback
    /// buffers.
    /// </summary>
    public int DesiredLatency { get; set; } = 300;
    public int NumberOfBuffers { get; set; } = 2;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => provider = waveProvider;

    public void Play()
    {
        var format = provider?.WaveFormat ?? throw new InvalidOperationException("Init was not called.");
        chunk = new byte[format.AverageBytesPerSecond / 50 / format.BlockAlign * format.BlockAlign];
        var path = Environment.GetEnvironmentVariable("ROIP_AUDIO_OUT");
        if (!string.IsNullOrEmpty(path))
        {
            file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            lock (FileGate) if (file.Length < 44) WriteHeader(file, format);
        }
        Begin();
    }

    protected override int BytesPerSecond => provider!.WaveFormat.AverageBytesPerSecond;

    protected override int Step()
    {
        var read = provider!.Read(chunk, 0, chunk.Length);
        if (read > 0 && file is not null)
        {
            lock (FileGate)
            {
                file.Seek(0, SeekOrigin.End);
                file.Write(chunk, 0, read);
                // The RIFF and data sizes follow each append, so the file is a whole WAV file at
                // any moment.
                var length = file.Length;
                WriteInt(file, 4, length - 8);
                WriteInt(file, 40, length - 44);
                file.Flush();
            }
        }
        return read;
    }

    protected override void Stopped(Exception? error)
    {
        file?.Dispose();
        file = null;
        // This stub raises PlaybackStopped on its own device thread. NAudio's WaveOutEvent instead
        // posts it to the synchronization context captured when it was created.
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    private static void WriteHeader(FileStream stream, WaveFormat format)
    {
        stream.SetLength(0);
        var writer = new BinaryWriter(stream);
        writer.Write("RIFF".ToCharArray());
        writer.Write(36);
        writer.Write("WAVEfmt ".ToCharArray());
        writer.Write(16);
        writer.Write((short)(format.Encoding == WaveFormatEncoding.IeeeFloat ? 3 : 1));
        writer.Write((short)format.Channels);
        writer.Write(format.SampleRate);
        writer.Write(format.AverageBytesPerSecond);
        writer.Write((short)format.BlockAlign);
        writer.Write((short)format.BitsPerSample);
        writer.Write("data".ToCharArray());
        writer.Write(0);
        writer.Flush();
    }

    private static void WriteInt(FileStream stream, long offset, long value)
    {
        stream.Seek(offset, SeekOrigin.Begin);
        stream.Write(BitConverter.GetBytes((int)value), 0, 4);
    }
}

public sealed class WaveInEvent : PacedDevice
{
    private WaveFileReader? source;
    private byte[] buffer = [];

    public int DeviceNumber { get; set; }
    /// <summary>
    /// Here WaveFormat only sizes the buffer and sets the pace. The file's bytes are passed on
    /// without conversion or a format check, whereas NAudio records in the requested format.
    /// </summary>
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        var path = Environment.GetEnvironmentVariable("ROIP_AUDIO_IN");
        source = string.IsNullOrEmpty(path) ? null : new WaveFileReader(path);
        buffer = new byte[WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000 / WaveFormat.BlockAlign * WaveFormat.BlockAlign];
        Begin();
    }

    protected override int BytesPerSecond => WaveFormat.AverageBytesPerSecond;

    protected override int Step()
    {
        var read = source?.Read(buffer, 0, buffer.Length) ?? 0;
        // After the file's end the device goes on delivering silence.
        Array.Clear(buffer, read, buffer.Length - read);
        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        return buffer.Length;
    }

    protected override void Stopped(Exception? error)
    {
        source?.Dispose();
        source = null;
        // Raised on the device thread, whereas NAudio posts RecordingStopped to the captured
        // synchronization context.
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }
}
