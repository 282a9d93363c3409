/*
 * Event handlers connecting the window, the timer, the mouse and the buttons to MainForm's logic.
 * OnShown restores the cached logo and the stored provisioning, reopens the saved workspace
 * channels, and configures audio. It then unsuspends hotkeys, starts the 150 ms timer and fetches
 * fresh provisioning. Each timer tick redraws the view and schedules update checks, playback
 * restarts every five seconds, and directory refreshes. Voice errors raised on other threads reach
 * the UI thread through the voiceFailed flag.
 */
namespace App;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using App.Text;
using Roip.Clients;
using Roip.Dispatch;

[SupportedOSPlatform("windows")]
partial class MainForm
{
	/// <summary>
	/// Each step catches its own errors, so a bad logo or stored reply does not stop the rest of
	/// startup.
	/// </summary>
	private async void OnShown(object sender, global::System.EventArgs e)
    {
        try
        {
            this.LoadLogo(this.logoCache.CurrentPath);
        }
        catch (Exception exception) { StorageHelper.AppendLog(StringTable.GetText141() + exception.Message); }
        try
        {
            string? text = StorageHelper.LoadSecret();
            if (text is not null) await this.ApplyProvisioningAsync(Provisioning.Parse(text, this.machineId));
        }
        catch (Exception exception) { StorageHelper.AppendLog(StringTable.GetText142() + exception.Message); }
        if (this.closing) return;
        // Channels that the provisioning apply did not open are added without a server, so they
        // get a panel but no session.
        foreach (OpenChannel channel in this.workspace.Channels.ToArray())
            if (!this.channels.ContainsKey(channel.Key)) this.AddChannel(channel, null);
        try { this.voice.Reconfigure(this.workspace.InputDevice, this.workspace.OutputDevice); }
        catch (Exception exception)
        {
            this.voiceStatus = StringTable.GetText143() + exception.Message;
            StorageHelper.AppendLog(this.voiceStatus);
        }
        this.hotkeys.SetSuspended(false);
        this.uiTimer.Start();
        await this.RefreshDirectoryAsync();
    }

    private async void OnTimerTick(object sender, global::System.EventArgs e)
    {
        if (this.closing) return;
        this.RefreshView();
        if (DateTime.UtcNow > this.nextUpdateCheck && !this.checkingUpdate && !this.installingUpdate) _ = this.CheckForUpdateAsync(false);
        // A voice error disarms hotkeys and stops transmission here on the UI thread instead of in
        // the error callback.
        if (Interlocked.Exchange(ref this.voiceFailed, 0) != 0) { this.hotkeys.DisarmAll(); this.StopTransmit(); }
        if (DateTime.UtcNow > this.nextPlaybackCheck)
        {
            this.nextPlaybackCheck = DateTime.UtcNow.AddSeconds(5);
            this.voice.StartPlayback();
        }
        if (DateTime.UtcNow > this.nextRefresh)
        {
            // nextRefresh is set before the await so ticks arriving during the refresh do not
            // start another. ApplyProvisioningAsync then replaces it with the provisioned poll
            // interval.
            this.nextRefresh = DateTime.UtcNow.AddSeconds(this.linked ? 180 : 10);
            await this.RefreshDirectoryAsync();
        }
    }

	private void OnPttMouseDown(object sender, global::System.Windows.Forms.MouseEventArgs e)
    {
        // Only the left button starts transmitting.
        if (e.Button != global::System.Windows.Forms.MouseButtons.Left) return;
        this.pttButton.Capture = true;
        this.hotkeys.SetHeld(true);
    }
	private void OnPttMouseUp(object sender, global::System.Windows.Forms.MouseEventArgs e)
    {
        this.hotkeys.SetHeld(false);
        this.pttButton.Capture = false;
    }
	private void OnPttCaptureChanged(object sender, global::System.EventArgs e)
    {
        if (!this.pttButton.Capture) this.hotkeys.SetHeld(false);
    }
	private void OnDeactivate(object sender, global::System.EventArgs e) { this.hotkeys.ResetState(); }
	private void OnAddClick(object sender, global::System.EventArgs e)
    {
        this.OpenSelectedServer();
    }
	private void OnServerDoubleClick(object sender, global::System.EventArgs e) { this.OpenSelectedServer(); }
	private void OnSearchChanged(object sender, global::System.EventArgs e) { this.ApplyServerFilter(); }
	private async void OnRefreshClick(object sender, global::System.EventArgs e) => await this.RefreshDirectoryAsync();
	private void OnAllTransmitClick(object sender, global::System.EventArgs e)
    {
        foreach (ChannelState state in this.channels.Values)
            state.View.TransmitCheck.Checked = true;
    }
	private void OnNoTransmitClick(object sender, global::System.EventArgs e)
    {
        foreach (ChannelState state in this.channels.Values)
            state.View.TransmitCheck.Checked = false;
    }
	private void OnHistoryClick(object sender, global::System.EventArgs e)
    {
        this.ShowRecordings(null, StringTable.GetText72());
    }
	private void OnSettingsClick(object sender, global::System.EventArgs e) => this.ShowSettings();
	private async void OnUpdateClick(object sender, global::System.EventArgs e) => await this.InstallUpdateAsync();

	/// <summary>
	/// May be called off the UI thread, so it only sets fields and leaves the UI work to the timer.
	/// </summary>
	private void OnVoiceError(string message)
    {
        this.voiceStatus = message;
        Interlocked.Exchange(ref this.voiceFailed, 1);
        StorageHelper.AppendLog(message);
    }

	/// <summary>
	/// Archive errors are shown through voiceStatus but do not stop transmission.
	/// </summary>
	private void OnArchiveError(string message)
    {
        this.voiceStatus = message;
        StorageHelper.AppendLog(message);
    }
}
