/*
 * Starts when the form is first shown: it creates a staging folder and downloads the installer
 * into it. It then passes the folder to UpdateInstaller.RunUpdateAsync and keeps the result in
 * Handoff before closing with OK. The Cancel button only cancels the token; the dialog closes once
 * RunAsync sees the cancellation. Every failure closes with Cancel, and failures other than
 * cancellation are first logged and shown.
 */
using App.Text;
using Roip.Dispatch;

namespace App;

/// <summary>
/// Downloads a release's installer into a new staging folder with progress, then hands it to the
/// updater. OK means <see cref="Handoff"/> holds the updater waiting for this process to exit.
/// </summary>
internal sealed class UpdateDownloadForm : Form
{
    private readonly CancellationTokenSource cancellation = new();
    private readonly ProgressBar progressBar = new() { Dock = DockStyle.Top, Height = 28, Maximum = 100 };

    public UpdateInstaller? Handoff { get; private set; }

    public UpdateDownloadForm(UpdateClient client, UpdateRelease release)
    {
        Text = release.Version.ToString();
        ClientSize = new Size(420, 96);
        Padding = new Padding(14);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        // With no close box, the token is the only way out while work is running.
        ControlBox = false;
        ShowInTaskbar = false;
        Button cancelButton = new() { Text = nameof(DialogResult.Cancel), Dock = DockStyle.Right, Width = 96 };
        cancelButton.Click += (_, _) => cancellation.Cancel();
        Panel buttons = new() { Dock = DockStyle.Bottom, Height = 30 };
        buttons.Controls.Add(cancelButton);
        Controls.Add(progressBar);
        Controls.Add(buttons);
        // Work starts on Shown, so the dialog is already on screen to own any error message box.
        Shown += async (_, _) => await RunAsync(client, release);
    }

    private async Task RunAsync(UpdateClient client, UpdateRelease release)
    {
        try
        {
            string workspace = UpdateInstaller.CreateStagingDirectory();
            // Progress<T> posts reports to the synchronization context present when it was
            // created. That is the UI thread here, so the callback sets progressBar on its own
            // thread.
            Progress<int> progress = new(percent => progressBar.Value = percent);
            await client.DownloadAsync(release, Path.Combine(workspace, StringTable.GetText122()), progress, cancellation.Token);
            Handoff = await UpdateInstaller.RunUpdateAsync(workspace, release, cancellation.Token);
            DialogResult = DialogResult.OK;
        }
        catch (Exception exception)
        {
            // A cancellation closes the dialog quietly, with no log entry and no message box.
            if (exception is not OperationCanceledException)
            {
                StorageHelper.AppendLog(exception.ToString());
                MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            DialogResult = DialogResult.Cancel;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The token source belongs to this form and is disposed with it.
        if (disposing) cancellation.Dispose();
        base.Dispose(disposing);
    }
}
