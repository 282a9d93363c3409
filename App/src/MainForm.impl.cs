/*
 * Channel management, transmission, view refresh, provisioning and shutdown. All callers share one
 * provisioning download task, and each result carries an increasing revision.
 * ApplyProvisioningAsync ignores revisions not newer than the one applied last. It then reconciles
 * workspace channels with the server list: it rekeys channels, closes duplicates and withdrawn
 * public test channels, and recreates sessions whose server changed. Sessions resolve their server
 * through ResolveServerAsync, which posts a gated apply back to the UI thread. Closing takes two
 * passes: the first cancels the close and disposes resources asynchronously, and the second passes
 * through once closed is set.
 */
namespace App;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Roip.Clients;
using Roip.Dispatch;

[SupportedOSPlatform("windows")]
partial class MainForm
{
    /// <summary>
    /// The selection is remembered by key, because the items are rebuilt from the full list on
    /// every search change.
    /// </summary>
    private void ApplyServerFilter()
    {
        string? key = (this.serverList.SelectedItem as ServerDefinition)?.Key;
        this.serverList.BeginUpdate();
        this.serverList.Items.Clear();
        // Case-insensitive substring match; an empty search text matches every server.
        foreach (ServerDefinition server in this.servers.Where(item => item.Name.Contains(this.searchBox.Text, StringComparison.OrdinalIgnoreCase)))
            this.serverList.Items.Add(server);
        if (key is not null) this.serverList.SelectedItem = this.servers.FirstOrDefault(item => item.Key == key);
        this.serverList.EndUpdate();
    }

    /// <summary>
    /// A server that is already open is only scrolled into view, so no second panel or session is
    /// created.
    /// </summary>
    private void OpenSelectedServer()
    {
        if (this.serverList.SelectedItem is not ServerDefinition server) return;
        if (this.channels.TryGetValue(server.Key, out ChannelState? existing))
        {
            this.channelFlow.ScrollControlIntoView(existing.View);
            return;
        }
        OpenChannel channel = new() { Key = server.Key, Name = server.Name };
        this.workspace.Channels.Add(channel);
        this.AddChannel(channel, server);
        this.SaveWorkspace();
    }

    /// <summary>
    /// Ignored while closing or when the key is already open. Without a server the channel gets a
    /// panel but no session.
    /// </summary>
    private void AddChannel(OpenChannel channel, ServerDefinition? server)
    {
        if (this.closing || this.channels.ContainsKey(channel.Key)) return;
        if (server is not null) channel.Name = server.Name;
        ChannelPanel panel = new(channel);
        ChannelState state = new(channel, panel, server);
        if (server is not null)
            state.Session = new(server, null, (current, token) => this.ResolveServerAsync(state, current, token));
        this.channels[channel.Key] = state;
        this.channelFlow.Controls.Add(panel);
        this.voice.SetSourceMuted(channel.Key, channel.Muted);
        // Each checkbox change updates the workspace channel and saves it at once.
        panel.TransmitCheck.CheckedChanged += delegate { channel.Transmit = panel.TransmitCheck.Checked; this.SaveWorkspace(); };
        panel.RecordCheck.CheckedChanged += delegate
        {
            channel.Record = panel.RecordCheck.Checked;
            state.Session?.SetRecording(channel.Record);
            if (!channel.Record) this.archive.EndChannel(channel.Key);
            this.SaveWorkspace();
        };
        panel.ListenCheck.CheckedChanged += delegate { channel.Muted = !panel.ListenCheck.Checked; this.voice.SetSourceMuted(channel.Key, channel.Muted); this.SaveWorkspace(); };
        panel.LeaveRequested += async () =>
        {
            // Transmission is cancelled before leaving, so a channel is never removed while
            // transmitting.
            this.CancelTransmit();
            this.workspace.Channels.Remove(channel);
            this.SaveWorkspace();
            await this.CloseChannelAsync(channel.Key);
        };
        panel.SettingsRequested += () => this.ShowRecordings(channel.Key, channel.Name);
        panel.HeldChanged += held => this.hotkeys.SetActiveChannel(channel.Key, held);
        if (state.Session is not null)
        {
            ChannelSession session = state.Session;
            session.Audio += delegate (ReceivedAudio audio)
            {
                // Audio is dropped if the channel was closed or replaced by a new state under the
                // same key.
                if (!this.channels.TryGetValue(audio.Key, out ChannelState? current) || !ReferenceEquals(current, state))
                    return;
                state.Speaker = audio.Speaker;
                this.voice.QueueIncomingAudio(audio.Key, audio.User, audio.Pcm);
                if (channel.Record)
                    this.archive.Add(channel.Key, channel.Name, audio.Speaker, StringTable.GetText144(), audio.Pcm, audio.End);
            };
            // When the session is not ready, its playback source and archive stream are ended; the
            // mute setting is then applied again.
            session.Changed += _ =>
            {
                if (session.Ready)
                {
                    session.SetRecording(channel.Record);
                    return;
                }
                this.voice.RemoveSource(channel.Key);
                this.voice.SetSourceMuted(channel.Key, channel.Muted);
                this.archive.EndChannel(channel.Key);
            };
            session.Error += message => { StorageHelper.AppendLog(channel.Name + StringTable.GetText145() + message); state.LastError = message; };
            session.Start();
        }
    }

