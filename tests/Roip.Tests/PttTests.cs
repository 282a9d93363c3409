/*
 * Checks the parts of push-to-talk that run without a server: PttRouter choosing and closing
 * transmit channels, PttScopeGesture and PttGesture turning key state into presses, AudioMixBuffer
 * mixing 16-bit sources into floats, and PttBeep. TestChannel stands in for a real channel and
 * records every frame sent, so the router's choices can be read back.
 */
using Roip.Dispatch;
using Xunit;

public class PttTests
{
    /// <summary>
    /// Records length, generation and end flag for each frame instead of sending it, and always
    /// reports success.
    /// </summary>
    sealed class TestChannel(string key) : ITransmitChannel
    {
        public string Key => key;
        public long Generation { get; set; } = 1;
        public bool Ready { get; set; } = true;
        public bool Busy { get; set; }
        public bool CanTransmit { get; set; } = true;
        public List<(int Length, long Generation, bool End)> Sent { get; } = [];
        public bool TrySend(byte[] opus, long generation, bool end = false) { Sent.Add((opus.Length, generation, end)); return true; }
    }

    [Fact]
    public void RouterSendsToSelectedReadyChannelsAndClosesThem()
    {
        TestChannel a = new("a"), b = new("b") { Busy = true }, c = new("c") { CanTransmit = false }, d = new("d");
        var all = new[] { a, b, c, d };
        var router = new PttRouter();
        // b is busy, c cannot transmit and d is not selected, so when busy channels are respected
        // only a goes active.
        router.BeginRequest(all, ["a", "b", "c"], null, respectBusy: true);
        Assert.Equal(["a"], router.ActiveKeys);
        router.BeginRequest(all, ["a", "b", "c"], null, respectBusy: false);
        // Starting a new request first closes the channels that were active with an empty end
        // frame carrying their generation.
        Assert.Equal([(0, 1L, true)], a.Sent);
        // With busy ignored, b joins a.
        Assert.Equal(["a", "b"], router.Send([1, 2]));
        b.Generation = 2;
        // b's generation changed, so b is no longer sent to.
        Assert.Equal(["a"], router.Send([1]));
        // An individual key replaces the selection: only d is sent to, and b's last frame is an
        // empty end marker with generation 1.
        router.BeginRequest(all, ["a"], individualKey: "d", respectBusy: true);
        Assert.Equal((0, 1L, true), b.Sent.Last());
        Assert.Equal(["d"], router.Send([1]));
        // End closes the active channel with an end frame and clears the active set, so later
        // sends go nowhere.
        router.End();
        Assert.Equal((0, 1L, true), d.Sent.Last());
        Assert.Empty(router.ActiveKeys);
        Assert.Empty(router.Send([1]));
    }

    [Fact]
    public void GestureLatchesOnlyAfterARelease()
    {
        var gesture = new PttScopeGesture();
        // Before Suspend(false) nothing is reported; afterwards a press that was already held
        // still gives nothing until an all-released update has been seen.
        Assert.Null(gesture.Update(true, false, true, null));
        gesture.Suspend(false);
        Assert.Null(gesture.Update(true, false, true, null));
        Assert.Null(gesture.Update(false, false, false, null));
        // After that release, a press and then a keyed update each return a PttPress.
        Assert.Equal(new PttPress(null), gesture.Update(true, false, true, null));
        Assert.Equal(new PttPress("k"), gesture.Update(false, false, false, "k"));
        Assert.Null(gesture.Update(true, false, true, null));
        // After Disarm, updates give null again.
        gesture.Disarm();
        Assert.Null(gesture.Update(false, false, false, "k"));
    }

    [Fact]
    public void HotkeyNeedsEachModifierBit()
    {
        // Three keys are held down; the first call's mask 1|4 is met by them, mask 2 is not, and
        // an unheld main key fails even with no modifiers.
        var down = new HashSet<int> { 0x91, 0x11, 0x10 };
        Assert.True(PttGesture.Hotkey(0x91, 1 | 4, down.Contains));
        Assert.False(PttGesture.Hotkey(0x91, 2, down.Contains));
        Assert.False(PttGesture.Hotkey(0x92, 0, down.Contains));
    }

    [Fact]
    public void MixerSumsSourcesAndHonoursMutes()
    {
        var mix = new AudioMixBuffer();
        // Little-endian samples: 0x4000 is 0.5 and 0x2000 is 0.25; a's odd trailing byte is not a
        // whole sample.
        mix.Add("a", 1, [0x00, 0x40, 0x00, 0x40, 0x7F]);
        mix.Add("b", 2, [0x00, 0x20]);
        mix.Add("m", 3, [0x00, 0x40]);
        mix.Mute("m", true);
        var output = new float[3];
        mix.Read(output, 0, 3);
        // Worked example: sample 0 is a 0.5 plus b 0.25, giving 0.75; sample 1 is a's second 0.5;
        // muted m adds nothing.
        Assert.Equal([0.75f, 0.5f, 0f], output);
        mix.Add("m", 3, [0x00, 0x40]);
        mix.Mute("m", false);
        mix.Read(output, 0, 3);
        // After unmuting, m's frame is heard as 0.5.
        Assert.Equal([0.5f, 0f, 0f], output);
        mix.Add("a", 1, [0x00, 0x40]);
        mix.SetTransmitMuted(true);
        mix.Add("a", 1, [0x00, 0x40]);
        mix.SetTransmitMuted(false);
        mix.Read(output, 0, 3);
        // After transmit mute is switched on and off, nothing is read and no sources are left.
        Assert.Equal([0f, 0f, 0f], output);
        Assert.Equal(0, mix.SourceCount);
    }

    [Fact]
    public void BeepPlaysOnceWhenTriggeredAndStopsWhenDisabled()
    {
        var beep = new PttBeep();
        // The buffer holds one second of samples, so a single beep fits within it.
        var output = new float[PttBeep.SampleRate];
        beep.MixInto(output, 0, output.Length);
        // With no trigger, mixing adds nothing.
        Assert.All(output, s => Assert.Equal(0f, s));
        beep.Trigger(true);
        beep.MixInto(output, 0, output.Length);
        // The last non-zero sample is at 9598, so the beep spans 9600 samples and its final sample
        // is zero.
        Assert.Equal(9600, Array.FindLastIndex(output, s => s != 0) + 2);
        beep.Trigger(true);
        // Triggering with false after true cancels the pending beep, so the next mix stays silent.
        beep.Trigger(false);
        Array.Clear(output, 0, output.Length);
        beep.MixInto(output, 0, output.Length);
        Assert.All(output, s => Assert.Equal(0f, s));
    }
}
