/*
 * The main window of a push-to-talk voice client. It builds the layout, loads the saved workspace,
 * and wires voice capture, hotkeys and the recording archive together, then checks for and
 * installs updates. The constructor creates every collaborator before any event fires. If the
 * configured history directory cannot be prepared, it falls back to the default one. The window is
 * sized from the workspace, and hotkeys stay suspended until OnShown releases them. Update checks
 * run from the timer every six hours, or thirty minutes after a failure. InstallUpdateAsync checks
 * again, asks the user, downloads through a dialog, and then closes the form so that shutdown can
 * hand off to the installer.
 */
namespace App;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Roip.Clients;
using Roip.Dispatch;

[SupportedOSPlatform("windows")]
internal sealed partial class MainForm : global::System.Windows.Forms.Form
{
    /// <summary>
    /// Shown in the left panel title and passed to the provisioning URI and parser, so each
    /// download is tied to this machine.
    /// </summary>
    private readonly string machineId;
    private readonly WorkspaceStore store;
    private readonly Workspace workspace;
    private readonly HttpClient httpClient;
    /// <summary>
    /// Cancelled once, by OnFormClosing; its token stops update checks, provisioning downloads and
    /// logo downloads.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly LogoCache logoCache;
    private readonly RecordingArchive archive;
    private readonly VoiceTransmitter voice;
    private readonly PttRouter pttRouter;
    private readonly PttHotkeyMonitor hotkeys;
    /// <summary>
    /// Keyed by channel key. It is read from session audio callbacks and from ResolveServerAsync,
    /// which continues off the UI thread after ConfigureAwait(false).
    /// </summary>
    private readonly ConcurrentDictionary<string, ChannelState> channels = new();
    /// <summary>
    /// The server list from the last applied provisioning; the list box shows only the subset that
    /// matches the search text.
    /// </summary>
    private readonly List<ServerDefinition> servers = [];
    private readonly global::System.Windows.Forms.FlowLayoutPanel channelFlow;
    private readonly global::System.Windows.Forms.ListBox serverList;
    private readonly global::System.Windows.Forms.TextBox searchBox;
    private readonly global::System.Windows.Forms.PictureBox logoBox;
    private readonly global::System.Windows.Forms.Button pttButton;
    private readonly global::System.Windows.Forms.Label statusLabel;
    private readonly global::System.Windows.Forms.Label messageLabel;
    private readonly global::System.Windows.Forms.ProgressBar levelBar;
    private readonly global::System.Windows.Forms.Timer uiTimer;
    /// <summary>
    /// A single slot, so only one provisioning apply runs at a time, whether it comes from
    /// RefreshDirectoryAsync or ServerAccessCheck.ApplyWithGateAsync.
    /// </summary>
    private readonly global::System.Threading.SemaphoreSlim refreshGate = new(1, 1);
    private readonly HttpClient updateHttp = UpdateClient.CreateHttp();
    private readonly global::System.Windows.Forms.Button updateButton;
    private readonly global::System.Version version;
    /// <summary>
    /// The first automatic update check comes thirty seconds after construction.
    /// </summary>
    private DateTime nextUpdateCheck = DateTime.UtcNow.AddSeconds(30);
    private UpdateRelease? pendingUpdate;
    private UpdateInstaller? installer;
    private bool checkingUpdate;
    private bool installingUpdate;
    /// <summary>
    /// Set once shutdown begins; most handlers check it and stop early.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Set in the final step of OnFormClosing so the last Close call passes through the handler
    /// instead of being cancelled again.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Taken from the last applied provisioning. It chooses the 180-second or 10-second fallback
    /// refresh interval and drives the withdrawal of public test channels.
    /// </summary>
    private bool linked;
    private readonly object provisioningLock = new();
    /// <summary>
    /// The shared in-flight provisioning download, reused by callers and guarded by
    /// provisioningLock.
    /// </summary>
    private Task<Provisioning>? provisioningTask;
    /// <summary>
    /// Incremented for each download and stamped as its Revision, so a download started later
    /// compares greater.
    /// </summary>
    private long provisioningRequests;
    /// <summary>
    /// Revision of the provisioning applied last; it is read with Interlocked from
    /// ResolveServerAsync, which may run off the UI thread.
    /// </summary>
    private long appliedRevision;
    private Provisioning? latestProvisioning;
    /// <summary>
    /// The reply each downloaded provisioning was parsed from, kept for the refresh that applies
    /// it, which stores it for the next start.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Provisioning, string> provisioningReplies = new();
    /// <summary>
    /// MinValue makes the first timer tick restart playback and refresh the directory right away.
    /// </summary>
    private DateTime nextPlaybackCheck = DateTime.MinValue;
    private DateTime nextRefresh = DateTime.MinValue;
    private string voiceStatus = StringTable.GetText19();
    private string archiveWarning = StringTable.GetText19();
    private string refreshMessage = StringTable.GetText19();
    /// <summary>
    /// Set to 1 by OnVoiceError on any thread and consumed with Interlocked.Exchange by the timer
    /// tick, which does the UI-thread cleanup.
    /// </summary>
    private int voiceFailed;
    /// <summary>
    /// Builds the controls first and then loads the workspace, whose values decide the archive
    /// settings, window size and hotkey.
    /// </summary>
    public MainForm()
    {
        this.store = new(StorageHelper.DataFolder);
        this.httpClient = StorageHelper.CreateHttpClient();
        this.lifetime = new();
        this.logoCache = new(global::System.IO.Path.Combine(StorageHelper.DataFolder, StringTable.GetText35()));
        this.voice = new();
        this.pttRouter = new();
        this.hotkeys = new();
        this.channelFlow = new()
        {
            Dock = global::System.Windows.Forms.DockStyle.Fill,
            AutoScroll = true,
            Padding = new(18),
            BackColor = global::System.Drawing.Color.FromArgb(237, 242, 245)
        };
        this.serverList = new() { Dock = global::System.Windows.Forms.DockStyle.Fill, BorderStyle = global::System.Windows.Forms.BorderStyle.None, IntegralHeight = false, ItemHeight = 30 };
        this.searchBox = new() { Dock = global::System.Windows.Forms.DockStyle.Top, PlaceholderText = StringTable.GetText36(), Height = 34 };
        this.logoBox = new()
        {
            Dock = global::System.Windows.Forms.DockStyle.Top,
            Height = 106,
            SizeMode = global::System.Windows.Forms.PictureBoxSizeMode.Zoom,
            BackColor = global::System.Drawing.Color.White
        };
        this.pttButton = new()
        {
            Dock = global::System.Windows.Forms.DockStyle.Fill,
            Text = StringTable.GetText37(),
            BackColor = global::System.Drawing.Color.FromArgb(16, 101, 87),
            ForeColor = global::System.Drawing.Color.White,
            FlatStyle = global::System.Windows.Forms.FlatStyle.Flat,
            Font = new(StringTable.GetText25(), 14, global::System.Drawing.FontStyle.Bold)
        };
        this.statusLabel = new() { Dock = global::System.Windows.Forms.DockStyle.Top, Height = 27, TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft };
        this.messageLabel = new()
        {
            Dock = global::System.Windows.Forms.DockStyle.Bottom,
            Height = 27,
            AutoEllipsis = true,
            Padding = new(10, 4, 0, 0),
            ForeColor = global::System.Drawing.Color.DimGray
        };
        this.levelBar = new() { Dock = global::System.Windows.Forms.DockStyle.Right, Width = 70, Maximum = 100 };
        this.uiTimer = new() { Interval = 150 };
        this.updateButton = new() { Text = StringTable.GetText38(), Width = 160, Height = 32 };
        this.version = typeof(Program).Assembly.GetName().Version!;
        this.machineId = StorageHelper.GetOrCreateMachineId();
        this.workspace = this.store.Load();
        try
        {
            string directory = string.IsNullOrWhiteSpace(this.workspace.HistoryDirectory) ? StorageHelper.DefaultHistoryDirectory : this.workspace.HistoryDirectory;
            // Gigabytes become bytes, for example 2 → 2 × 1024 × 1024 × 1024 = 2,147,483,648; the
            // long literals keep the product in 64 bits.
            this.archive = new(RecordingArchive.PrepareDirectory(directory), this.workspace.HistoryDays, this.workspace.HistoryGigabytes * 1024L * 1024L * 1024L);
        }
        catch (Exception exception) when (exception is global::System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            this.archive = new(StorageHelper.DefaultHistoryDirectory, this.workspace.HistoryDays, this.workspace.HistoryGigabytes * 1024L * 1024L * 1024L);
            this.archiveWarning = StringTable.GetText39();
            StorageHelper.AppendLog(this.archiveWarning + StringTable.GetText17() + exception.Message);
        }
        // ToString(3) shows only the major, minor and build numbers.
        this.Text = StringTable.GetText40() + this.version.ToString(3);
        this.Font = new(StringTable.GetText25(), 10);
        this.MinimumSize = new(940, 640);
        this.Size = new(this.workspace.Width, this.workspace.Height);
        this.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
        if (this.workspace.Maximized) this.WindowState = global::System.Windows.Forms.FormWindowState.Maximized;
        // If icon extraction fails, the form keeps its default icon.
        try { this.Icon = global::System.Drawing.Icon.ExtractAssociatedIcon(global::System.Windows.Forms.Application.ExecutablePath); }
        catch { }

        this.BuildLayout();
        this.voice.ErrorReported += this.OnVoiceError;
        this.voice.AudioFrameCaptured += this.OnFrameCaptured;
        this.archive.Error += this.OnArchiveError;
        this.hotkeys.SetHotkey(this.workspace.PttKey, this.workspace.PttModifiers);
        this.hotkeys.PttPressed += this.StartTransmit;
        this.hotkeys.PttReleased += this.StopTransmit;
        // Hotkeys remain suspended until OnShown has restored channels and audio devices.
        this.hotkeys.SetSuspended(true);
        this.Shown += this.OnShown;
        this.uiTimer.Tick += this.OnTimerTick;
        this.FormClosing += this.OnFormClosing;
        this.Deactivate += this.OnDeactivate;
    }