    /// <summary>
    /// TryRemove makes closing idempotent. The panel, the audio source and the archive are released
    /// before the session is disposed.
    /// </summary>
    private async Task CloseChannelAsync(string key)
    {
        if (!this.channels.TryRemove(key, out ChannelState? state)) return;
        this.channelFlow.Controls.Remove(state.View);
        state.View.Dispose();
        this.voice.RemoveSource(key);
        this.archive.EndChannel(key);
        if (state.Session is not null) await state.Session.DisposeAsync();
    }

	/// <summary>
	/// A null channelKey comes from the hotkey path; keys lists every channel whose transmit box is
	/// checked, and pttRouter chooses among them.
	/// </summary>
	private void StartTransmit(string? channelKey)
    {
        this.voice.TriggerBeep(this.workspace.PttBeep);
        try
        {
            ChannelSession[] sessions = this.channels.Values.Where(item => item.Session is not null).Select(item => item.Session!).ToArray();
            string[] keys = this.channels.Values.Where(item => item.Channel.Transmit).Select(item => item.Channel.Key).ToArray();
            // The callback reports whether any channel became active, which BeginTransmit uses to
            // decide whether to go on.
            this.voice.BeginTransmit(() =>
            {
                this.pttRouter.BeginRequest(sessions, keys, channelKey, this.workspace.RespectBusy);
                return this.pttRouter.ActiveKeys.Count > 0;
            });
            int count = this.pttRouter.ActiveKeys.Count;
            // With no active channel, the status message depends on whether a single channel was
            // requested; otherwise it shows the active count.
            this.voiceStatus = count <= 0
                ? channelKey is null ? StringTable.GetText50() : StringTable.GetText49()
                : StringTable.GetText51() + count + StringTable.GetText52();
        }
        catch (Exception exception)
        {
            // On failure, transmission is ended through the router before the error is reported.
            this.voice.StopTransmit(this.pttRouter.End);
            this.voiceStatus = StringTable.GetText53() + exception.Message;
            StorageHelper.AppendLog(exception.Message);
        }
    }

	/// <summary>
	/// Called for each captured frame. Only the channels the router actually sent to, and which are
	/// recording, archive the raw PCM.
	/// </summary>
	private void OnFrameCaptured(byte[] encoded, byte[] pcm)
    {
        foreach (string key in this.pttRouter.Send(encoded))
            if (this.channels.TryGetValue(key, out ChannelState? transmitted) && transmitted.Channel.Record)
                this.archive.Add(key, transmitted.Channel.Name, StringTable.GetText54(), StringTable.GetText55(), pcm, false);
    }

	/// <summary>
	/// Writes an end marker (empty PCM, end = true) for every recording channel, including those
	/// that did not transmit.
	/// </summary>
	private void StopTransmit()
    {
        this.voice.StopTransmit(this.pttRouter.End);
        // The status is reset only when it still shows the transmitting prefix, so error messages
        // stay visible.
        if (this.voiceStatus.StartsWith(StringTable.GetText56(), StringComparison.Ordinal)) this.voiceStatus = StringTable.GetText57();
        foreach (ChannelState listener in this.channels.Values)
            if (listener.Channel.Record)
                this.archive.Add(listener.Channel.Key, listener.Channel.Name, StringTable.GetText54(), StringTable.GetText55(), [], true);
    }

