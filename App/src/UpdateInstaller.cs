/*
 * Moves an update from a downloaded installer in a workspace folder to an installed and restarted
 * application, across two processes. In the running app, RunUpdateAsync checks the installer,
 * copies selected files from the app folder into a staging subfolder, writes a JSON plan and
 * starts the staged executable on it. It returns once that copy acknowledges with a marker file.
 * The copy runs ExecuteInstallPlan: it holds a named mutex, validates the plan, waits for the
 * requesting process to exit, and then runs the installer and restarts the app. Marker files in
 * the workspace carry every signal between the two processes, and the installer only runs if the
 * update marker exists when the requester exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Text;
using Roip.Dispatch;

namespace App;

/// <summary>Owns an elevated updater transaction from release staging through cleanup.</summary>
sealed class UpdateInstaller
{
    /// <summary>
    /// Workspace folder in which the marker files are written.
    /// </summary>
    string directory;
    public const string MutexName = "Local\\ROIPDispatch.Updating";
    public UpdateInstaller(string directoryPath) { directory = directoryPath; }
    public string DirectoryPath => directory;
    /// <summary>
    /// ExecuteInstallPlan installs only if this marker exists once the requesting process has
    /// exited, so it must be written before that process exits.
    /// </summary>
    public void WriteUpdateMarker() => File.WriteAllText(Path.Combine(directory, StringTable.GetText108()), StringTable.GetText109());
    /// <summary>
    /// Called from a catch block before rethrowing, so an IOException here is swallowed and cannot
    /// replace the original exception.
    /// </summary>
    public void WriteCompletionMarker() { try { File.WriteAllText(Path.Combine(directory, StringTable.GetText110()), StringTable.GetText110()); } catch (IOException) { } }
    /// <summary>
    /// Only probes whether the mutex that ExecuteInstallPlan creates exists; disposing this handle
    /// has no effect on the process that holds it.
    /// </summary>
    public static bool IsInstanceRunning() { if (!Mutex.TryOpenExisting(StringTable.GetText111(), out Mutex? mutex)) return false; mutex.Dispose(); return true; }
    /// <summary>
    /// A new GUID per call gives every update attempt its own empty folder under the staging root.
    /// </summary>
    public static string CreateStagingDirectory() { var path = Path.Combine(StorageHelper.DataFolder, StringTable.GetText112(), Guid.NewGuid().ToString(StringTable.GetText11())); Directory.CreateDirectory(path); return path; }

    public static void CleanOldStagingDirectories()
    {
        try {
            string root = Path.Combine(StorageHelper.DataFolder, StringTable.GetText112());
            // Nothing is deleted while an updater holds the mutex, so its live workspace is left
            // alone.
            if (!Directory.Exists(root) || IsInstanceRunning()) return;
            // Age is judged by last write time; a folder last written 8 days ago is removed, while
            // one written 6 days ago is kept. A folder that fails to delete is skipped, so the
            // rest are still tried.
            foreach (string dir in Directory.EnumerateDirectories(root)) if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-7))
                try { Directory.Delete(dir, true); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
            StorageHelper.AppendLog(StringTable.GetText113() + ex.Message);
        }
    }

    static void VerifyFileVersion(string file, string version) {
        var info = FileVersionInfo.GetVersionInfo(file);
        var expected = Version.Parse(version);
        if (info.FileMajorPart != expected.Major || info.FileMinorPart != expected.Minor || info.FileBuildPart != expected.Build) throw new InvalidDataException(StringTable.GetText114());
    }

    public static async Task<UpdateInstaller> RunUpdateAsync(string workspace, UpdateRelease release, CancellationToken cancel)
    {
        var installer = new UpdateInstaller(workspace);
        try {
            // Hash and size are checked before anything is copied or launched.
            await UpdateClient.VerifyFileAsync(Path.Combine(workspace, StringTable.GetText122()), release.Sha256, release.Size, cancel);
            VerifyFileVersion(Path.Combine(workspace, StringTable.GetText122()), release.Version.ToString());
            using Process current = Process.GetCurrentProcess();
            // The start time in UTC ticks lets the updater tell this process apart from a later
            // one that reuses its id.
            var plan = new UpdateInstallPlan(current.Id, current.StartTime.ToUniversalTime().Ticks, Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
                release.Version.ToString(), release.Sha256, release.Size);
            plan.Validate();
            string stagingDir = Path.Combine(workspace, StringTable.GetText186());
            Directory.CreateDirectory(stagingDir);
            // Only the top level of the app folder is scanned, and only files that pass the name
            // and extension tests are copied. Overwrite is false, so a file already in the staging
            // folder makes the copy throw.
            await Task.Run(() => {
                foreach (string source in Directory.EnumerateFiles(AppContext.BaseDirectory)) {
                    cancel.ThrowIfCancellationRequested();
                    string name = Path.GetFileName(source);
                    bool copy = name == StringTable.GetText135() || Path.GetExtension(name).Equals(StringTable.GetText183(), StringComparison.OrdinalIgnoreCase);
                    if (!copy) copy = name == StringTable.GetText184() || name == StringTable.GetText185();
                    if (copy) File.Copy(source, Path.Combine(stagingDir, name), false);
                }
            }, cancel);
            string planPath = Path.Combine(workspace, StringTable.GetText118());
            await File.WriteAllTextAsync(planPath, JsonSerializer.Serialize(plan), cancel);
            // The staged copy is launched instead of the installed executable, so the updater runs
            // from outside AppContext.BaseDirectory.
            var startInfo = new ProcessStartInfo(Path.Combine(stagingDir, StringTable.GetText135())) { UseShellExecute = false, WorkingDirectory = stagingDir };
            startInfo.ArgumentList.Add(StringTable.GetText2());
            startInfo.ArgumentList.Add(planPath);
            using Process updater = Process.Start(startInfo) ?? throw new IOException(StringTable.GetText187());
            var wait = Stopwatch.StartNew();
            // Polls every 100 ms for the acknowledgement file that the updater writes once it
            // accepts the plan. It fails if the updater exits first or 20 seconds pass.
            while (!File.Exists(Path.Combine(workspace, StringTable.GetText124()))) {
                cancel.ThrowIfCancellationRequested();
                if (updater.HasExited || wait.Elapsed > TimeSpan.FromSeconds(20)) throw new IOException(StringTable.GetText188());
                await Task.Delay(100, cancel);
            }
            return installer;
        } catch {
            installer.WriteCompletionMarker();
            throw;
        }
    }

    /// <summary>
    /// Elevated updater entrypoint. Runs the installer described by the install plan
    /// given on its command line and restarts the application afterwards.
    /// </summary>
    public static void ExecuteInstallPlan(string planPath)
    {
        string workspace = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, StringTable.GetText115()));
        string logPath = Path.Combine(workspace, StringTable.GetText116());
        // Stays null on every early return; each of those leaves the method before the restart.
        string? restartPath = null;
        try {
            using (Mutex mutex = new(true, StringTable.GetText111(), out bool createdNew)) {
                // createdNew is false when the mutex already exists, so a second updater refuses
                // to run.
                if (!createdNew) throw new IOException(StringTable.GetText117());
                // Only the plan file inside the resolved workspace is accepted, compared
                // case-insensitively.
                if (!Path.GetFullPath(planPath).Equals(Path.Combine(workspace, StringTable.GetText118()), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(StringTable.GetText119());
                var plan = JsonSerializer.Deserialize<UpdateInstallPlan>(File.ReadAllText(planPath))
                    ?? throw new InvalidDataException(StringTable.GetText120());
                plan.Validate();
                var current = typeof(Program).Assembly.GetName().Version!;
                if (Version.Parse(plan.Version) <= new Version(current.Major, current.Minor, current.Build)) throw new InvalidDataException(StringTable.GetText121());
                string installerPath = Path.Combine(workspace, StringTable.GetText122());
                // GetProcessById throws if the requester has already exited, and the outer catch
                // reports that.
                using (Process parent = Process.GetProcessById(plan.ParentId)) {
                    // Comparing start times as well as the id keeps a reused process id from being
                    // taken for the requester. Mono derives a start time from the uptime, which
                    // two processes read up to its 10 ms step apart, so 100 ms are allowed.
                    if (Math.Abs(parent.StartTime.ToUniversalTime().Ticks - plan.ParentStartedUtcTicks) > TimeSpan.TicksPerMillisecond * 100) throw new InvalidDataException(StringTable.GetText123());
                    // This acknowledgement ends the requester's wait in RunUpdateAsync.
                    File.WriteAllText(Path.Combine(workspace, StringTable.GetText124()), StringTable.GetText124());
                    var wait = Stopwatch.StartNew();
                    // Waits in 200 ms steps. A completion marker means the requester gave up, so
                    // the updater quits silently, and after 2 minutes it fails.
                    while (!parent.WaitForExit(200)) {
                        if (File.Exists(Path.Combine(workspace, StringTable.GetText110()))) return;
                        if (wait.Elapsed > TimeSpan.FromMinutes(2)) throw new IOException(StringTable.GetText125());
                    }
                }
                if (File.Exists(Path.Combine(workspace, StringTable.GetText110())) || !File.Exists(Path.Combine(workspace, StringTable.GetText108()))) return;
                // The installer is verified again right before it runs, as the requester's check
                // was done earlier.
                UpdateClient.VerifyFileAsync(installerPath, plan.Sha256, plan.Size, CancellationToken.None).GetAwaiter().GetResult();
                VerifyFileVersion(installerPath, plan.Version);
                var startInfo = new ProcessStartInfo(installerPath) { UseShellExecute = false, WorkingDirectory = workspace };
                foreach (string arg in plan.InstallerArguments(Path.Combine(workspace, StringTable.GetText126()))) startInfo.ArgumentList.Add(arg);
                using Process installer = Process.Start(startInfo) ?? throw new IOException(StringTable.GetText127());
                installer.WaitForExit();
                File.AppendAllText(logPath, $"{DateTimeOffset.UtcNow.ToString(StringTable.GetText16())}{StringTable.GetText128()}{installer.ExitCode}{StringTable.GetText129()}");
                // This exit code shows a message and returns, so the app is not restarted.
                if (installer.ExitCode == 3010) { MessageBox.Show(StringTable.GetText130(), StringTable.GetText131()); return; }
                if (installer.ExitCode != 0) throw new IOException($"{StringTable.GetText132()}{installer.ExitCode}{StringTable.GetText133()}{workspace}{StringTable.GetText134()}");
                restartPath = Path.Combine(plan.TargetDirectory, StringTable.GetText135());
            }
            // Runs after the mutex block has closed, so the restarted app sees no running instance
            // and may clean old staging folders.
            Process.Start(new ProcessStartInfo(restartPath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(restartPath) });
        } catch (Exception ex) {
            // A failure to log is ignored so the error message still appears.
            try { File.AppendAllText(logPath, ex + Environment.NewLine); } catch { }
            MessageBox.Show(StringTable.GetText136() + ex.Message + StringTable.GetText137() + logPath, StringTable.GetText131(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