    /// <summary>
    /// Builds a left panel with the server list and a main area with tools, channel panels and the
    /// push-to-talk bar.
    /// </summary>
    private void BuildLayout()
    {
        global::System.Windows.Forms.Panel left = new() { Dock = global::System.Windows.Forms.DockStyle.Left, Width = 246, Padding = new(14), BackColor = global::System.Drawing.Color.White };
        global::System.Windows.Forms.Label title = new()
        {
            Dock = global::System.Windows.Forms.DockStyle.Top,
            Height = 52,
            Text = StringTable.GetText41() + this.machineId,
            ForeColor = global::System.Drawing.Color.FromArgb(16, 101, 87)
        };
        global::System.Windows.Forms.Label list = new() { Dock = global::System.Windows.Forms.DockStyle.Top, Height = 38, Text = StringTable.GetText42(), Font = new(StringTable.GetText25(), 9, global::System.Drawing.FontStyle.Bold), Padding = new(0, 12, 0, 0) };
        global::System.Windows.Forms.Button add = new() { Dock = global::System.Windows.Forms.DockStyle.Bottom, Text = StringTable.GetText43(), Height = 38 };
        global::System.Windows.Forms.Button refresh = new() { Dock = global::System.Windows.Forms.DockStyle.Bottom, Text = StringTable.GetText44(), Height = 34 };
        add.Click += this.OnAddClick;
        this.serverList.DoubleClick += this.OnServerDoubleClick;
        this.searchBox.TextChanged += this.OnSearchChanged;
        refresh.Click += this.OnRefreshClick;
        // Fill controls are added first and edge-docked controls after them, because WinForms
        // docks later-added controls first. As a result the logo sits at the top above the title,
        // header and search box, the add button is at the very bottom, and refresh sits above it.
        left.Controls.Add(this.serverList);
        left.Controls.Add(this.searchBox);
        left.Controls.Add(list);
        left.Controls.Add(title);
        left.Controls.Add(this.logoBox);
        left.Controls.Add(refresh);
        left.Controls.Add(add);

        global::System.Windows.Forms.Panel main = new() { Dock = global::System.Windows.Forms.DockStyle.Fill };
        global::System.Windows.Forms.FlowLayoutPanel tools = new()
        {
            Dock = global::System.Windows.Forms.DockStyle.Top,
            Height = 130,
            Padding = new(14, 10, 0, 0),
            WrapContents = true,
            BackColor = global::System.Drawing.Color.White
        };
        global::System.Windows.Forms.Label devices = new() { Text = StringTable.GetText45(), AutoSize = true, Font = new(StringTable.GetText25(), 12, global::System.Drawing.FontStyle.Bold), Margin = new(0, 6, 18, 0) };
        global::System.Windows.Forms.Button all = new() { Text = StringTable.GetText46(), Width = 150, Height = 32 };
        global::System.Windows.Forms.Button none = new() { Text = StringTable.GetText47(), Width = 100, Height = 32 };
        global::System.Windows.Forms.Button history = new() { Text = StringTable.GetText29(), Width = 95, Height = 32 };
        global::System.Windows.Forms.Button settings = new() { Text = StringTable.GetText48(), Width = 100, Height = 32 };
        all.Click += this.OnAllTransmitClick;
        none.Click += this.OnNoTransmitClick;
        history.Click += this.OnHistoryClick;
        settings.Click += this.OnSettingsClick;
        this.updateButton.Click += this.OnUpdateClick;
        tools.Controls.AddRange([devices, all, none, history, settings, this.updateButton]);
        // The flow break puts the heading on its own row, with the buttons wrapping beneath it.
        tools.SetFlowBreak(devices, true);

        global::System.Windows.Forms.Panel bottom = new()
        {
            Dock = global::System.Windows.Forms.DockStyle.Bottom,
            Height = 112,
            Padding = new(18, 4, 18, 14),
            BackColor = global::System.Drawing.Color.White
        };
        bottom.Controls.Add(this.pttButton);
        bottom.Controls.Add(this.levelBar);
        bottom.Controls.Add(this.statusLabel);
        // Capturing the mouse keeps MouseUp on the button even if the pointer leaves it.
        // CaptureChanged releases the hold if capture is lost in some other way.
        this.pttButton.MouseDown += this.OnPttMouseDown;
        this.pttButton.MouseUp += this.OnPttMouseUp;
        this.pttButton.MouseCaptureChanged += this.OnPttCaptureChanged;
        main.Controls.Add(this.channelFlow);
        main.Controls.Add(bottom);
        main.Controls.Add(tools);
        // The message label is added last, so it spans the full window bottom below both panels.
        this.Controls.Add(main);
        this.Controls.Add(left);
        this.Controls.Add(this.messageLabel);
    }

