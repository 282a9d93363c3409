/*
 * Captures microphone audio as 20 ms Opus frames for sending and plays received audio mixed with
 * push-to-talk beeps. The `gate` lock guards the device handles, encoder and transmit state, which
 * are shared between UI calls and the audio callback threads. Capture runs OnAudio, which gathers
 * PCM into fixed frames, encodes each one and raises AudioFrameCaptured. Playback pulls from
 * MixingSampleProvider through a 0.8 gain stage. Reconfigure tears down both devices and reopens
 * playback. The input device opens lazily on the first BeginTransmit and stays open across
 * StopTransmit.
 */
using System;
using System.Linq;
using App.Text;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.Wave;
using Roip.Dispatch;

namespace App;

internal sealed class VoiceTransmitter : IDisposable
{
    private readonly object gate = new();
    private readonly AudioMixBuffer mixBuffer = new();
    private readonly PttBeep beep = new();
    private readonly ISampleProvider speaker;
    /// <summary>
    /// 1920 bytes is 960 16-bit mono samples, one 20 ms frame at 48 kHz, the size passed to the
    /// Opus encoder.
    /// </summary>
    private readonly byte[] pcmBytes = new byte[1920];
    private string inputDevice = StringTable.GetText19();
    private string outputDevice = StringTable.GetText19();
    private WaveOutEvent? output;
    private WaveInEvent? input;
    private OpusEncoder? encoder;
    private int pcmCount;
    private bool transmitting;
    private bool isDisposed;
    private int level;

    // Invoked on audio/WinMM threads. Subscribers must marshal UI updates before touching controls.
    public event Action<byte[], byte[]>? AudioFrameCaptured;
    public event Action<string>? ErrorReported;

    public VoiceTransmitter()
    {
        speaker = new MixingSampleProvider(mixBuffer, beep);
    }

    public int Level { get => level; private set => level = value; }

    /// <summary>
    /// Transmit is stopped before the devices are swapped. The old devices are disposed outside the
    /// lock because the capture and playback callbacks take the same lock.
    /// </summary>
    public void Reconfigure(string selectedInput, string selectedOutput)
    {
        StopTransmit();
        WaveInEvent? oldInput;
        WaveOutEvent? oldOutput;
        lock (gate)
        {
            inputDevice = selectedInput;
            outputDevice = selectedOutput;
            oldInput = input;
            input = null;
            oldOutput = output;
            output = null;
        }

        oldInput?.Dispose();
        oldOutput?.Dispose();
        StartPlayback();
    }

    public void StartPlayback()
    {
        lock (gate)
        {
            if (isDisposed)
            {
                return;
            }
            // Prune runs even when output is already open, so each call also tidies the mix
            // buffer.
            mixBuffer.Prune();
            if (output is not null)
            {
                return;
            }
            try
            {
                // Stays -1 when no device's ProductName matches the chosen name; in WinMM, -1
                // selects the system default device.
                var selectedDevice = -1;
                for (var device = 0; device < WaveOut.DeviceCount; device++)
                {
                    if (WaveOut.GetCapabilities(device).ProductName == outputDevice)
                    {
                        selectedDevice = device;
                        break;
                    }
                }
                WaveOutEvent opened = new()
                {
                    DeviceNumber = selectedDevice,
                    DesiredLatency = 80,
                    NumberOfBuffers = 3
                };
                try
                {
                    opened.Init(new GainSampleProvider(speaker).ToWaveProvider16());
                    opened.Play();
                }
                catch
                {
                    // Disposes the half-opened device before the outer catch reports the failure,
                    // so nothing is left stored in `output`.
                    opened.Dispose();
                    throw;
                }
                output = opened;
                // Only a stop with an exception is handled. The reference check stops a late event
                // from clearing a device that Reconfigure has already replaced. With `output`
                // cleared, the next StartPlayback opens a new device.
                opened.PlaybackStopped += (_, stopped) =>
                {
                    if (stopped.Exception is null)
                    {
                        return;
                    }
                    lock (gate)
                    {
                        if (ReferenceEquals(output, opened))
                        {
                            output = null;
                        }
                    }
                    opened.Dispose();
                    ErrorReported?.Invoke(StringTable.GetText139());
                };
            }
            catch (Exception ex)
            {
                ErrorReported?.Invoke(StringTable.GetText20() + ex.Message);
            }
        }
    }

    /// <summary>
    /// An empty buffer is skipped, as is any buffer after Dispose.
    /// </summary>
    public void QueueIncomingAudio(string channel, uint speaker, byte[] pcm)
    {
        if (pcm.Length > 0 && !isDisposed)
        {
            mixBuffer.Add(channel, speaker, pcm);
        }
    }

    public void SetSourceMuted(string channel, bool muted) => mixBuffer.Mute(channel, muted);
    public void RemoveSource(string channel) => mixBuffer.Remove(channel);
    public void TriggerBeep(bool started) => beep.Trigger(started);