	/// <summary>
	/// Hotkeys are disarmed first, so a key that is still held does not start transmission again.
	/// </summary>
	private void CancelTransmit()
    {
        this.hotkeys.DisarmAll();
        this.StopTransmit();
    }

	private void RefreshView()
    {
        // A snapshot of the active keys, so every panel sees the same set during one redraw.
        HashSet<string> speaking = this.pttRouter.ActiveKeys.ToHashSet();
        foreach (ChannelState channel in this.channels.Values)
        {
            // Shows the session status unless the session is ready but cannot transmit.
            string status = !(channel.Session?.Ready ?? false) || channel.Session!.CanTransmit
                ? channel.Session?.Status ?? StringTable.GetText58()
                : StringTable.GetText59();
            channel.View.ShowState(channel.Channel.Name, status, channel.Speaker,
                speaking.Contains(channel.Channel.Key), channel.Session?.Busy ?? false, channel.Session?.Ready ?? false);
        }
        int transmitting = this.channels.Values.Count(item => item.Channel.Transmit);
        this.statusLabel.Text = StringTable.GetText60() + SettingsForm.FormatHotkey(this.workspace.PttKey, this.workspace.PttModifiers)
            + StringTable.GetText61() + transmitting
            + StringTable.GetText62() + this.channels.Values.Count(item => item.Session?.Ready ?? false)
            + StringTable.GetText63() + this.channels.Count
            + StringTable.GetText64();
        this.pttButton.BackColor = speaking.Count > 0 ? global::System.Drawing.Color.Firebrick : global::System.Drawing.Color.FromArgb(16, 101, 87);
        this.pttButton.Text = speaking.Count <= 0 ? StringTable.GetText37() : StringTable.GetText65() + speaking.Count + StringTable.GetText66();
        this.levelBar.Value = this.voice.Level;
        // Each later message overrides an earlier one: voice status, then the refresh message
        // while nobody speaks, then the archive warning, and finally the dropped-frame count.
        if (!string.IsNullOrWhiteSpace(this.voiceStatus)) this.messageLabel.Text = this.voiceStatus;
        if (speaking.Count == 0 && !string.IsNullOrEmpty(this.refreshMessage)) this.messageLabel.Text = this.refreshMessage;
        if (!string.IsNullOrEmpty(this.archiveWarning)) this.messageLabel.Text = this.archiveWarning;
        if (this.archive.DroppedFrames > 0) this.messageLabel.Text = StringTable.GetText67() + this.archive.DroppedFrames + StringTable.GetText68();
    }

	/// <summary>
	/// The workspace is saved and settings applied only when the dialog returns OK; failures while
	/// applying go to the message label.
	/// </summary>
	private void ShowSettings()
    {
        this.hotkeys.SetSuspended(true);
        this.StopTransmit();
        try
        {
            using SettingsForm form = new(this.workspace, this.SetHistoryDirectoryAsync);
            if (form.ShowDialog(this) != global::System.Windows.Forms.DialogResult.OK) return;
            this.SaveWorkspace();
            this.hotkeys.SetHotkey(this.workspace.PttKey, this.workspace.PttModifiers);
            this.voice.Reconfigure(this.workspace.InputDevice, this.workspace.OutputDevice);
            // Gigabytes become bytes, as in the constructor.
            this.archive.SetRetention(this.workspace.HistoryDays, this.workspace.HistoryGigabytes * 1024L * 1024 * 1024);
        }
        catch (Exception exception) { this.messageLabel.Text = StringTable.GetText69() + exception.Message; }
        finally { this.hotkeys.SetSuspended(false); }
    }

    private void ShowRecordings(string? key, string title)
    {
        this.hotkeys.SetSuspended(true);
        this.StopTransmit();
        try
        {
            using RecordingListForm form = new(this.archive, key, title);
            _ = form.ShowDialog(this);
        }
        finally { this.hotkeys.SetSuspended(false); }
    }