    /// <summary>
    /// When interactive is true, failures and "no update" results are reported in message boxes;
    /// otherwise they only update the button and the log.
    /// </summary>
    private async Task CheckForUpdateAsync(bool interactive)
    {
        // Guards against re-entry, because the timer and the update button can both start a check.
        if (this.checkingUpdate || this.closing) return;
        this.checkingUpdate = true;
        // The next check is pushed out before the await so the timer does not start another one
        // meanwhile; a failure shortens this to thirty minutes.
        this.nextUpdateCheck = DateTime.UtcNow.AddHours(6);
        try
        {
            UpdateRelease update = await new UpdateClient(this.updateHttp).CheckAsync(this.lifetime.Token);
            if (this.closing) return;
            // An update is kept only when it is newer than the running version; the button text
            // and colour follow this.
            this.pendingUpdate = update.IsNewerThan(this.version) ? update : null;
            this.updateButton.Text = this.pendingUpdate is null ? StringTable.GetText38() : StringTable.GetText146() + update.Version?.ToString();
            this.updateButton.BackColor = this.pendingUpdate is null ? global::System.Drawing.SystemColors.Control : global::System.Drawing.Color.LightGoldenrodYellow;
            if (interactive && this.pendingUpdate is null) global::System.Windows.Forms.MessageBox.Show(this, StringTable.GetText147() + this.version.ToString(3) + StringTable.GetText148(), StringTable.GetText38());
        }
        catch (OperationCanceledException) when (this.closing) { }
        catch (Exception exception)
        {
            this.nextUpdateCheck = DateTime.UtcNow.AddMinutes(30);
            StorageHelper.AppendLog(StringTable.GetText149() + exception.Message);
            if (interactive && !this.closing) _ = global::System.Windows.Forms.MessageBox.Show(this, StringTable.GetText150() + exception.Message, StringTable.GetText38(), global::System.Windows.Forms.MessageBoxButtons.OK, global::System.Windows.Forms.MessageBoxIcon.Information);
        }
        finally { this.checkingUpdate = false; }
    }

