/*
 * Lists one channel's recordings from a RecordingArchive and plays them back. Recordings are
 * fetched on a worker thread when the form is first shown or when Refresh is clicked, and each
 * list row keeps its RecordingInfo in Tag. Play or a double-click opens the selected file with
 * NAudio and replaces any playback in progress. Stop and closing the form release the player and
 * the reader.
 */
using App.Text;
using NAudio.Wave;
using Roip.Dispatch;

namespace App;

internal sealed class RecordingListForm : Form
{
    private readonly ListView recordingList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Label statusLabel = new() { Dock = DockStyle.Bottom, Height = 30, Text = StringTable.GetText73() };
    private readonly RecordingArchive archive;
    private readonly string channelKey;
    /// <summary>
    /// Both are created together in PlaySelected and released together in StopPlayback, and both
    /// are null when nothing is playing.
    /// </summary>
    private WaveOutEvent? waveOut;
    private WaveFileReader? waveReader;
    /// <summary>
    /// Set while a load runs, so a Refresh click during loading returns at once instead of filling
    /// the list twice.
    /// </summary>
    private bool isLoading;

    public RecordingListForm(RecordingArchive archive, string key, string title)
    {
        this.archive = archive;
        channelKey = key;
        Text = StringTable.GetText74() + title;
        Size = new(900, 560);
        Font = new(StringTable.GetText25(), 10f);
        StartPosition = FormStartPosition.CenterScreen;
        recordingList.Columns.Add(StringTable.GetText75(), 175);
        recordingList.Columns.Add(StringTable.GetText76(), 190);
        recordingList.Columns.Add(StringTable.GetText77(), 180);
        recordingList.Columns.Add(StringTable.GetText78(), 80);
        recordingList.Columns.Add(StringTable.GetText79(), 95);
        FlowLayoutPanel toolbar = new() { Dock = DockStyle.Top, Height = 48, Padding = new(5) };
        Button playButton = new() { Text = StringTable.GetText80(), Width = 110 };
        Button stopButton = new() { Text = StringTable.GetText81(), Width = 100 };
        Button refreshButton = new() { Text = StringTable.GetText82(), Width = 110 };
        playButton.Click += OnPlayClick;
        stopButton.Click += OnStopClick;
        refreshButton.Click += OnRefreshClick;
        recordingList.DoubleClick += OnListDoubleClick;
        toolbar.Controls.AddRange(new Control[] { playButton, stopButton, refreshButton });
        Controls.Add(recordingList);
        Controls.Add(statusLabel);
        Controls.Add(toolbar);
        Shown += OnFormShown;
        FormClosing += HandleFormClosing;
    }

    private async Task LoadRecordingsAsync()
    {
        if (isLoading)
        {
            return;
        }

        isLoading = true;
        try
        {
            // The archive query runs off the UI thread, and the await resumes on the UI thread,
            // where the ListView can be updated.
            IReadOnlyList<RecordingInfo> recordings = await Task.Run(ListRecordings);
            // The form may have been closed while the query ran, so its controls are left alone in
            // that case.
            if (IsDisposed)
            {
                return;
            }

            recordingList.BeginUpdate();
            recordingList.Items.Clear();
            foreach (RecordingInfo recording in recordings)
            {
                // The values follow the column header order: local start time, channel, speaker, a
                // direction label, and the duration text. A direction equal to one stored text
                // gets one label, and any other value gets the other.
                string[] columns = new[]
                {
                    recording.StartedUtc.ToLocalTime().ToString(StringTable.GetText169()), recording.ChannelName, recording.Speaker,
                    recording.Direction == StringTable.GetText55() ? StringTable.GetText171() : StringTable.GetText170(), recording.Seconds.ToString(StringTable.GetText172()) + StringTable.GetText173()
                };
                ListViewItem item = new(columns) { Tag = recording };
                recordingList.Items.Add(item);
            }

            recordingList.EndUpdate();
            statusLabel.Text = $"{recordings.Count}{StringTable.GetText174()}";
        }
        catch (Exception ex)
        {
            // The failure is shown in the status label rather than thrown, because the async void
            // handlers that call this would otherwise leave it unhandled.
            if (!IsDisposed)
            {
                statusLabel.Text = StringTable.GetText175() + ex.Message;
            }
        }
        finally
        {
            isLoading = false;
        }
    }

    private void PlaySelected()
    {
        if (recordingList.SelectedItems.Count == 0)
        {
            return;
        }

        // Any earlier playback is stopped first, so only one output and one open file exist at a
        // time.
        StopPlayback();
        try
        {
            RecordingInfo rec = (RecordingInfo)recordingList.SelectedItems[0].Tag!;
            waveReader = new(rec.FilePath);
            waveOut = new();
            waveOut.Init(waveReader);
            waveOut.Play();
            statusLabel.Text = StringTable.GetText83() + rec.Speaker + StringTable.GetText84() + rec.StartedUtc.ToLocalTime().ToString(StringTable.GetText85());
        }
        catch (Exception ex)
        {
            // Releases a reader or output that was created before the failure.
            StopPlayback();
            statusLabel.Text = StringTable.GetText86() + ex.Message;
        }
    }

    private void StopPlayback()
    {
        // Each step tolerates null, so this can run when nothing is playing, as on Stop or when
        // the form closes.
        waveOut?.Stop();
        waveOut?.Dispose();
        waveOut = null;
        waveReader?.Dispose();
        waveReader = null;
    }

    private void OnPlayClick(object? sender, EventArgs e)
    {
        PlaySelected();
    }

    private void OnStopClick(object? sender, EventArgs e)
    {
        StopPlayback();
    }

    private async void OnRefreshClick(object? sender, EventArgs e)
    {
        await LoadRecordingsAsync();
    }

    private void OnListDoubleClick(object? sender, EventArgs e)
    {
        PlaySelected();
    }

    private async void OnFormShown(object? sender, EventArgs e)
    {
        await LoadRecordingsAsync();
    }

    private void HandleFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Stops playback so that audio does not continue after the window is gone.
        StopPlayback();
    }

    private IReadOnlyList<RecordingInfo> ListRecordings()
    {
        // Called through Task.Run, so this executes off the UI thread.
        return archive.List(channelKey, 500);
    }
}
