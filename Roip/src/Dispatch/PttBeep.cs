namespace Roip.Dispatch;

/// <summary>Short 200 ms 900 Hz indicator generated once at 48 kHz.</summary>
// Short sidetone played locally so the operator hears their own key-down.
// Mixing it in adds no I/O work or allocation in the audio callback.
public sealed class PttBeep
{
    public const int SampleRate = 48_000;
    public const int Frequency = 900;
    public const int DurationMilliseconds = 200;
    private readonly object guard = new();
    private readonly float[] buffer = new float[SampleRate * DurationMilliseconds / 1000];
    private int position;

    public PttBeep()
    {
        // Keep the indicator conservative on speakers while a 2 ms envelope avoids clicks.
        const float ramp = SampleRate * 2 / 1000f;
        for (var i = 0; i < buffer.Length; i++)
        {
            // The envelope rises over the first 96 samples and falls over the last 96, so the
            // 9600-sample tone starts and ends at zero.
            var envelope = Math.Min(1, Math.Min(i, buffer.Length - 1 - i) / ramp);
            buffer[i] = 0.25f * envelope * (float)Math.Sin(2 * Math.PI * Frequency * i / SampleRate);
        }
        // Starting at the end keeps the beep silent until it is triggered.
        position = buffer.Length;
    }

    public void Trigger(bool enabled)
    {
        // Disabling moves the position to the end, which also cuts off a beep already playing.
        // Consecutive key-downs restart the tone instead of stacking it.
        lock (guard) position = enabled ? 0 : buffer.Length;
    }

    public void MixInto(float[] output, int offset, int count)
    {
        lock (guard)
        {
            // Adds at most the unplayed remainder, so repeated calls after the end mix nothing.
            var available = Math.Min(count, buffer.Length - position);
            for (var i = 0; i < available; i++)
                output[offset + i] += buffer[position++];
        }
    }
}
