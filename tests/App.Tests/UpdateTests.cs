/*
 * Exercises the update path end to end: UpdateClient checks the feed and downloads through a fake
 * HttpMessageHandler, then UpdateInstaller hands over to an updater process started from the
 * staging copy. Each test works in its own temp folder, and Dispose kills every process whose
 * command line names that folder before deleting it. Feed builds a release document whose hash and
 * size match the given bytes, so UpdateRelease.Parse accepts it. The process tests write a plan
 * file, start the updater and poll with Until for the files it creates.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Text;
using Roip.Dispatch;
using Xunit;

namespace App.Tests;

/// <summary>
/// The update jobs: the check and the download through a test handler, then the hand-over to the
/// updater (the program's own exe run from its staging copy), the install and the restart, on a
/// temp workspace with the stand-in installer.
/// </summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// Byte i holds i truncated to a byte, so the 200,000-byte body and its hash are the same on
    /// every run.
    /// </summary>
    static readonly byte[] Body = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
    /// <summary>
    /// The folder is created when the test instance is constructed, so each test starts with an
    /// empty workspace.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose()
    {
        // Processes still running from the folder are killed first, so the recursive delete does
        // not race an updater or restarted program.
        Assert.True(Exited(folder, kill: true));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task CheckReadsTheFeedAndDownloadReportsProgress()
    {
        // The feed URI gets a feed describing Body, and any other request gets Body itself, which
        // serves as the download.
        UpdateClient client = Client(request => Reply(request.RequestUri == UpdateRelease.Feed ? Feed(Body) : Body));
        UpdateRelease release = await client.CheckAsync(default);
        Assert.Equal((new Version(2, 0, 0), (long)Body.Length), (release.Version, release.Size));
        Reports progress = new();
        await client.DownloadAsync(release, Path.Combine(folder, "a"), progress, default);
        await UpdateClient.VerifyFileAsync(Path.Combine(folder, "a"), release.Sha256, release.Size, default);
        // All three progress reports for the 200,000-byte body are expected in this order, ending
        // at 100.
        Assert.Equal([40, 81, 100], progress.Values);
    }

    [Fact]
    public async Task RedirectsLeadOnlyToTheUpdateHosts()
    {
        // The mirror is one of the two hosts ValidateUrl accepts; plain HTTP to the loopback
        // address on port 9 is not.
        Uri mirror = new("https://update.mirror.example/feed.json");
        Uri elsewhere = new("http://127.0.0.1:9/feed.json");
        // Any URI other than the target gets a 302 to the target, so the first request is always
        // redirected once.
        HttpResponseMessage RedirectTo(Uri target, HttpRequestMessage request) => request.RequestUri == target
            ? Reply(Feed(Body))
            : new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = target } };
        Assert.Equal(new Version(2, 0, 0), (await Client(request => RedirectTo(mirror, request)).CheckAsync(default)).Version);
        await Assert.ThrowsAsync<InvalidDataException>(() => Client(request => RedirectTo(elsewhere, request)).CheckAsync(default));
        await Assert.ThrowsAsync<HttpRequestException>(() => Client(_ => new HttpResponseMessage(HttpStatusCode.NotFound)).CheckAsync(default));
    }

    [Fact]
    public async Task AlteredDownloadsAreRefused()
    {
        UpdateClient client = Client(_ => Reply(Body));
        UpdateRelease release = UpdateRelease.Parse(Encoding.UTF8.GetString(Feed(Body)));
        // The record copy differs only in Size, one byte short of the served body, so the download
        // must be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(release with { Size = Body.Length - 1 }, Path.Combine(folder, "a"), new Reports(), default));
        await client.DownloadAsync(release, Path.Combine(folder, "b"), new Reports(), default);
        // A correct file must still fail verification against a wrong hash or a size one byte too
        // large.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.VerifyFileAsync(Path.Combine(folder, "b"), new string('0', 64), release.Size, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.VerifyFileAsync(Path.Combine(folder, "b"), release.Sha256, release.Size + 1, default));
    }

    [Fact]
    public async Task HandOverRefusesAnInstallerThatFailsItsChecks()
    {
        UpdateRelease release = Installer();
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateInstaller.RunUpdateAsync(folder, release with { Sha256 = new string('0', 64) }, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateInstaller.RunUpdateAsync(folder, release with { Version = new Version(98, 0, 0) }, default));
        // The completion marker tells any updater to stand down; none was started.
        Assert.True(File.Exists(Path.Combine(folder, StringTable.GetText110())));
        Assert.False(Directory.Exists(Path.Combine(folder, StringTable.GetText186())));
    }

    [Fact]
    public async Task TheUpdaterWaitsForTheProgramRunsTheInstallerAndStartsTheProgramAgain()
    {
        UpdateRelease release = Installer();
        // The staging copy is made as the program makes it; its updater answers the hand-over, and
        // stands down when the program gives up.
        UpdateInstaller handoff = await UpdateInstaller.RunUpdateAsync(folder, release, default);
        // RunUpdateAsync has returned after the updater answered; writing the completion marker
        // must then make that updater exit.
        Assert.True(File.Exists(Path.Combine(folder, StringTable.GetText124())));
        handoff.WriteCompletionMarker();
        Assert.True(Exited(folder));
        // The markers from the first hand-over are removed so the updater started below begins
        // from a fresh update marker.
        File.Delete(Path.Combine(folder, StringTable.GetText110()));
        File.Delete(Path.Combine(folder, StringTable.GetText124()));
        new UpdateInstaller(folder).WriteUpdateMarker();
        string staging = Path.Combine(folder, StringTable.GetText186());
        // The program is a process that ends after the handshake, as the main window closes; the
        // staging copy stands for the installed program that is started again.
        using Process program = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        UpdateInstallPlan plan = new(program.Id, program.StartTime.ToUniversalTime().Ticks, staging, "99.0.0", release.Sha256, release.Size);

        // A plan whose parent started at another time is refused, and the updater's log says why.
        StartUpdater(plan with { ParentStartedUtcTicks = plan.ParentStartedUtcTicks - TimeSpan.TicksPerSecond });
        Assert.True(Until(() => File.Exists(Path.Combine(folder, StringTable.GetText116()))
            && File.ReadAllText(Path.Combine(folder, StringTable.GetText116())).Contains(StringTable.GetText123())));
        Assert.True(Exited(folder, kill: true));
        // A refused plan leaves no GetText124 file behind, unlike the accepted run below.
        Assert.False(File.Exists(Path.Combine(folder, StringTable.GetText124())));

        StartUpdater(plan);
        Assert.True(Until(() => File.Exists(Path.Combine(folder, StringTable.GetText124()))));
        program.Kill();
        Assert.True(Until(() => Directory.Exists(Path.Combine(folder, "data", StringTable.GetText18()))));
        Assert.Equal(plan.InstallerArguments(Path.Combine(folder, StringTable.GetText126())), File.ReadAllLines(Path.Combine(staging, "installer-arguments.txt")));
    }

    /// <summary>Starts the updater as RunUpdateAsync does; what it starts again keeps its data in the workspace.</summary>
    void StartUpdater(UpdateInstallPlan plan)
    {
        string planPath = Path.Combine(folder, StringTable.GetText118());
        File.WriteAllText(planPath, JsonSerializer.Serialize(plan));
        ProcessStartInfo start = new(Path.Combine(plan.TargetDirectory, StringTable.GetText135()), $"{StringTable.GetText2()} \"{planPath}\"") { UseShellExecute = false };
        // The restarted program keeps its data under the workspace, which is where the data folder
        // check above looks.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder, "data");
        start.EnvironmentVariables["ROIP_PROVISIONING_URL"] = "http://127.0.0.1:9";
        // Only the handle is released; the process keeps running and is found later by Exited
        // through its command line.
        Process.Start(start)!.Dispose();
    }

    /// <summary>The stand-in installer in the workspace, and the release that names it.</summary>
    UpdateRelease Installer()
    {
        string path = Path.Combine(folder, StringTable.GetText122());
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Installer.exe"), path);
        return UpdateRelease.Parse(Encoding.UTF8.GetString(Feed(File.ReadAllBytes(path), "99.0.0")));
    }

    static byte[] Feed(byte[] installer, string version = "2.0.0")
    {
        using SHA256 sha = SHA256.Create();
        // The hash is uppercase hex without dashes; Parse accepts either case and stores it
        // uppercase.
        string hash = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "");
        // schemaVersion must equal UpdateRelease.Installer.AbsoluteUri or Parse throws; notes is
        // omitted and so parses as empty.
        return Encoding.UTF8.GetBytes($"{{\"schemaVersion\":\"{UpdateRelease.Installer.AbsoluteUri}\",\"version\":\"{version}\",\"sha256\":\"{hash}\",\"bytes\":{installer.Length}}}");
    }

    static HttpResponseMessage Reply(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    static UpdateClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer) => new(new HttpClient(new Handler(answer)));

    /// <summary>
    /// Polls every 100 ms for up to 30 seconds and returns true as soon as the condition holds.
    /// </summary>
    static bool Until(Func<bool> condition)
    {
        for (Stopwatch wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(100))
            if (condition()) return true;
        return false;
    }

    /// <summary>Waits until no process runs from the folder (Linux: by command line), ending them if asked.</summary>
    static bool Exited(string folder, bool kill = false) => Until(() =>
    {
        Process[] running = Process.GetProcesses().Where(process =>
        {
            // /proc/PID/cmdline holds the process arguments; a process that ends or cannot be read
            // counts as not running from the folder.
            try { return File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(folder); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        }).ToArray();
        // Killed processes may still be listed on this pass, so Until keeps polling until none
        // remain.
        if (kill) foreach (Process process in running) process.Kill();
        return running.Length == 0;
    });

    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each request is answered synchronously by the test's function, with no network involved.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer(request));
    }

    sealed class Reports : IProgress<int>
    {
        public List<int> Values { get; } = [];
        /// <summary>
        /// Values are appended in the order Report is called.
        /// </summary>
        public void Report(int value) => Values.Add(value);
    }
}
