/*
 * Runs real ChannelSession connections against the shared voice server fixture, using options with
 * short timeouts and retry delays so connect, reconnect and credential retries happen within a
 * test. One test checks the session lifecycle from Start through Ready to dispose, one sends Opus
 * between two sessions and checks the decoded audio, and one checks that a rejected password leads
 * to the credentials callback.
 */
using System.Collections.Concurrent;
using Roip.Dispatch;
using Xunit;
using static VoiceServer;

public class ChannelSessionTests(VoiceServer voice) : IClassFixture<VoiceServer>
{
    /// <summary>
    /// Short timeouts, a one-second ping and retries between 100 ms and 1 s keep failures and
    /// recoveries quick in tests.
    /// </summary>
    private static readonly SessionOptions Fast = new()
    {
        ConnectTimeout = TimeSpan.FromSeconds(5), SyncTimeout = TimeSpan.FromSeconds(5), PingInterval = TimeSpan.FromSeconds(1),
        PasswordRetryUnit = TimeSpan.FromMilliseconds(50), RetryMinimum = TimeSpan.FromMilliseconds(100), RetryMaximum = TimeSpan.FromSeconds(1),
    };

    [Fact]
    public async Task ConnectsBecomesReadyAndStopsOnDispose()
    {
        var session = new ChannelSession(voice.Server("carol"), Fast);
        session.Start();
        await Until(() => session.Ready);
        Assert.True(session.CanTransmit);
        await session.DisposeAsync();
        // After dispose the session must no longer be ready and must report the disconnected text.
        Assert.False(session.Ready);
        Assert.Equal(Localised.L.Disconnected, session.Status);
    }

    [Fact]
    public async Task OpusFromOneSessionArrivesAsAudioOnTheOtherAndMalformedVoiceIsDropped()
    {
        await using var bob = new ChannelSession(voice.Server("bob"), Fast);
        await using var alice = new ChannelSession(voice.Server("alice"), Fast);
        var heard = new ConcurrentQueue<ReceivedAudio>();
        var errors = new ConcurrentQueue<string>();
        bob.Audio += heard.Enqueue;
        bob.Error += errors.Enqueue;
        // Bob starts first and is ready before Alice joins, so nothing Alice sends can arrive
        // before Bob listens.
        bob.Start();
        await Until(() => bob.Ready);
        alice.Start();
        await Until(() => alice.Ready);

        // An invalid Opus packet (code 3 with no frames) raises Error and the session stays up.
        Assert.True(alice.TrySend([0x03, 0x00], alice.Generation));
        await Until(() => !errors.IsEmpty);
        Assert.True(bob.Ready);

        var frame = VoiceServer.OpusFrame();
        Assert.True(alice.TrySend(frame, alice.Generation));
        await Until(() => heard.Count == 1);
        Assert.True(alice.TrySend(frame, alice.Generation, end: true));
        await Until(() => heard.Count == 2);
        // Each frame arrives as 1920 bytes of PCM, 960 16-bit samples or 20 ms at 48 kHz, named
        // after Alice and tagged with the receiving session's key.
        Assert.All(heard, audio => Assert.Equal(("alice", 1920, bob.Key), (audio.Speaker, audio.Pcm.Length, audio.Key)));
        // The end flag is carried through: the first frame is not the end, the second is.
        Assert.Equal([false, true], heard.Select(audio => audio.End));
        // The receiver is still Busy right after the end-flagged frame.
        Assert.True(bob.Busy);
    }

    [Fact]
    public async Task WrongServerPasswordAsksForCredentialsAndConnectsWithThem()
    {
        var asked = new ConcurrentQueue<ServerDefinition>();
        // The callback gets the server definition that failed and returns the one with the correct
        // password, which the session then uses.
        await using var session = new ChannelSession(voice.Server("dave", "wrong"), Fast, (server, _) =>
        {
            asked.Enqueue(server);
            return Task.FromResult(voice.Server("dave"));
        });
        session.Start();
        await Until(() => session.Ready);
        // The callback must run exactly once and must receive the wrong password.
        Assert.Equal("wrong", Assert.Single(asked).Password);
    }
}