    /// <summary>
    /// Runs under the refresh gate: gets provisioning, applies it, keeps the reply for the next
    /// start and shows the logo it names. A failure becomes the refresh message and goes to the log.
    /// </summary>
    private async Task RefreshDirectoryAsync()
    {
        // WaitAsync without a timeout queues concurrent refreshes instead of skipping them.
        await this.refreshGate.WaitAsync();
        try
        {
            if (this.closing) return;
            Provisioning provisioning = await this.GetProvisioningTask();
            if (this.closing) return;
            await this.ApplyProvisioningAsync(provisioning);
            // A reply is found only for provisioning downloaded by DownloadProvisioningAsync, so
            // the one loaded at startup is not saved again.
            if (this.provisioningReplies.TryGetValue(provisioning, out string? reply)) StorageHelper.SaveSecret(reply);
            // The logo download is capped at 5 MB and accepted only if IsValidLogo passes.
            this.LoadLogo(await this.logoCache.ResolveAsync(provisioning.LogoUrl, this.DownloadAsync, IsValidLogo, this.lifetime.Token));
            this.refreshMessage = StringTable.GetText19();
        }
        catch (Exception exception)
        {
            // Errors while closing, such as the cancelled download, are not reported.
            if (this.closing) return;
            this.refreshMessage = exception.Message;
            StorageHelper.AppendLog(exception.Message);
        }
        finally { this.refreshGate.Release(); }
    }

    /// <summary>
    /// Reuses an unfinished download and starts a new one only after the previous one has
    /// completed.
    /// </summary>
    private Task<Provisioning> GetProvisioningTask()
    {
        lock (this.provisioningLock)
        {
            if (this.provisioningTask is null || this.provisioningTask.IsCompleted) this.provisioningTask = this.DownloadProvisioningAsync();
            return this.provisioningTask;
        }
    }