    /// <summary>
    /// Refuses to run while a channel is transmitting and shows a message instead.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (this.closing || this.checkingUpdate || this.installingUpdate) return;
        if (this.pttRouter.ActiveKeys.Count > 0)
        {
            this.messageLabel.Text = StringTable.GetText152();
            return;
        }
        this.installingUpdate = true;
        // Hotkeys are suspended and transmission stopped before the modal dialogs, so a key press
        // cannot start transmitting behind them.
        this.hotkeys.SetSuspended(true);
        this.StopTransmit();
        try
        {
            // Clearing the pending update makes the fresh interactive check decide alone; the form
            // stays disabled while that check runs.
            this.pendingUpdate = null;
            this.Enabled = false;
            try { await this.CheckForUpdateAsync(true); }
            finally { if (!this.closing) this.Enabled = true; }
            if (this.pendingUpdate is null || this.closing) return;
            UpdateRelease release = this.pendingUpdate;
            string text = StringTable.GetText153() + this.version.ToString(3) + StringTable.GetText154() + release.Version + StringTable.GetText155() + release.Notes + StringTable.GetText156();
            // No is the default button, so pressing Enter does not install.
            if (global::System.Windows.Forms.MessageBox.Show(this, text, StringTable.GetText157(), global::System.Windows.Forms.MessageBoxButtons.YesNo, global::System.Windows.Forms.MessageBoxIcon.Question, global::System.Windows.Forms.MessageBoxDefaultButton.Button2) != global::System.Windows.Forms.DialogResult.Yes) return;
            using UpdateDownloadForm form = new(new UpdateClient(this.updateHttp), release);
            // Handoff is used only after the dialog returns OK.
            if (form.ShowDialog(this) != global::System.Windows.Forms.DialogResult.OK || form.Handoff is null) return;
            this.installer = form.Handoff;
            // Closing runs OnFormClosing, which writes the update marker after shutdown succeeds.
            this.Close();
        } finally { this.installingUpdate = false; if (!this.closing) this.hotkeys.SetSuspended(false); }
    }
}
