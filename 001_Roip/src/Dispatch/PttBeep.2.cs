namespace Roip.Dispatch;

// Short sidetone played locally so the operator hears their own key-down.
// Mixing it in adds no I/O work or allocation in the audio callback.
public sealed class PttBeep
{
    public const int SampleRate = 48_000;
    public const int Frequency = 900;
    public const int DurationMilliseconds = 200;

    private static readonly float[] Tone = BuildTone();
    private readonly object gate = new();
    private int position = Tone.Length;

    public void Trigger(bool enabled)
    {
        // Consecutive key-downs restart the tone instead of stacking it.
        // Disabled means silence the current tone.
        lock (gate) position = enabled ? 0 : Tone.Length;
    }

    public void MixInto(float[] output, int offset, int count)
    {
        lock (gate)
        {
            // Only the part of the tone that remains is mixed; once position reaches Tone.Length
            // nothing is added.
            int copied = Math.Min(count, Tone.Length - position);
            for (int i = 0; i < copied; i++) output[offset + i] += Tone[position++];
        }
    }

    private static float[] BuildTone()
    {
        // 48,000 × 200 / 1,000 = 9,600 samples.
        var tone = new float[SampleRate * DurationMilliseconds / 1_000];
        for (int i = 0; i < tone.Length; i++)
        {
            // 2 ms linear fades avoid a click at the start and end of the beep.
            float fade = Math.Min(1f, Math.Min(i, tone.Length - 1 - i) / 96f);
            tone[i] = 0.25f * fade * (float)Math.Sin(2 * Math.PI * Frequency * i / SampleRate);
        }
        return tone;
    }
}