    /// <summary>
    /// Waits for any in-flight download, ignoring its failure unless this caller is cancelled, and
    /// then uses a download started after that wait. A session therefore gets data at least as new
    /// as its request.
    /// </summary>
    private async Task<Provisioning> GetProvisioningAsync(CancellationToken token)
    {
        Task<Provisioning>? pending;
        lock (this.provisioningLock) pending = this.provisioningTask;
        if (pending is not null && !pending.IsCompleted)
        {
            try { await pending.WaitAsync(token).ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { }
        }
        token.ThrowIfCancellationRequested();
        Task<Provisioning> attempt;
        lock (this.provisioningLock)
        {
            // A new download starts if the task is still the one waited on; a task someone else
            // started meanwhile is reused.
            if (ReferenceEquals(this.provisioningTask, pending) || this.provisioningTask is null || this.provisioningTask.IsCompleted) this.provisioningTask = this.DownloadProvisioningAsync();
            attempt = this.provisioningTask;
        }
        return await attempt.WaitAsync(token).ConfigureAwait(false);
    }

    private async Task<Provisioning> DownloadProvisioningAsync()
    {
        // The revision comes from the counter: the first download gets 1, the next 2, and so on.
        long request = Interlocked.Increment(ref this.provisioningRequests);
        Uri address = Roip.Clients.ProvisioningContract.BuildUri(this.machineId, StringTable.GetText151());
        // The reply is capped at 2 MB and cancelled when the form closes.
        byte[] bytes = await StorageHelper.DownloadBytesAsync(this.httpClient, address,
            2 * 1024 * 1024, this.lifetime.Token).ConfigureAwait(false);
        string reply = Encoding.UTF8.GetString(bytes);
        Provisioning provisioning = Provisioning.Parse(reply, this.machineId) with { Revision = request };
        // ConditionalWeakTable links the reply to this instance without keeping the instance
        // alive.
        this.provisioningReplies.Add(provisioning, reply);
        return provisioning;
    }

    private async Task<ServerDefinition?> ResolveServerAsync(ChannelState state, ServerDefinition server, CancellationToken token)
    {
        ServerAccessCheck check = new() { server = server, owner = this, provisioning = await this.GetProvisioningAsync(token).ConfigureAwait(false) };
        token.ThrowIfCancellationRequested();
        // If an older download finished after a newer one was applied, the latest applied
        // provisioning is used instead.
        if (check.provisioning.Revision < Interlocked.Read(ref this.appliedRevision) && this.latestProvisioning is not null) check.provisioning = this.latestProvisioning;
        // Returns null when the channel was closed or replaced while waiting.
        if (!this.channels.TryGetValue(state.Channel.Key, out ChannelState? current) || !ReferenceEquals(current, state)) return null;
        ServerDefinition? updated = check.provisioning.Servers.FirstOrDefault(check.SameAccessAs);
        // A public test server is withdrawn when this client was not yet linked but the new
        // provisioning is linked.
        bool withdrawn = !this.linked && check.provisioning.Linked && check.server.Access.IsPublicTest;
        if (!this.closing && this.IsHandleCreated)
            try { _ = this.BeginInvoke(new Action(check.ApplyWithGateAsync)); }
            catch (InvalidOperationException) { }
        return withdrawn ? null : updated;
    }

    private async Task ApplyProvisioningAsync(Provisioning provisioning)
    {
        // Revisions 0 or below are always applied. Otherwise only newer ones are applied: with 3
        // applied, revision 2 is skipped and revision 4 is applied.
        if (provisioning.Revision > 0 && provisioning.Revision <= this.appliedRevision) return;
        this.latestProvisioning = provisioning;
        Interlocked.Exchange(ref this.appliedRevision, provisioning.Revision);
        bool wasLinked = this.linked;
        this.linked = provisioning.Linked;
        // The provisioned poll interval replaces the timer's fallback schedule.
        this.nextRefresh = DateTime.UtcNow.Add(provisioning.PollInterval);
        this.servers.Clear();
        this.servers.AddRange(provisioning.Servers);
        this.ApplyServerFilter();
        // ToArray takes a snapshot, because the loop may remove channels from the workspace.
        foreach (OpenChannel channel in this.workspace.Channels.ToArray())
        {
            if (this.closing) return;
            this.channels.TryGetValue(channel.Key, out ChannelState? state);
            // A channel matches by workspace key first, then by having the same access as its
            // current server.
            ServerDefinition? server = this.servers.FirstOrDefault(item => item.MatchesWorkspaceKey(channel.Key));
            if (server is null && state?.Server is not null)
                server = this.servers.FirstOrDefault(item => item.Access.SameChannel(state.Server.Access));
            // If another workspace channel already uses the matched server's key, this one is
            // closed as a duplicate.
            if (server is not null && channel.Key != server.Key && this.workspace.Channels.Any(item => !ReferenceEquals(item, channel) && item.Key == server.Key))
            {
                this.CancelTransmit();
                this.workspace.Channels.Remove(channel);
                await this.CloseChannelAsync(channel.Key);
                continue;
            }
            // On the change to linked, open public test channels are closed.
            if (!wasLinked && this.linked && (state?.Server?.Access.IsPublicTest ?? false))
            {
                this.CancelTransmit();
                this.workspace.Channels.Remove(channel);
                await this.CloseChannelAsync(channel.Key);
                continue;
            }
            string key = channel.Key;
            bool rekey = server is not null && key != server.Key;
            if (state is not null)
            {
                // A channel with the same key and server keeps its running session.
                if (!rekey && state.Server == server) continue;
                this.CancelTransmit();
                await this.CloseChannelAsync(key);
            }
            if (rekey) channel.Key = server!.Key;
            this.AddChannel(channel, server);
        }
        // Panels are reordered to follow the workspace order after channels were removed or
        // re-added.
        for (int index = 0; index < this.workspace.Channels.Count; index++)
            if (this.channels.TryGetValue(this.workspace.Channels[index].Key, out ChannelState? placed))
                this.channelFlow.Controls.SetChildIndex(placed.View, index);
        this.SaveWorkspace();
    }

	private static bool IsValidLogo(byte[] data)
    {
        try
        {
            using MemoryStream stream = new(data);
            using global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
            // Rejects images wider or taller than 4096 pixels; a stream that is not an image
            // throws ArgumentException.
            return image.Width is > 0 and <= 4096 && image.Height is > 0 and <= 4096;
        }
        catch (ArgumentException) { return false; }
    }

	private void LoadLogo(string? path)
    {
        if (path is null) return;
        try
        {
            using Image image = Image.FromFile(path);
            global::System.Drawing.Image? old = this.logoBox.Image;
            // Copying into a new Bitmap lets the file image be disposed, so the cached file is not
            // held open; the old image is disposed after the swap.
            this.logoBox.Image = new global::System.Drawing.Bitmap(image);
            old?.Dispose();
        }
        catch (Exception exception) { StorageHelper.AppendLog(StringTable.GetText70() + exception.Message); }
    }

    private void SaveWorkspace()
    {
        // Skipped while closing, because OnFormClosing saves the workspace itself.
        if (this.closing) return;
        try { this.store.Save(this.workspace); }
        catch (Exception exception)
        {
            this.messageLabel.Text = StringTable.GetText71() + exception.Message;
            StorageHelper.AppendLog(exception.Message);
        }
    }
    /// <summary>
    /// The first pass cancels the close and shuts down asynchronously; the final Close passes
    /// through once closed is set.
    /// </summary>
    private async void OnFormClosing(object sender, global::System.Windows.Forms.FormClosingEventArgs e)
    {
        if (this.closed) return;
        e.Cancel = true;
        if (this.closing) return;
        this.workspace.Maximized = this.WindowState == global::System.Windows.Forms.FormWindowState.Maximized;
        // RestoreBounds keeps the normal-window size when the form is maximised or minimised.
        Rectangle bounds = this.WindowState == global::System.Windows.Forms.FormWindowState.Normal ? this.Bounds : this.RestoreBounds;
        this.workspace.Width = bounds.Width;
        this.workspace.Height = bounds.Height;
        try { this.store.Save(this.workspace); }
        catch (Exception exception)
        {
            StorageHelper.AppendLog(StringTable.GetText158() + exception.Message);
            // If the save fails with an update pending, the completion marker is written, the
            // installer is dropped and the close is abandoned; closing stays false, so the user
            // can close again.
            if (this.installer is not null) { this.installer.WriteCompletionMarker(); this.installer = null; _ = global::System.Windows.Forms.MessageBox.Show(this, StringTable.GetText159() + exception.Message, StringTable.GetText131()); return; }
        }
        // closing is set first so the timer, saves and handlers stop before resources are
        // disposed.
        this.closing = true; this.Enabled = false; this.uiTimer.Stop(); this.hotkeys.SetSuspended(true);
        this.StopTransmit(); this.hotkeys.Dispose(); this.lifetime.Cancel();
        try
        {
            try
            {
                // Sessions are disposed concurrently; voice and archive are disposed only after
                // all sessions finish.
                await Task.WhenAll(this.channels.Values.Where(item => item.Session is not null).Select(item => item.Session!.DisposeAsync().AsTask()));
                this.voice.Dispose();
                await this.archive.DisposeAsync();
                // The update marker is written only after clean disposal; on failure the
                // completion marker is written instead.
                this.installer?.WriteUpdateMarker();
            }
            catch (Exception exception)
            {
                this.installer?.WriteCompletionMarker();
                StorageHelper.AppendLog(StringTable.GetText160() + exception.Message);
            }
        }
        // Mono ignores Close on a disabled form, so the form is enabled again for the last Close.
        finally { this.closed = true; this.httpClient.Dispose(); this.updateHttp.Dispose(); this.logoBox.Image?.Dispose(); this.Enabled = true; this.Close(); }
    }

    /// <summary>
    /// Passed to SettingsForm; the archive warning is cleared only after the directory change
    /// succeeds.
    /// </summary>
    private async Task SetHistoryDirectoryAsync(string path)
    {
        await this.archive.SetDirectoryAsync(path);
        this.archiveWarning = StringTable.GetText19();
    }

    private Task<byte[]> DownloadAsync(Uri address, CancellationToken token)
    {
        // Logo downloads are capped at 5 MB.
        return StorageHelper.DownloadBytesAsync(this.httpClient, address, 5 * 1024 * 1024, token);
    }
}