    public void BeginTransmit(Func<bool> canTransmit)
    {
        lock (gate)
        {
            if (isDisposed)
            {
                return;
            }
            // Muting starts before the device opens, and the final state is set from canTransmit
            // below. If canTransmit returns false, incoming audio is unmuted again.
            mixBuffer.SetTransmitMuted(true);
            try
            {
                if (input is null)
                {
                    var selectedDevice = -1;
                    for (var device = 0; device < WaveIn.DeviceCount; device++)
                    {
                        if (WaveIn.GetCapabilities(device).ProductName == inputDevice)
                        {
                            selectedDevice = device;
                            break;
                        }
                    }
                    WaveInEvent opened = new()
                    {
                        DeviceNumber = selectedDevice,
                        WaveFormat = new WaveFormat(48000, 16, 1),
                        BufferMilliseconds = 20
                    };
                    // The device is stored only after StartRecording succeeds, so a failed start
                    // leaves `input` null and the next BeginTransmit tries again.
                    opened.DataAvailable += OnAudio;
                    opened.RecordingStopped += (_, stopped) =>
                    {
                        if (stopped.Exception is null)
                        {
                            return;
                        }
                        lock (gate)
                        {
                            transmitting = false;
                            mixBuffer.SetTransmitMuted(false);
                            if (ReferenceEquals(input, opened))
                            {
                                input = null;
                            }
                        }
                        opened.Dispose();
                        ErrorReported?.Invoke(StringTable.GetText140() + stopped.Exception.Message);
                    };
                    try
                    {
                        opened.StartRecording();
                        input = opened;
                    }
                    catch
                    {
                        opened.Dispose();
                        throw;
                    }
                }
                // A new encoder and a zero pcmCount mean no part-frame from an earlier
                // transmission is joined onto this one.
                encoder = new OpusEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP)
                {
                    Bitrate = 16000,
                    Complexity = 3,
                    SignalType = OpusSignal.OPUS_SIGNAL_VOICE
                };
                pcmCount = 0;
                transmitting = canTransmit();
                mixBuffer.SetTransmitMuted(transmitting);
            }
            catch
            {
                // Unlike StartPlayback, failures here reset the state and are rethrown to the
                // caller rather than reported through ErrorReported.
                transmitting = false;
                mixBuffer.SetTransmitMuted(false);
                throw;
            }
        }
    }

    public void StopTransmit(Action? releaseServerAccess = null)
    {
        lock (gate)
        {
            transmitting = false;
            pcmCount = 0;
            Level = 0;
            try
            {
                // The callback runs under the lock. The finally still unmutes incoming audio if it
                // throws.
                releaseServerAccess?.Invoke();
            }
            finally
            {
                mixBuffer.SetTransmitMuted(false);
            }
        }
    }

    private void OnAudio(object? sender, WaveInEventArgs e)
    {
        lock (gate)
        {
            // The input device keeps running after StopTransmit, so buffers that arrive while not
            // transmitting are dropped here.
            if (!transmitting || encoder is null || isDisposed)
            {
                return;
            }
            try
            {
                int offset = 0;
                while (offset < e.BytesRecorded)
                {
                    // Copies only what fits in the current frame and carries the rest over.
                    // Example: with 1000-byte buffers, the first leaves pcmCount 1000, and the
                    // second adds 920 to complete a frame and starts the next with 80.
                    var count = Math.Min(pcmBytes.Length - pcmCount, e.BytesRecorded - offset);
                    Buffer.BlockCopy(e.Buffer, offset, pcmBytes, pcmCount, count);
                    offset += count;
                    pcmCount += count;
                    if (pcmCount >= pcmBytes.Length)
                    {
                        pcmCount = 0;
                        var pcm = new short[960];
                        Buffer.BlockCopy(pcmBytes, 0, pcm, 0, pcmBytes.Length);
                        // Peak absolute sample scaled to 0–100: a peak of 16384 gives 50, and
                        // -32768 gives 100.
                        Level = (int)(pcm.Max(static v => Math.Abs((int)v)) * 100d / 32768d);
                        var packet = new byte[1000];
                        var size = encoder.Encode(pcm, 0, 960, packet, 0, packet.Length);
                        Array.Resize(ref packet, size);
                        // pcmBytes is reused for the next frame, so subscribers get a copy. The
                        // event runs on the capture thread while the lock is held.
                        AudioFrameCaptured?.Invoke(packet, (byte[])pcmBytes.Clone());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any encode or subscriber failure ends transmission until the next BeginTransmit.
                transmitting = false;
                mixBuffer.SetTransmitMuted(false);
                ErrorReported?.Invoke(StringTable.GetText21() + ex.Message);
            }
        }
    }

    public void Dispose()
    {
        WaveInEvent? oldInput;
        WaveOutEvent? oldOutput;
        lock (gate)
        {
            // After this flag is set, StartPlayback, BeginTransmit, OnAudio and QueueIncomingAudio
            // all do nothing.
            isDisposed = true;
            transmitting = false;
            oldInput = input;
            input = null;
            oldOutput = output;
            output = null;
        }
        oldInput?.Dispose();
        oldOutput?.Dispose();
    }

    private sealed class GainSampleProvider(ISampleProvider waveProvider) : ISampleProvider
    {
        public WaveFormat WaveFormat => waveProvider.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var samples = waveProvider.Read(buffer, offset, count);
            for (var index = offset; index < offset + samples; index++)
            {
                // Scales only the samples actually read and keeps the result in range. Example:
                // 1.5 becomes 1.2 and is clamped to 1.0.
                buffer[index] = Math.Clamp(buffer[index] * 0.8f, -1f, 1f);
            }
            return samples;
        }
    }

    private sealed class MixingSampleProvider(AudioMixBuffer mixBuffer, PttBeep beep) : ISampleProvider
    {
        private readonly WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);

        public WaveFormat WaveFormat => waveFormat;

        /// <summary>
        /// Always reports the full count, so the playback device never sees the stream end.
        /// </summary>
        public int Read(float[] output, int offset, int count)
        {
            mixBuffer.Read(output, offset, count);
            beep.MixInto(output, offset, count);
            return count;
        }
    }
}
