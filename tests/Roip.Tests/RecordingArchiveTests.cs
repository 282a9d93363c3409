/*
 * Checks that RecordingArchive splits a stream of 20 ms PCM frames into WAV recordings, one per
 * burst, listed newest first and optionally by channel. A burst ends on its end marker, a change
 * of speaker or EndChannel. Retention removes recordings by age and by total size when the archive
 * starts, writes go through a bounded queue that counts dropped frames and reports failures, and
 * SetDirectoryAsync moves existing recordings. DisposeAsync is awaited before listing so every
 * queued frame is written.
 */
using System.Text.Json;
using NAudio.Wave;
using Roip.Dispatch;
using Xunit;

public class RecordingArchiveTests
{
    /// <summary>
    /// 960 samples of 2 bytes, so 50 frames make one second.
    /// </summary>
    private static readonly byte[] Frame = new byte[1920]; // 20 ms at 48 kHz 16-bit mono

    /// <summary>
    /// A unique folder per test, so runs cannot see each other's recordings.
    /// </summary>
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), "roip-archive-" + Guid.NewGuid().ToString("N"));

    private static void Talk(RecordingArchive archive, string key, string speaker, string direction, int frames, bool end)
    {
        // Only the last frame carries the end flag; the channel name is the key in upper case.
        for (var i = 0; i < frames; i++) archive.Add(key, key.ToUpperInvariant(), speaker, direction, Frame, end && i == frames - 1);
    }

    [Fact]
    public async Task BurstsBecomeRecordingsListedNewestFirstAndByChannel()
    {
        var archive = new RecordingArchive(RecordingArchive.PrepareDirectory(NewFolder()), 30, long.MaxValue);
        Talk(archive, "a", "Ann", "in", 50, false);   // ends when the speaker changes
        Talk(archive, "a", "Bob", "in", 25, true);    // ends on its end marker
        Talk(archive, "b", "Ann", "out", 10, false);  // ends on EndChannel
        archive.EndChannel("b");
        await archive.DisposeAsync();

        var all = archive.List(null, 10);
        // Worked example: 50 frames give 1 s, 25 give 0.5 s and 10 give 0.2 s; the last burst made
        // is listed first.
        Assert.Equal(new[] { "b/Ann/out/0.2", "a/Bob/in/0.5", "a/Ann/in/1" },
            all.Select(r => FormattableString.Invariant($"{r.ChannelKey}/{r.Speaker}/{r.Direction}/{r.Seconds}")));
        foreach (var recording in all)
        {
            using var wav = new WaveFileReader(recording.FilePath);
            Assert.Equal((48000, 16, 1), (wav.WaveFormat.SampleRate, wav.WaveFormat.BitsPerSample, wav.WaveFormat.Channels));
            // The WAV length must match the listed Seconds to three places.
            Assert.Equal(recording.Seconds, wav.TotalTime.TotalSeconds, 3);
        }
        Assert.Equal(new[] { "Bob", "Ann" }, archive.List("a", 10).Select(r => r.Speaker));
    }

    [Fact]
    public async Task TalkingOverAReceivedBurstKeepsBothWhole()
    {
        var archive = new RecordingArchive(RecordingArchive.PrepareDirectory(NewFolder()), 30, long.MaxValue);
        for (var i = 0; i < 10; i++)
        {
            archive.Add("a", "A", "Ann", "in", Frame, false);
            archive.Add("a", "A", "Me", "out", Frame, false);
        }
        // The empty end frame closes only Me's outgoing burst, so Ann's incoming burst goes on.
        archive.Add("a", "A", "Me", "out", [], true);   // the transmit's end marker closes only its own burst
        archive.Add("a", "A", "Ann", "in", Frame, true);
        await archive.DisposeAsync();
        // Ann has 11 frames, 0.22 s, and Me has 10, 0.2 s; the texts are sorted because both
        // bursts end close together.
        Assert.Equal(new[] { "Ann/in/0.22", "Me/out/0.2" },
            archive.List("a", 10).Select(r => FormattableString.Invariant($"{r.Speaker}/{r.Direction}/{r.Seconds}")).OrderBy(text => text));
    }

    [Fact]
    public async Task RetentionRemovesOldAndOversizeRecordings()
    {
        var folder = RecordingArchive.PrepareDirectory(NewFolder());
        var archive = new RecordingArchive(folder, 30, long.MaxValue);
        Talk(archive, "a", "Oldest", "in", 50, true);
        Talk(archive, "a", "Kept", "in", 50, true);
        Talk(archive, "a", "Aged", "in", 50, true);
        await archive.DisposeAsync();
        // The newest recording is made 40 days old: the archive's start removes it.
        var aged = archive.List(null, 1)[0];
        // Editing the stored sidecar changes the age the next start sees.
        File.WriteAllText(Path.ChangeExtension(aged.FilePath, ".json"), JsonSerializer.Serialize(aged with { StartedUtc = aged.StartedUtc.AddDays(-40) }));

        archive = new RecordingArchive(folder, 30, long.MaxValue);
        await archive.DisposeAsync();
        Assert.Equal(new[] { "Kept", "Oldest" }, archive.List(null, 10).Select(r => r.Speaker));

        archive = new RecordingArchive(folder, 30, long.MaxValue);
        // Each 1 s recording holds 96000 bytes of audio, so a 150000-byte limit keeps only the
        // newest.
        archive.SetRetention(30, 150_000); // room for one 1 s recording (96 kB), not two
        await archive.DisposeAsync();
        Assert.Equal(new[] { "Kept" }, archive.List(null, 10).Select(r => r.Speaker));
        // The kept recording leaves two files, its WAV and its JSON sidecar.
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public async Task FullQueueCountsDroppedFramesAndWriteFailuresAreReported()
    {
        var folder = NewFolder();
        var archive = new RecordingArchive(folder, 30, long.MaxValue);
        // A file where the folder should be makes the first write fail; the Error handler then
        // holds the writer while the queue fills.
        File.WriteAllText(folder, "");
        using var failed = new ManualResetEventSlim();
        using var resume = new ManualResetEventSlim();
        var errors = 0;
        archive.Error += _ => { errors++; failed.Set(); resume.Wait(); };
        const int frames = 10000;
        // 10000 two-byte frames are queued while the writer is held in the Error handler, so the
        // queue overflows.
        for (var i = 0; i < frames; i++) archive.Add("a", "A", "Ann", "in", [1, 2], false);
        Assert.True(failed.Wait(TimeSpan.FromSeconds(10)));
        File.Delete(folder);
        resume.Set();
        await archive.DisposeAsync();

        // At least one frame is dropped and at least two are not: the first failed one and one
        // that was written.
        Assert.InRange(archive.DroppedFrames, 1, frames - 2);
        Assert.Equal(1, errors);
        // Every frame that was not dropped, but the failed first one, is in the recording.
        using var wav = new WaveFileReader(archive.List("a", 1)[0].FilePath);
        // Worked example: every frame not dropped except the failed first one is written at 2
        // bytes each, so 10000 − dropped − 1 frames make the WAV length.
        Assert.Equal((frames - archive.DroppedFrames - 1) * 2, wav.Length);
    }

    [Fact]
    public async Task MovedRecordingsStayListable()
    {
        var first = RecordingArchive.PrepareDirectory(NewFolder());
        var second = NewFolder();
        var archive = new RecordingArchive(first, 30, long.MaxValue);
        Talk(archive, "a", "Ann", "in", 10, true);
        await archive.SetDirectoryAsync(second);
        Talk(archive, "a", "Bob", "in", 10, true);
        var blocked = Path.Combine(second, "file");
        File.WriteAllText(blocked, "");
        // Moving into a path under an existing file fails with an IOException, and the archive
        // stays in the second folder.
        await Assert.ThrowsAnyAsync<IOException>(() => archive.SetDirectoryAsync(blocked));
        await archive.DisposeAsync();

        var listed = archive.List(null, 10);
        Assert.Equal(new[] { "Bob", "Ann" }, listed.Select(r => r.Speaker));
        // Both recordings, the one made before the move and the one after, must exist under the
        // second folder, and the first folder must be left empty.
        Assert.All(listed, r => Assert.True(File.Exists(r.FilePath) && r.FilePath.StartsWith(Path.GetFullPath(second))));
        Assert.Empty(Directory.GetFiles(first));
    }
}
