/*
 * Runs the main dispatch window. The sidebar lists servers from downloaded provisioning, and each
 * opened channel becomes a card on a snap panel with its own session, playback source and
 * recording stream. Provisioning comes from a single shared download and passes through
 * ApplyProvisioningAsync, which rebuilds the server list and re-creates or drops cards whose key
 * or server changed. Sessions also pull provisioning through ResolveServerAsync and post it back
 * to the UI thread. A 150 ms timer drives status redraws, update checks, device polls and periodic
 * reconfiguration. Dialogs first suspend the push-to-talk hotkeys and end transmission, and
 * closing cancels the first Close, shuts down asynchronously, then closes again.
 */
using Localization;
using Roip.Clients;
using Roip.Dispatch;
using System.Collections.Concurrent;
using System.Text;

namespace App.Security;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Identifies this installation in each provisioning request, in parsing every reply and in the
    /// sidebar title.
    /// </summary>
    private readonly string machineId;
    private readonly WorkspaceStore workspaceStore;
    /// <summary>
    /// Persisted layout and preferences, changed in place by the UI and handed whole to
    /// workspaceStore.Save after each change.
    /// </summary>
    private readonly Workspace workspace;
    private readonly HttpClient http;
    /// <summary>
    /// Cancelled once, at the start of shutdown, which stops provisioning, logo and update
    /// downloads that use its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly LogoCache logoCache;
    private readonly RecordingArchive archive;
    private readonly VoiceTransmitter audio;
    /// <summary>
    /// Holds the channel keys currently transmitting; a non-zero ActiveKeys count is how the form
    /// tells that transmission is live.
    /// </summary>
    private readonly PttRouter router = new();
    private readonly PttHotkeyMonitor hotkeys;
    /// <summary>
    /// Open cards keyed by workspace channel key. It is concurrent because ResolveServerAsync reads
    /// it after ConfigureAwait(false), off the UI thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChannelState> cards = new();
    /// <summary>
    /// Servers of the last applied provisioning; the sidebar shows those whose name matches the
    /// search box.
    /// </summary>
    private readonly List<ServerDefinition> servers = [];
    private readonly SnapCardPanel host = new() { Dock = DockStyle.Fill };
    private readonly ListBox serverList = new()
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        IntegralHeight = false,
        ItemHeight = 30,
    };
    private readonly TextBox searchBox = new()
    {
        Dock = DockStyle.Top,
        PlaceholderText = StringTable.LoadString37(),
        Height = 34,
    };
    private readonly PictureBox logo = new()
    {
        Dock = DockStyle.Top,
        Height = 106,
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.White,
    };
    private readonly Button pttButton = new()
    {
        Dock = DockStyle.Fill,
        Text = StringTable.LoadString38(),
        BackColor = Color.FromArgb(16, 101, 87),
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        Font = new Font(StringTable.LoadString25(), 14F, FontStyle.Bold),
    };
    private readonly ProgressBar inputMeter = new()
    {
        Dock = DockStyle.Right,
        Width = 70,
        Maximum = 100,
        AccessibleName = StringTable.LoadString39(),
    };
    private readonly ToolTip buttonToolTip = new() { AutoPopDelay = 12000 };
    /// <summary>
    /// Started only after Form_Shown has restored channels and audio, and stopped first when
    /// shutdown begins.
    /// </summary>
    private readonly System.Windows.Forms.Timer ticker = new() { Interval = 150 };
    /// <summary>
    /// Lets one provisioning apply run at a time. RefreshConfigurationAsync waits for it, while
    /// SyncProvisioning only tries it and otherwise reschedules.
    /// </summary>
    private readonly SemaphoreSlim configurationLock = new(1, 1);
    private readonly HttpClient updateHttp = UpdateClient.CreateHttp();
    private readonly Button versionButton = ActionButton(StringTable.LoadString40());
    private readonly Version? currentVersion = typeof(Program).Assembly.GetName().Version;
    /// <summary>
    /// The first automatic update check comes about 30 seconds after construction, and
    /// CheckForUpdateAsync pushes each later one out.
    /// </summary>
    private DateTime nextAutomaticUpdateCheck = DateTime.UtcNow.AddSeconds(30);
    private UpdateRelease? availableUpdate;
    /// <summary>
    /// Set only when the download dialog returns a handoff. Form_Closing writes its update marker
    /// after a shutdown without errors, or its completion marker otherwise.
    /// </summary>
    private UpdateInstaller? updateHandoff;
    private bool releaseCheckActive;
    private bool updateInstallPending;
    /// <summary>
    /// Once set, handlers, timer ticks and async continuations stop doing work.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Lets the final Close, re-posted by Form_Closing, pass through without being cancelled.
    /// </summary>
    private bool shutdownComplete;
    /// <summary>
    /// Linked flag of the last applied provisioning. It sets the timer's fallback poll interval and
    /// blocks public test servers.
    /// </summary>
    private bool linked;
    private readonly object provisioningSync = new();
    /// <summary>
    /// The download currently running, shared so that callers arriving meanwhile reuse one request;
    /// guarded by provisioningSync.
    /// </summary>
    private Task<Provisioning>? pendingProvisioning;
    /// <summary>
    /// Increased for each download and stamped on the result as Revision, so a later download
    /// always carries a higher revision.
    /// </summary>
    private long provisioningRequestCount;
    /// <summary>
    /// Revision last applied. ResolveServerAsync reads it with Interlocked off the UI thread.
    /// </summary>
    private long provisioningRevision;
    private Provisioning? currentProvisioning;
    /// <summary>
    /// The reply each downloaded provisioning was parsed from, kept for the refresh that applies
    /// it, which stores it for the next start.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Provisioning, string> provisioningReplies = new();
    /// <summary>
    /// MinValue makes the first timer tick poll audio devices.
    /// </summary>
    private DateTime nextAudioDevicePoll = DateTime.MinValue;
    /// <summary>
    /// MinValue makes the first tick due for a refresh; ApplyProvisioningAsync and SyncProvisioning
    /// also move this deadline.
    /// </summary>
    private DateTime nextConfigurationCheckUtc = DateTime.MinValue;
    /// <summary>
    /// Every status string below goes into the footer summary that UpdateFooter builds.
    /// </summary>
    private string footerStatus = StringTable.LoadString19();
    private string historyFailure = StringTable.LoadString19();
    private string configurationStatus = StringTable.LoadString19();
    private string notice = StringTable.LoadString19();
    private DateTime noticeUntil;
    /// <summary>
    /// Set to 1 by Audio_Error; the timer swaps it back to 0 and stops transmission, so several
    /// errors between ticks cause one stop.
    /// </summary>
    private int audioRestartPending;
    private DispatchMapControl? mapPanel;
    private Form? mapWindow;
    /// <summary>
    /// Where the map card was when it was last detached, so that reattaching puts it back.
    /// </summary>
    private Point? mapLocation;
    private Size? mapSize;
    /// <summary>
    /// Shown web cards keyed by their workspace entry, so cards are not created twice and can be
    /// removed at shutdown.
    /// </summary>
    private readonly Dictionary<OpenWebCard, WebPreviewControl> webCards = new();

    /// <summary>
    /// Builds services, loads the saved workspace and the UI. Hotkeys stay suspended and the timer
    /// stopped until Form_Shown has restored channels.
    /// </summary>
    public MainForm()
    {
        workspaceStore = new(StorageHelper.DataFolder);
        http = StorageHelper.CreateHttpClient();
        logoCache = new(Path.Combine(StorageHelper.DataFolder, StringTable.LoadString36()));
        audio = new();
        hotkeys = new();
        machineId = StorageHelper.GetOrCreateMachineId();
        workspace = workspaceStore.Load();
        // If the configured history directory can't be prepared, recording falls back to the
        // default directory, and the failure stays in the footer until a new directory is set.
        try
        {
            string historyPath = string.IsNullOrWhiteSpace(workspace.HistoryDirectory)
                ? StorageHelper.DefaultHistoryDirectory
                : workspace.HistoryDirectory!;
            // Retention size is stored in gigabytes; the long factors make the multiplication
            // 64-bit, so 5 GB gives 5 × 1024³ = 5,368,709,120 bytes without int overflow.
            archive = new RecordingArchive(
                RecordingArchive.PrepareDirectory(historyPath),
                workspace.HistoryDays,
                workspace.HistoryGigabytes * 1024L * 1024L * 1024L);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            archive = new RecordingArchive(
                StorageHelper.DefaultHistoryDirectory,
                workspace.HistoryDays,
                workspace.HistoryGigabytes * 1024L * 1024L * 1024L);
            historyFailure = StringTable.LoadString41();
            StorageHelper.AppendLog(historyFailure + StringTable.LoadString17() + exception.Message);
        }
        // ToString(3) gives major.minor.build; with no version, only the title prefix shows.
        Text = StringTable.LoadString42() + currentVersion?.ToString(3);
        Font = new Font(StringTable.LoadString25(), 10F);
        MinimumSize = new Size(940, 640);
        // MinimumSize is set first, so a stored size smaller than 940 × 640 is raised to it.
        Size = new Size(workspace.Width, workspace.Height);
        StartPosition = FormStartPosition.CenterScreen;
        if (workspace.Maximized) WindowState = FormWindowState.Maximized;
        // If no icon can be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BuildUi();
        audio.ErrorReported += Audio_Error;
        audio.AudioFrameCaptured += Audio_Captured;
        archive.Error += Archive_Error;
        hotkeys.SetHotkey(workspace.PttKey, workspace.PttModifiers);
        hotkeys.PttPressed += StartTransmit;
        hotkeys.PttReleased += EndTransmit;
        // Suspended so a press before startup finishes cannot start transmitting with no cards
        // loaded.
        hotkeys.SetSuspended(true);
        Shown += Form_Shown;
        ticker.Tick += Ticker_Tick;
        FormClosing += Form_Closing;
        Deactivate += Form_Deactivate;
    }

    /// <summary>
    /// Adding order decides docking. WinForms docks the last-added control first, so the sidebar
    /// takes the left edge before content, and inside content the button row and transmit bar take
    /// their edges before the host fills the rest.
    /// </summary>
    private void BuildUi()
    {
        // Any move or resize of a card in the host saves the workspace.
        host.AddLayoutChanged(SaveWorkspace);
        Panel sidebar = BuildSidebar();
        Panel content = new() { Dock = DockStyle.Fill };
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 3, 4, 3),
            WrapContents = true,
            BackColor = Color.White,
        };
        Button selectAllButton = ActionButton(StringTable.LoadString43());
        Button clearAllButton = ActionButton(StringTable.LoadString44());
        Button historyButton = ActionButton(StringTable.LoadString30());
        Button mapButton = ActionButton(StringTable.LoadString45());
        Button cardButton = ActionButton(StringTable.LoadString46());
        Button settingsButton = ActionButton(StringTable.LoadString47());
        selectAllButton.Click += (_, _) => SetAllTransmit(true);
        clearAllButton.Click += (_, _) => SetAllTransmit(false);
        historyButton.Click += (_, _) => OpenHistory(null, StringTable.LoadString82());
        settingsButton.Click += (_, _) => OpenSettings();
        mapButton.Click += (_, _) => OpenMap();
        cardButton.Click += (_, _) => AddWebCard();
        versionButton.Click += async (_, _) => await InstallAvailableUpdateAsync();
        buttons.Controls.AddRange([
            selectAllButton,
            clearAllButton,
            historyButton,
            mapButton,
            cardButton,
            settingsButton,
            versionButton,
        ]);
        Padding contentMargin = new(18, 2, 18, 4);
        // The bar is 67 pixels inside its padding, plus the 2 and 4 pixel vertical margins, 73
        // pixels in all.
        Panel transmit = new()
        {
            Dock = DockStyle.Bottom,
            Height = 67 + contentMargin.Vertical,
            Padding = contentMargin,
            BackColor = Color.White,
        };
        transmit.Controls.Add(pttButton);
        transmit.Controls.Add(inputMeter);
        pttButton.MouseDown += PttButton_MouseDown;
        pttButton.MouseUp += PttButton_MouseUp;
        pttButton.MouseCaptureChanged += PttButton_MouseCaptureChanged;
        content.Controls.Add(host);
        content.Controls.Add(transmit);
        content.Controls.Add(buttons);
        Controls.Add(content);
        Controls.Add(sidebar);
    }

    /// <summary>
    /// Static because the versionButton field initializer calls it before the constructor runs.
    /// Buttons fit their text and are at least 32 pixels tall.
    /// </summary>
    private static Button ActionButton(string text)
    {
        return new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 32),
            Padding = new Padding(4, 0, 4, 0),
            Margin = new Padding(0, 1, 4, 1),
        };
    }

    /// <summary>
    /// Builds the left pane: a header with the machine title and a collapse toggle, then the
    /// searchable server list, logo, refresh and add buttons. As in BuildUi, fill controls are
    /// added before edge-docked ones.
    /// </summary>
    private Panel BuildSidebar()
    {
        Panel root = new()
        {
            Dock = DockStyle.Left,
            BackColor = Color.White,
        };
        Panel header = new()
        {
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(0, 3, 0, 3),
        };
        Button toggleButton = new()
        {
            Dock = DockStyle.Right,
            Width = 42,
            TabIndex = 0,
            Font = new Font(Font.FontFamily, 18F, FontStyle.Regular, GraphicsUnit.Point),
        };
        Label titleLabel = new()
        {
            Dock = DockStyle.Fill,
            Text = StringTable.LoadString72() + machineId,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 0, 0),
            ForeColor = Color.FromArgb(16, 101, 87),
        };
        header.Controls.Add(titleLabel);
        header.Controls.Add(toggleButton);
        Panel channelPane = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 14, 14, 14),
            TabIndex = 1,
        };
        Label listLabel = new()
        {
            Dock = DockStyle.Top,
            Height = 38,
            Text = StringTable.LoadString73(),
            Font = new Font(StringTable.LoadString25(), 9F, FontStyle.Bold),
            Padding = new Padding(0, 12, 0, 0),
        };
        // The list font is 1.2 times the form font, so 10 pt becomes 12 pt.
        serverList.Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.2F, Font.Style, GraphicsUnit.Point);
        Button addButton = new()
        {
            Dock = DockStyle.Bottom,
            Text = StringTable.LoadString74(),
            Height = 38,
        };
        Button refreshButton = new()
        {
            Dock = DockStyle.Bottom,
            Text = StringTable.LoadString75(),
            Height = 34,
        };
        // Double-clicking a server works like the add button.
        addButton.Click += (_, _) => AddSelectedServer();
        serverList.DoubleClick += (_, _) => AddSelectedServer();
        searchBox.TextChanged += (_, _) => RefreshServerList();
        // A manual refresh waits on the same configuration lock as timer refreshes.
        refreshButton.Click += async (_, _) => await RefreshConfigurationAsync();
        channelPane.Controls.AddRange([serverList, searchBox, listLabel, logo, refreshButton, addButton]);
        root.Controls.Add(channelPane);
        root.Controls.Add(header);

        // Collapsed, only the 42-pixel toggle column stays; expanded, the pane is 246 wide. Layout
        // is suspended so width and visibility change in one pass.
        void ApplyCollapsedState()
        {
            bool collapsed = workspace.ChannelSidebarCollapsed;
            root.SuspendLayout();
            root.Width = collapsed ? 42 : 246;
            channelPane.Visible = titleLabel.Visible = !collapsed;
            toggleButton.Text = collapsed ? StringTable.LoadString227() : StringTable.LoadString226();
            toggleButton.AccessibleName = collapsed ? StringTable.LoadString229() : StringTable.LoadString228();
            buttonToolTip.SetToolTip(toggleButton, toggleButton.AccessibleName);
            root.ResumeLayout();
        }

        toggleButton.Click += (_, _) =>
        {
            workspace.ChannelSidebarCollapsed = !workspace.ChannelSidebarCollapsed;
            ApplyCollapsedState();
            SaveWorkspace();
        };
        // Applies the stored state once at build time.
        ApplyCollapsedState();
        return root;
    }

    /// <summary>
    /// Startup order: the cached logo first, then the reply stored from the last run, so servers
    /// can be resolved before any download. Next come cards for the remaining channels, web cards
    /// and audio devices, and only then hotkeys, the timer and a fresh download.
    /// </summary>
    private async void Form_Shown(object? sender, EventArgs e)
    {
        try
        {
            LoadLogo(logoCache.CurrentPath);
        }
        catch (Exception exception)
        {
            StorageHelper.AppendLog(StringTable.LoadString221() + exception.Message);
        }
        try
        {
            string? stored = StorageHelper.LoadSecret();
            if (stored is not null)
            {
                await ApplyProvisioningAsync(Provisioning.Parse(stored, machineId));
            }
        }
        catch (Exception exception)
        {
            StorageHelper.AppendLog(StringTable.LoadString222() + exception.Message);
        }
        // A close started during the await makes the rest of startup pointless.
        if (exiting) return;
        foreach (OpenChannel channel in workspace.Channels.ToArray())
        {
            // Channels that the stored provisioning already opened keep their card. The rest get a
            // card with no server and no session, which ApplyProvisioningAsync rebuilds once a
            // matching server is known.
            if (!cards.ContainsKey(channel.Key))
            {
                AddChannel(channel, null);
            }
        }
        LoadWebCards();
        try
        {
            audio.Reconfigure(workspace.InputDevice, workspace.OutputDevice);
        }
        catch (Exception exception)
        {
            // An audio failure goes into the footer and startup continues.
            footerStatus = StringTable.LoadString223() + exception.Message;
            StorageHelper.AppendLog(footerStatus);
        }
        hotkeys.SetSuspended(false);
        ticker.Start();
        await RefreshConfigurationAsync();
    }

    /// <summary>
    /// Runs every 150 ms on the UI thread; a tick during shutdown does nothing.
    /// </summary>
    private async void Ticker_Tick(object? sender, EventArgs e)
    {
        if (exiting) return;
        RefreshUi();
        if (DateTime.UtcNow > nextAutomaticUpdateCheck && !releaseCheckActive && !updateInstallPending)
        {
            // Not awaited; releaseCheckActive and the pushed-out deadline keep checks from
            // overlapping.
            _ = CheckForUpdateAsync(false);
        }
        // Swapping to 0 takes the flag and clears it in one step.
        if (Interlocked.Exchange(ref audioRestartPending, 0) != 0)
        {
            hotkeys.DisarmAll();
            EndTransmit();
        }
        if (DateTime.UtcNow > nextAudioDevicePoll)
        {
            // StartPlayback is called again at most once every 5 seconds.
            nextAudioDevicePoll = DateTime.UtcNow.AddSeconds(5);
            audio.StartPlayback();
        }
        if (DateTime.UtcNow > nextConfigurationCheckUtc)
        {
            // Unlinked machines poll every 10 seconds and linked ones every 180. The deadline is
            // set before the await, so later ticks don't start another refresh, and
            // ApplyProvisioningAsync may replace it with the provisioning's own PollInterval.
            nextConfigurationCheckUtc = DateTime.UtcNow.AddSeconds(linked ? 180 : 10);
            await RefreshConfigurationAsync();
        }
    }

    private void Form_Deactivate(object? sender, EventArgs e)
    {
        hotkeys.ResetState();
    }

    /// <summary>
    /// Keeps the latest release in availableUpdate only when it is newer than this build, and marks
    /// the version button. After success the next automatic check is 6 hours away, after failure 30
    /// minutes. Only manual checks show message boxes.
    /// </summary>
    private async Task CheckForUpdateAsync(bool manual)
    {
        if (releaseCheckActive || exiting) return;
        releaseCheckActive = true;
        // Pushed out before the await, so the timer doesn't start a second check meanwhile.
        nextAutomaticUpdateCheck = DateTime.UtcNow.AddHours(6);
        try
        {
            UpdateRelease release = await new UpdateClient(updateHttp).CheckAsync(lifetime.Token);
            if (exiting) return;
            availableUpdate = release.IsNewerThan(currentVersion) ? release : null;
            versionButton.Text = availableUpdate is null
                ? StringTable.LoadString40()
                : StringTable.LoadString231() + release.Version?.ToString();
            versionButton.BackColor = availableUpdate is null ? SystemColors.Control : Color.LightGoldenrodYellow;
            if (manual && availableUpdate is null)
            {
                MessageBox.Show(this, StringTable.LoadString232() + currentVersion?.ToString(3) +
                    StringTable.LoadString233(), StringTable.LoadString40());
            }
        }
        catch (OperationCanceledException) when (exiting)
        {
        }
        catch (Exception exception)
        {
            nextAutomaticUpdateCheck = DateTime.UtcNow.AddMinutes(30);
            StorageHelper.AppendLog(StringTable.LoadString234() + exception.Message);
            if (manual && !exiting)
            {
                MessageBox.Show(this, StringTable.LoadString235() + exception.Message,
                    StringTable.LoadString40(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            releaseCheckActive = false;
        }
    }

    /// <summary>
    /// Refused while any channel transmits. Otherwise it suspends hotkeys, ends transmission, runs
    /// a fresh manual check with the form disabled, asks for confirmation with No as default, runs
    /// the download dialog, and on a handoff closes the form, where Form_Closing completes it.
    /// </summary>
    private async Task InstallAvailableUpdateAsync()
    {
        if (exiting || releaseCheckActive || updateInstallPending) return;
        if (router.ActiveKeys.Count > 0)
        {
            ShowNotice(StringTable.LoadString237());
            return;
        }
        updateInstallPending = true;
        hotkeys.SetSuspended(true);
        EndTransmit();
        try
        {
            // Cleared so only this fresh check can decide what gets installed.
            availableUpdate = null;
            Enabled = false;
            try
            {
                await CheckForUpdateAsync(true);
            }
            finally
            {
                // Left disabled when shutdown began meanwhile.
                if (!exiting) Enabled = true;
            }
            if (availableUpdate is null || exiting) return;
            UpdateRelease release = availableUpdate;
            string message = StringTable.LoadString238() + currentVersion?.ToString(3) +
                StringTable.LoadString239() + release.Version + StringTable.LoadString240() +
                release.Notes + StringTable.LoadString241();
            if (MessageBox.Show(this, message, StringTable.LoadString242(), MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            using UpdateDownloadForm progress = new(new UpdateClient(updateHttp), release);
            if (progress.ShowDialog(this) != DialogResult.OK || progress.Handoff is null) return;
            updateHandoff = progress.Handoff;
            Close();
        }
        finally
        {
            updateInstallPending = false;
            // Hotkeys resume on every exit path except shutdown.
            if (!exiting) hotkeys.SetSuspended(false);
        }
    }

    /// <summary>
    /// Rebuilds the list from servers whose name contains the search text, ignoring case. The
    /// selection is found again by Key, since provisioning may have replaced the ServerDefinition
    /// objects.
    /// </summary>
    private void RefreshServerList()
    {
        string? selectedKey = (serverList.SelectedItem as ServerDefinition)?.Key;
        serverList.BeginUpdate();
        serverList.Items.Clear();
        foreach (ServerDefinition server in servers.Where(server =>
            server.Name.Contains(searchBox.Text, StringComparison.OrdinalIgnoreCase)))
        {
            serverList.Items.Add(server);
        }
        if (selectedKey is not null)
        {
            serverList.SelectedItem = servers.FirstOrDefault(server => server.Key == selectedKey);
        }
        serverList.EndUpdate();
    }

    /// <summary>
    /// A server that is already open only has its card scrolled into view. Otherwise a workspace
    /// channel is stored, given a card and saved.
    /// </summary>
    private void AddSelectedServer()
    {
        if (serverList.SelectedItem is not ServerDefinition server) return;
        if (cards.TryGetValue(server.Key, out ChannelState? existingCard))
        {
            host.ScrollControlIntoView(existingCard.Tile);
            return;
        }
        OpenChannel channel = new()
        {
            Key = server.Key,
            Name = server.Name,
        };
        workspace.Channels.Add(channel);
        AddChannel(channel, server);
        SaveWorkspace();
    }

    /// <summary>
    /// Creates the card for a workspace channel and registers it in cards and the host. With a
    /// server, it builds a session whose resolver is ResolveServerAsync for this card and wires its
    /// audio, state and error events; without one, the card only shows state. A second call for an
    /// open key does nothing.
    /// </summary>
    private void AddChannel(OpenChannel channel, ServerDefinition? server)
    {
        if (exiting || cards.ContainsKey(channel.Key)) return;
        // The server's name replaces the stored one, so renames in provisioning reach the
        // workspace.
        if (server is not null) channel.Name = server.Name;
        ChannelPanel tile = new(channel);
        ChannelState card = new(channel, tile, server);
        if (server is not null)
        {
            // The resolver gets this card so that it can return null once the card is removed or
            // replaced.
            card.Session = new ChannelSession(server, null,
                (resolved, cancellation) => ResolveServerAsync(card, resolved, cancellation));
        }
        cards[channel.Key] = card;
        host.AddCard(tile, tile.DragHandle, channel.WorkspaceX, channel.WorkspaceY,
            point =>
            {
                channel.WorkspaceX = point.X;
                channel.WorkspaceY = point.Y;
            });
        // The host may move a requested position; the placed one is read back and stored, so the
        // workspace matches the screen.
        Point position = host.GetCardPosition(tile);
        channel.WorkspaceX = position.X;
        channel.WorkspaceY = position.Y;
        // Restores the saved mute before any audio arrives.
        audio.SetSourceMuted(channel.Key, channel.Muted);
        // Each checkbox change updates the channel and saves. Recording also tells the session,
        // and turning it off ends the channel's recording.
        tile.TransmitCheck.CheckedChanged += (_, _) =>
        {
            channel.Transmit = tile.TransmitCheck.Checked;
            SaveWorkspace();
        };
        tile.RecordCheck.CheckedChanged += (_, _) =>
        {
            channel.Record = tile.RecordCheck.Checked;
            card.Session?.SetRecording(channel.Record);
            if (!channel.Record) archive.EndChannel(channel.Key);
            SaveWorkspace();
        };
        tile.ListenCheck.CheckedChanged += (_, _) =>
        {
            channel.Muted = !tile.ListenCheck.Checked;
            audio.SetSourceMuted(channel.Key, channel.Muted);
            SaveWorkspace();
        };
        // Transmission stops before the card goes, so no transmit request is left on a removed
        // channel.
        tile.LeaveRequested += async () =>
        {
            ResetTransmit();
            workspace.Channels.Remove(channel);
            SaveWorkspace();
            await RemoveChannelAsync(channel.Key);
        };
        tile.SettingsRequested += () => OpenHistory(channel.Key, channel.Name);
        // Holding a tile makes its channel the hotkey target while it is held.
        tile.HeldChanged += pressed => hotkeys.SetActiveChannel(channel.Key, pressed);
        if (card.Session is not null)
        {
            ChannelSession currentSession = card.Session;
            currentSession.Audio += frame =>
            {
                // Frames are dropped when this card has been removed or replaced under the same
                // key, so a session that is still shutting down cannot play into a newer card.
                if (!cards.TryGetValue(frame.Key, out ChannelState? sourceCard) || !ReferenceEquals(sourceCard, card))
                {
                    return;
                }
                card.Speaker = frame.Speaker;
                audio.QueueIncomingAudio(frame.Key, frame.User, frame.Pcm);
                if (channel.Record) archive.Add(channel.Key, channel.Name, frame.Speaker,
                    StringTable.LoadString224(), frame.Pcm, frame.End);
            };
            // When the session becomes ready, the recording flag is sent again. Any other state
            // clears the playback source, restores its mute, and ends the recording.
            currentSession.Changed += state =>
            {
                if (currentSession.Ready)
                {
                    currentSession.SetRecording(channel.Record);
                    return;
                }
                audio.RemoveSource(channel.Key);
                audio.SetSourceMuted(channel.Key, channel.Muted);
                archive.EndChannel(channel.Key);
            };
            currentSession.Error += error =>
            {
                StorageHelper.AppendLog(channel.Name + StringTable.LoadString225() + error);
                card.LastError = error;
            };
            currentSession.Start();
        }
    }

    /// <summary>
    /// TryRemove ensures each card is torn down once. The tile leaves the host and audio and
    /// recording stop before the session's dispose is awaited.
    /// </summary>
    private async Task RemoveChannelAsync(string key)
    {
        if (!cards.TryRemove(key, out ChannelState? card)) return;
        host.RemoveCard(card.Tile);
        card.Tile.Dispose();
        audio.RemoveSource(key);
        archive.EndChannel(key);
        if (card.Session is not null)
        {
            await card.Session.DisposeAsync();
        }
    }

    /// <summary>
    /// Disarms the hotkeys and ends transmission; used before a card is removed or rebuilt.
    /// </summary>
    private void ResetTransmit()
    {
        hotkeys.DisarmAll();
        EndTransmit();
    }

    /// <summary>
    /// Each changed checkbox raises its CheckedChanged handler, which updates the channel and
    /// saves; a box already in the target state raises nothing.
    /// </summary>
    private void SetAllTransmit(bool transmit)
    {
        foreach (ChannelState card in cards.Values)
        {
            card.Tile.TransmitCheck.Checked = transmit;
        }
    }

    /// <summary>
    /// Redraws every tile and the PTT button from session state and router.ActiveKeys on each timer
    /// tick.
    /// </summary>
    private void RefreshUi()
    {
        HashSet<string> activeTransmit = new(router.ActiveKeys);
        foreach (ChannelState card in cards.Values)
        {
            // A ready session that cannot transmit gets its own text; otherwise the session status
            // shows, or a default when the card has no session.
            string status = card.Session?.Ready == true && !card.Session.CanTransmit
                ? StringTable.LoadString58()
                : card.Session?.Status ?? StringTable.LoadString57();
            card.Tile.ShowState(card.Channel.Name, status, card.Speaker,
                activeTransmit.Contains(card.Channel.Key), card.Session?.Busy ?? false,
                card.Session?.Ready ?? false);
        }
        // Red with a count while any channel transmits, for example two keys give the transmitting
        // text with 2; otherwise the idle colour and text.
        pttButton.BackColor = activeTransmit.Count > 0 ? Color.Firebrick : Color.FromArgb(16, 101, 87);
        pttButton.Text = activeTransmit.Count > 0
            ? StringTable.LoadString59() + activeTransmit.Count + StringTable.LoadString60()
            : StringTable.LoadString38();
        inputMeter.Value = audio.Level;
        UpdateFooter();
    }

    /// <summary>
    /// Builds the PTT button's tooltip and accessible description: the hotkey, then counts of
    /// channels selected to transmit, ready, and open, then the status lines. Blank lines are
    /// dropped and duplicates merged.
    /// </summary>
    private void UpdateFooter()
    {
        int transmitCount = cards.Values.Count(card => card.Channel.Transmit);
        int readyCount = cards.Values.Count(card => card.Session?.Ready ?? false);
        string readiness = StringTable.LoadString61() +
            SettingsForm.FormatHotkey(workspace.PttKey, workspace.PttModifiers) +
            StringTable.LoadString62() + transmitCount + StringTable.LoadString63() + readyCount +
            StringTable.LoadString64() + cards.Count + StringTable.LoadString65();
        string[] messages =
        [
            readiness,
            footerStatus,
            configurationStatus,
            historyFailure,
            archive.DroppedFrames > 0 ? StringTable.LoadString66() + archive.DroppedFrames +
                StringTable.LoadString67() : StringTable.LoadString19(),
            DateTime.UtcNow < noticeUntil ? notice : StringTable.LoadString19(),
        ];
        string summary = string.Join(Environment.NewLine,
            messages.Where(message => !string.IsNullOrWhiteSpace(message)).Distinct());
        // Stops here when nothing changed, so the tooltip is not reset on every 150 ms tick.
        if (pttButton.AccessibleDescription == summary) return;
        pttButton.AccessibleDescription = summary;
        buttonToolTip.SetToolTip(pttButton, summary);
    }

    /// <summary>
    /// The notice shows in the footer for 20 seconds and then drops out.
    /// </summary>
    private void ShowNotice(string message)
    {
        notice = message;
        noticeUntil = DateTime.UtcNow.AddSeconds(20);
    }

    /// <summary>
    /// A left press captures the mouse, so a release outside the button still reaches MouseUp.
    /// </summary>
    private void PttButton_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            pttButton.Capture = true;
            hotkeys.SetHeld(true);
        }
    }

    private void PttButton_MouseUp(object? sender, MouseEventArgs e)
    {
        hotkeys.SetHeld(false);
        pttButton.Capture = false;
    }

    /// <summary>
    /// Losing capture in any other way, such as focus moving away, also counts as a release.
    /// </summary>
    private void PttButton_MouseCaptureChanged(object? sender, EventArgs e)
    {
        if (!pttButton.Capture) hotkeys.SetHeld(false);
    }

    /// <summary>
    /// Hotkeys are suspended and transmission ended while the dialog is open. After OK the
    /// workspace is saved and its hotkey, devices and retention applied; a failure becomes a
    /// notice. Hotkeys resume on every path, including Cancel.
    /// </summary>
    private void OpenSettings()
    {
        hotkeys.SetSuspended(true);
        EndTransmit();
        try
        {
            using SettingsForm form = new(workspace, SetHistoryDirectoryAsync);
            if (form.ShowDialog(this) != DialogResult.OK) return;
            SaveWorkspace();
            hotkeys.SetHotkey(workspace.PttKey, workspace.PttModifiers);
            audio.Reconfigure(workspace.InputDevice, workspace.OutputDevice);
            archive.SetRetention(workspace.HistoryDays, workspace.HistoryGigabytes * 1024L * 1024L * 1024L);
        }
        catch (Exception exception)
        {
            ShowNotice(StringTable.LoadString68() + exception.Message);
        }
        finally
        {
            hotkeys.SetSuspended(false);
        }
    }

    /// <summary>
    /// The toolbar passes a null key and a card passes its own key and name. Hotkeys stay suspended
    /// while the dialog is open.
    /// </summary>
    private void OpenHistory(string? key, string name)
    {
        hotkeys.SetSuspended(true);
        EndTransmit();
        try
        {
            using RecordingListForm form = new(archive, key, name);
            form.ShowDialog(this);
        }
        finally
        {
            hotkeys.SetSuspended(false);
        }
    }

    /// <summary>
    /// Called from the settings dialog; once the archive has moved, the startup history failure
    /// leaves the footer.
    /// </summary>
    private async Task SetHistoryDirectoryAsync(string path)
    {
        await archive.SetDirectoryAsync(path);
        historyFailure = StringTable.LoadString19();
    }

    /// <summary>
    /// Runs under the configuration gate: gets provisioning, applies it, keeps the reply for the
    /// next start and shows the logo it names. A failure becomes the configuration status and goes
    /// to the log.
    /// </summary>
    private async Task RefreshConfigurationAsync()
    {
        await configurationLock.WaitAsync();
        try
        {
            if (exiting) return;
            // Joins the download already in progress, if there is one.
            Provisioning provisioning = await StartProvisioningRequest();
            if (exiting) return;
            await ApplyProvisioningAsync(provisioning);
            // Only replies that LoadCurrentProvisioningAsync stored are saved. The table holds
            // them weakly, so an entry goes away with its provisioning.
            if (provisioningReplies.TryGetValue(provisioning, out string? reply)) StorageHelper.SaveSecret(reply);
            // The resolved logo must download within the size cap and pass IsUsableLogo.
            LoadLogo(await logoCache.ResolveAsync(provisioning.LogoUrl, DownloadLogoAsync, IsUsableLogo, lifetime.Token));
            configurationStatus = StringTable.LoadString19();
        }
        catch (Exception exception)
        {
            // Errors while closing, such as the cancelled download, are not reported.
            if (exiting) return;
            configurationStatus = exception.Message;
            StorageHelper.AppendLog(exception.Message);
        }
        finally
        {
            configurationLock.Release();
        }
    }

    /// <summary>
    /// Returns the running download, or starts one when there is none or it has finished, so
    /// callers arriving during a download share its result or failure.
    /// </summary>
    private Task<Provisioning> StartProvisioningRequest()
    {
        lock (provisioningSync)
        {
            if (pendingProvisioning is null || pendingProvisioning.IsCompleted)
            {
                pendingProvisioning = LoadCurrentProvisioningAsync();
            }
            return pendingProvisioning;
        }
    }

    /// <summary>
    /// Used by sessions, which need provisioning fetched after they asked. It waits for any running
    /// download, ignoring its failure, then starts another unless a caller already did. If two
    /// sessions ask while download A runs, both wait on A; the first to take the lock starts B and
    /// the second shares B.
    /// </summary>
    private async Task<Provisioning> GetCurrentProvisioningAsync(CancellationToken cancellationToken)
    {
        Task<Provisioning>? previous;
        lock (provisioningSync)
        {
            previous = pendingProvisioning;
        }
        if (previous is not null && !previous.IsCompleted)
        {
            try
            {
                await previous.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        Task<Provisioning> request;
        lock (provisioningSync)
        {
            // Still the same task, or none, means nobody started a newer download, so one is
            // started here.
            if (ReferenceEquals(pendingProvisioning, previous) || pendingProvisioning is null ||
                pendingProvisioning.IsCompleted)
            {
                pendingProvisioning = LoadCurrentProvisioningAsync();
            }
            request = pendingProvisioning;
        }
        return await request.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads at most 2,097,152 bytes (2 MiB), decodes them as UTF-8, parses them for this
    /// machine and stamps the request number as Revision. The with expression makes a copy, and
    /// that copy is the key under which the reply is kept.
    /// </summary>
    private async Task<Provisioning> LoadCurrentProvisioningAsync()
    {
        long request = Interlocked.Increment(ref provisioningRequestCount);
        Uri uri = ProvisioningContract.BuildUri(machineId, StringTable.LoadString236());
        byte[] bytes = await StorageHelper.DownloadBytesAsync(http, uri, 2097152, lifetime.Token).ConfigureAwait(false);
        string reply = Encoding.UTF8.GetString(bytes);
        Provisioning provisioning = Provisioning.Parse(reply, machineId) with
        {
            Revision = request,
        };
        provisioningReplies.Add(provisioning, reply);
        return provisioning;
    }

    /// <summary>
    /// Resolver called by a session to match its server against current provisioning. After
    /// ConfigureAwait(false) it runs off the UI thread, so changes to form state are posted back.
    /// </summary>
    private async Task<ServerDefinition?> ResolveServerAsync(
        ChannelState card,
        ServerDefinition server,
        CancellationToken cancellation)
    {
        Provisioning provisioning = await GetCurrentProvisioningAsync(cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        // A download older than the one already applied gives way to currentProvisioning; for
        // example, revision 3 arriving after 4 was applied uses 4.
        if (provisioning.Revision < Interlocked.Read(ref provisioningRevision) && currentProvisioning is not null)
        {
            provisioning = currentProvisioning;
        }
        // Null when this card was removed or replaced while waiting.
        if (!cards.TryGetValue(card.Channel.Key, out ChannelState? activeCard) ||
            !ReferenceEquals(activeCard, card))
        {
            return null;
        }
        ServerDefinition? match = provisioning.Servers.FirstOrDefault(candidate =>
            candidate.Access.SameChannel(server.Access));
        // A public test server is refused when this provisioning links a machine that was
        // unlinked; ApplyProvisioningAsync then removes such cards.
        bool publicTestBlocked = !linked && provisioning.Linked && server.Access.IsPublicTest;
        if (!exiting && IsHandleCreated)
        {
            try
            {
                // Applies the provisioning on the UI thread. BeginInvoke can still throw if the
                // handle is destroyed after the check, which is ignored.
                BeginInvoke(() => SyncProvisioning(provisioning));
            }
            catch (InvalidOperationException)
            {
            }
        }
        return publicTestBlocked ? null : match;
    }

    /// <summary>
    /// Applies provisioning that a session fetched, but only if the configuration lock is free at
    /// once. Otherwise it moves the timer's next refresh to now instead of waiting.
    /// </summary>
    private async void SyncProvisioning(Provisioning provisioning)
    {
        if (exiting) return;
        if (!await configurationLock.WaitAsync(0))
        {
            nextConfigurationCheckUtc = DateTime.UtcNow;
            return;
        }
        try
        {
            await ApplyProvisioningAsync(provisioning);
        }
        catch (Exception exception)
        {
            StorageHelper.AppendLog(StringTable.LoadString298() + exception.Message);
        }
        finally
        {
            configurationLock.Release();
        }
    }

    /// <summary>
    /// Replaces the server list and brings each workspace channel's card into line with it,
    /// opening, rebuilding or closing cards. Must run on the UI thread under the configuration
    /// lock.
    /// </summary>
    private async Task ApplyProvisioningAsync(Provisioning provisioning)
    {
        // A positive revision at or below the applied one is ignored, so a slow earlier download
        // can't undo a newer one: with 5 applied, 4 is skipped and 6 applies. Revision 0 always
        // applies.
        if (provisioning.Revision > 0 && provisioning.Revision <= provisioningRevision) return;
        currentProvisioning = provisioning;
        Interlocked.Exchange(ref provisioningRevision, provisioning.Revision);
        bool wasLinked = linked;
        linked = provisioning.Linked;
        // The provisioning's own interval overrides the fixed interval the timer set.
        nextConfigurationCheckUtc = DateTime.UtcNow.Add(provisioning.PollInterval);
        servers.Clear();
        servers.AddRange(provisioning.Servers);
        RefreshServerList();
        // Iterates a copy because channels may be removed from the workspace during the loop.
        foreach (OpenChannel channel in workspace.Channels.ToArray())
        {
            if (exiting) return;
            cards.TryGetValue(channel.Key, out ChannelState? existingCard);
            // A server is matched by workspace key first, then by the same access as the card's
            // previous server.
            ServerDefinition? replacement = servers.FirstOrDefault(server =>
                server.MatchesWorkspaceKey(channel.Key));
            if (replacement is null && existingCard?.Server is not null)
            {
                ServerDefinition previousServer = existingCard.Server;
                replacement = servers.FirstOrDefault(server => server.Access.SameChannel(previousServer.Access));
            }
            // If another channel already uses the new key, this one is a duplicate and is dropped
            // instead of getting a second card under that key.
            if (replacement is not null && channel.Key != replacement.Key)
            {
                string replacementKey = replacement.Key;
                if (workspace.Channels.Any(other => !ReferenceEquals(other, channel) && other.Key == replacementKey))
                {
                    ResetTransmit();
                    workspace.Channels.Remove(channel);
                    await RemoveChannelAsync(channel.Key);
                    continue;
                }
            }
            // When the machine becomes linked, cards on public test servers are closed.
            if (!wasLinked && linked && (existingCard?.Server?.Access.IsPublicTest ?? false))
            {
                ResetTransmit();
                workspace.Channels.Remove(channel);
                await RemoveChannelAsync(channel.Key);
                continue;
            }
            string previousKey = channel.Key;
            bool keyChanged = replacement is not null && previousKey != replacement.Key;
            if (existingCard is not null)
            {
                // A card is rebuilt only when its key or server changed, and transmission ends
                // first.
                if (!keyChanged && existingCard.Server == replacement) continue;
                ResetTransmit();
                await RemoveChannelAsync(previousKey);
            }
            // A renamed key is written into the channel before AddChannel, so the new card is
            // registered under it. Without a replacement, the card comes back with no session.
            if (keyChanged) channel.Key = replacement!.Key;
            AddChannel(channel, replacement);
        }
        SaveWorkspace();
    }

    /// <summary>
    /// Accepts bytes only when they decode to an image of 1 to 4096 pixels on each side;
    /// undecodable data makes Image.FromStream throw ArgumentException and is rejected.
    /// </summary>
    private static bool IsUsableLogo(byte[] bytes)
    {
        try
        {
            using MemoryStream stream = new(bytes);
            using Image image = Image.FromStream(stream);
            return image.Width > 0 && image.Width <= 4096 && image.Height > 0 && image.Height <= 4096;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null path leaves the current logo. Image.FromFile keeps the file locked while the image
    /// lives, so an in-memory copy is shown and the source disposed; the old image is disposed only
    /// after the new one is set.
    /// </summary>
    private void LoadLogo(string? path)
    {
        if (path is null) return;
        try
        {
            using Image source = Image.FromFile(path);
            Bitmap copy = new(source);
            Image? previous = logo.Image;
            logo.Image = copy;
            previous?.Dispose();
        }
        catch (Exception exception)
        {
            StorageHelper.AppendLog(StringTable.LoadString69() + exception.Message);
        }
    }

    private Task<byte[]> DownloadLogoAsync(Uri uri, CancellationToken cancellation)
    {
        // Logos are capped at 5,242,880 bytes (5 MiB).
        return StorageHelper.DownloadBytesAsync(http, uri, 5242880, cancellation);
    }

    /// <summary>
    /// Skipped once shutdown begins, as Form_Closing makes the final save itself; a failure becomes
    /// a notice and a log entry.
    /// </summary>
    private void SaveWorkspace()
    {
        if (exiting) return;
        try
        {
            workspaceStore.Save(workspace);
        }
        catch (Exception exception)
        {
            ShowNotice(StringTable.LoadString70() + exception.Message);
            StorageHelper.AppendLog(exception.Message);
        }
    }

    /// <summary>
    /// Two-phase close. The first Close is cancelled, the window state and size are saved, and then
    /// hotkeys, map, web cards, sessions, audio and the archive are shut down asynchronously. The
    /// finally block sets shutdownComplete and posts a new Close, which passes straight through.
    /// </summary>
    private async void Form_Closing(object? sender, FormClosingEventArgs e)
    {
        if (shutdownComplete) return;
        // Cancelled on every pass but the final one, and a close repeated during shutdown is
        // ignored.
        e.Cancel = true;
        if (exiting) return;
        workspace.Maximized = WindowState == FormWindowState.Maximized;
        // When maximized or minimized, RestoreBounds gives the normal-window size, so that size is
        // what gets saved.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        workspace.Width = bounds.Width;
        workspace.Height = bounds.Height;
        try
        {
            workspaceStore.Save(workspace);
        }
        catch (Exception exception)
        {
            StorageHelper.AppendLog(StringTable.LoadString243() + exception.Message);
            // If the save fails during an update handoff, the handoff is abandoned: the completion
            // marker is written, the user is told, and the form stays open with exiting still
            // false.
            if (updateHandoff is not null)
            {
                updateHandoff.WriteCompletionMarker();
                updateHandoff = null;
                MessageBox.Show(this, StringTable.LoadString244() + exception.Message, StringTable.LoadString212());
                return;
            }
        }
        exiting = true;
        Enabled = false;
        ticker.Stop();
        hotkeys.SetSuspended(true);
        EndTransmit();
        hotkeys.Dispose();
        CloseMap();
        ClearWebCards();
        // Downloads are cancelled before sessions are awaited, so waiting requests end early.
        lifetime.Cancel();
        try
        {
            // All sessions are disposed at the same time and awaited together.
            await Task.WhenAll(cards.Values.Where(card => card.Session is not null)
                .Select(card => card.Session!.DisposeAsync().AsTask()));
            audio.Dispose();
            await archive.DisposeAsync();
            // The update marker is written only when every dispose succeeded; any failure writes
            // the completion marker instead.
            updateHandoff?.WriteUpdateMarker();
        }
        catch (Exception exception)
        {
            updateHandoff?.WriteCompletionMarker();
            StorageHelper.AppendLog(StringTable.LoadString245() + exception.Message);
        }
        finally
        {
            shutdownComplete = true;
            http.Dispose();
            updateHttp.Dispose();
            buttonToolTip.Dispose();
            // Taken off the picture box before it is disposed, as a last paint would still draw it.
            using (logo.Image) logo.Image = null;
            // Mono ignores Close on a disabled form, so the form is enabled again for the last Close,
            // and ignores one made inside the first Close, so it is posted when nothing was awaited.
            Enabled = true;
            BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// Keeps at most one map. An open map window is restored and activated, and a map card is
    /// scrolled into view; otherwise a new card is created with handlers for close, pop-out, filter
    /// and grip resize.
    /// </summary>
    private void OpenMap()
    {
        if (exiting) return;
        Form? existingWindow = mapWindow;
        if (existingWindow is not null && !existingWindow.IsDisposed)
        {
            if (existingWindow.WindowState == FormWindowState.Minimized)
            {
                existingWindow.WindowState = FormWindowState.Normal;
            }
            existingWindow.Activate();
            return;
        }
        if (mapPanel is not null)
        {
            host.ScrollControlIntoView(mapPanel);
            return;
        }
        DispatchMapControl map = new(machineId, workspace.MapFilter);
        mapPanel = map;
        map.AddCloseRequested(CloseMap);
        map.AddCollapseRequested(ToggleMapWindow);
        map.AddFilterChanged(() =>
        {
            // The map filter is kept in the workspace and passed back when a map is next created.
            workspace.MapFilter = map.SelectedFilter;
            SaveWorkspace();
        });
        map.AddGripResized(size =>
        {
            // Grip resizing applies only while the map is a card, and only if the host accepts the
            // new rectangle at the card's current position.
            if (mapWindow is null && host.IsPlacementValid(map, new Rectangle(host.GetCardPosition(map), size)))
            {
                map.Size = size;
            }
        });
        AttachMap(map);
        map.StartRefresh();
    }

    private void AttachMap(DispatchMapControl map)
    {
        // Mono's undocking restores the bounds from before the map window's Fill without moving
        // the control there, so the card would stay at the origin; the Fill origin is kept instead.
        map.Location = Point.Empty;
        map.Dock = DockStyle.None;
        // The panel is expanded again while the map is a card; ToggleMapWindow collapses it in the
        // window.
        map.SetPanelCollapsed(false);
        // A remembered size wins. Otherwise, with channel cards open, the width is narrowed to
        // leave 332 pixels of the host, but not below the map's minimum or above its width: a
        // 1200-wide host and a 1000-wide map with minimum 400 give 868.
        if (mapSize is Size size)
        {
            map.Size = size;
        }
        else if (!cards.IsEmpty)
        {
            map.Width = Math.Clamp(host.ClientSize.Width - 332, map.MinimumSize.Width, map.Width);
        }
        // No move callback is passed, as DetachMap reads the position when it is needed.
        host.AddCard(map, map.DragHandle, mapLocation?.X, mapLocation?.Y, null);
        host.ScrollControlIntoView(map);
    }

    /// <summary>
    /// Records position and size before removal, so AttachMap can put the card back where it was.
    /// </summary>
    private void DetachMap(DispatchMapControl map)
    {
        mapLocation = host.GetCardPosition(map);
        mapSize = map.Size;
        host.RemoveCard(map);
    }

    /// <summary>
    /// Moves the map between a card in the host and a separate owned window. Going out, it detaches
    /// the card, sizes the window's client area to it and docks it Fill with the panel collapsed.
    /// Coming back, it takes the map out of the window before closing it, so disposing the window
    /// doesn't dispose the map.
    /// </summary>
    private void ToggleMapWindow()
    {
        if (exiting || mapPanel is null) return;
        DispatchMapControl map = mapPanel;
        Form? existingWindow = mapWindow;
        if (existingWindow is not null)
        {
            mapWindow = null;
            existingWindow.Controls.Remove(map);
            existingWindow.Close();
            AttachMap(map);
            return;
        }
        DetachMap(map);
        Form window = new()
        {
            Text = StringTable.LoadString71(),
            Icon = Icon,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = map.Size,
        };
        // MinimumSize covers the whole window, so the map's minimum is widened by 16 and 39 pixels
        // for the frame.
        window.MinimumSize = new Size(map.MinimumSize.Width + 16, map.MinimumSize.Height + 39);
        mapWindow = window;
        map.SetPanelCollapsed(true);
        map.Dock = DockStyle.Fill;
        window.Controls.Add(map);
        window.FormClosed += (_, _) =>
        {
            // Does nothing when popping back or CloseMap closed the window, since both clear
            // mapWindow first; a user closing the window drops the map.
            if (!ReferenceEquals(mapWindow, window)) return;
            mapWindow = null;
            mapPanel = null;
        };
        window.Show(this);
    }

    /// <summary>
    /// Clears both fields before closing, so the window's FormClosed handler finds a different
    /// mapWindow and leaves them alone. The map is then disposed whether it was a card or in a
    /// window.
    /// </summary>
    private void CloseMap()
    {
        DispatchMapControl? map = mapPanel;
        Form? window = mapWindow;
        mapPanel = null;
        mapWindow = null;
        if (window is not null)
        {
            window.Close();
        }
        else if (map is not null)
        {
            DetachMap(map);
        }
        map?.Dispose();
    }

    /// <summary>
    /// Asks for a URL; only a parsed one is stored, shown, scrolled to and saved.
    /// </summary>
    private void AddWebCard()
    {
        if (exiting) return;
        Uri? uri = PromptForUrl(StringTable.LoadString46(), StringTable.LoadString19());
        if (uri is null) return;
        OpenWebCard card = new() { Url = uri.AbsoluteUri };
        workspace.WebCards.Add(card);
        WebPreviewControl view = CreateWebCard(card, uri);
        host.ScrollControlIntoView(view);
        SaveWorkspace();
    }

    /// <summary>
    /// Skips cards already shown and those whose stored URL no longer parses; the latter stay in
    /// the workspace.
    /// </summary>
    private void LoadWebCards()
    {
        foreach (OpenWebCard card in workspace.WebCards)
        {
            if (webCards.ContainsKey(card)) continue;
            Uri? uri = OpenWebCard.ParseUrl(card.Url);
            if (uri is not null)
            {
                CreateWebCard(card, uri);
            }
        }
    }

    /// <summary>
    /// Creates the view for a workspace web card, wires edit, close and resize, and places it in
    /// the host. The stored size is clamped between the view's minimum and 3840 × 2160, so a stored
    /// width of 0 becomes the minimum width.
    /// </summary>
    private WebPreviewControl CreateWebCard(OpenWebCard card, Uri uri)
    {
        WebPreviewControl view = new(uri);
        view.Size = new Size(
            Math.Clamp(card.Width, view.MinimumSize.Width, 3840),
            Math.Clamp(card.Height, view.MinimumSize.Height, 2160));
        view.AddEditRequested(() =>
        {
            if (exiting) return;
            Uri? edited = PromptForUrl(StringTable.LoadString230(), card.Url);
            if (edited is null) return;
            card.Url = edited.AbsoluteUri;
            view.SetSource(edited);
            SaveWorkspace();
        });
        // Closing removes the card from the workspace and from view and saves; at shutdown
        // ClearWebCards is used instead.
        view.AddCloseRequested(() =>
        {
            workspace.WebCards.Remove(card);
            webCards.Remove(card);
            host.RemoveCard(view);
            view.Dispose();
            SaveWorkspace();
        });
        view.AddResizeRequested(size =>
        {
            // A resize applies only when the host accepts the new rectangle at the view's current
            // position.
            if (host.IsPlacementValid(view, new Rectangle(host.GetCardPosition(view), size)))
            {
                view.Size = size;
            }
        });
        // Every size change is copied into the card and saved, including the clamp at creation.
        view.AddSizeChanged(() =>
        {
            card.Width = view.Width;
            card.Height = view.Height;
            SaveWorkspace();
        });
        webCards.Add(card, view);
        host.AddCard(view, view.DragHandle, card.WorkspaceX, card.WorkspaceY,
            point =>
            {
                card.WorkspaceX = point.X;
                card.WorkspaceY = point.Y;
            });
        // Reads back where the host placed the view and stores that, as for channel tiles.
        Point position = host.GetCardPosition(view);
        card.WorkspaceX = position.X;
        card.WorkspaceY = position.Y;
        // Not awaited; the view loads after it has been placed.
        view.InitializeAsync();
        return view;
    }

    /// <summary>
    /// Used at shutdown. It leaves workspace.WebCards unchanged, so the cards reopen at the next
    /// start.
    /// </summary>
    private void ClearWebCards()
    {
        foreach (WebPreviewControl view in webCards.Values)
        {
            host.RemoveCard(view);
            view.Dispose();
        }
        webCards.Clear();
    }

    /// <summary>
    /// Modal URL dialog that returns the parsed URI, or null on cancel. OK is enabled only while
    /// OpenWebCard.ParseUrl accepts the text, and the text is parsed again on OK. The OK label
    /// depends on whether initial text was given.
    /// </summary>
    private Uri? PromptForUrl(string title, string text = "")
    {
        using Form dialog = new()
        {
            Text = title,
            Font = Font,
            ClientSize = new Size(452, 128),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false,
        };
        Label urlLabel = new()
        {
            Text = StringTable.LoadString76(),
            Location = new Point(14, 12),
            AutoSize = true,
        };
        TextBox urlBox = new()
        {
            Text = text,
            PlaceholderText = StringTable.LoadString77(),
            Location = new Point(14, 36),
            Width = 424,
            MaxLength = 4096,
        };
        urlBox.AccessibleName = urlLabel.Text;
        Label hintLabel = new()
        {
            Text = StringTable.LoadString78(),
            Location = new Point(14, 64),
            AutoSize = true,
        };
        Button okButton = new()
        {
            Text = text.Length == 0 ? StringTable.LoadString80() : StringTable.LoadString79(),
            DialogResult = DialogResult.OK,
            Location = new Point(262, 90),
            Size = new Size(84, 28),
        };
        Button cancelButton = new()
        {
            Text = StringTable.LoadString81(),
            DialogResult = DialogResult.Cancel,
            Location = new Point(354, 90),
            Size = new Size(84, 28),
        };

        void UpdateOkEnabled()
        {
            okButton.Enabled = OpenWebCard.ParseUrl(urlBox.Text) is not null;
        }

        urlBox.TextChanged += (_, _) => UpdateOkEnabled();
        dialog.Controls.AddRange([urlLabel, urlBox, hintLabel, okButton, cancelButton]);
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;
        dialog.ActiveControl = urlBox;
        urlBox.SelectAll();
        UpdateOkEnabled();
        // Hotkeys are suspended and transmission ended while the dialog is open.
        hotkeys.SetSuspended(true);
        EndTransmit();
        try
        {
            return dialog.ShowDialog(this) == DialogResult.OK ? OpenWebCard.ParseUrl(urlBox.Text) : null;
        }
        finally
        {
            // Hotkeys are not resumed once shutdown has begun.
            if (!exiting) hotkeys.SetSuspended(false);
        }
    }
}
