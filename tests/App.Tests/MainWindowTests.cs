/*
 * Drives the real main form end to end through MainWindowHost, whose helpers (Run, Field, Until,
 * ButtonOf, Raise, Descendants) are imported statically, against a voice server fixture shared by
 * every test in the class. Each test sets host.Reply to the provisioning answer the form will
 * receive, then acts inside a Run callback on the form and waits with Until for the effect to
 * appear. Audio checks mark host.SpeakerLength before acting and compare output loudness after
 * that mark. Radio joins the same server as a second user, and OnDialog must be queued before the
 * click that opens a modal dialog.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using Localization;
using NAudio.Wave;
using Roip.Dispatch;
using Xunit;
using static App.Tests.MainWindowHost;
using static VoiceServer;

namespace App.Tests;

/// <summary>The main window's jobs, run as the user runs them, against Debian's mumble-server.</summary>
public class MainWindowTests(VoiceServer voice) : IClassFixture<VoiceServer>, IDisposable
{
    /// <summary>
    /// Each test gets its own host, because xUnit builds a new class instance per test; Dispose
    /// releases it after the test.
    /// </summary>
    private readonly MainWindowHost host = new();

    public void Dispose() => host.Dispose();

    [Fact]
    public void MainWindowShowsSideBarServerListAndPttButton()
    {
        // Filled inside the callback and asserted only after Run returns, so a failure is reported
        // outside the form's callback.
        bool[] shown = [];
        Run(form =>
        {
            // The side bar is found as the single panel docked left; Single fails the test if the
            // layout has none or several.
            Control sideBar = form.Controls.OfType<Panel>().Single(panel => panel.Dock == DockStyle.Left);
            shown =
            [
                sideBar.Visible,
                Descendants(sideBar).OfType<ListBox>().Single().Visible,
                ButtonOf(form, StringTable.LoadString38()).Visible,
            ];
            return Task.CompletedTask;
        });
        Assert.Equal([true, true, true], shown);
    }

    [Fact]
    public void ProvisioningFillsTheServerListThatTheSearchFiltersAndShowsTheLogo()
    {
        // Unlinked provisioning with two channels, both pointing at the fixture's port so cards
        // can really connect.
        host.Reply = host.Provisioning(false, ("0", "Public test", voice.Port), ("1", "Dispatch", voice.Port));
        Run(async form =>
        {
            ListBox list = Field<ListBox>(form, "serverList");
            // Waits for the logo as well, so provisioning is fully applied before the filter is
            // tested.
            await Until(() => list.Items.Count == 2 && Field<PictureBox>(form, "logo").Image is not null);
            // The lowercase "disp" must still match "Dispatch", so the filter is expected to
            // ignore case and match part of the name.
            Field<TextBox>(form, "searchBox").Text = "disp";
            Assert.Equal(["Dispatch"], list.Items.Cast<ServerDefinition>().Select(server => server.Name));
        });
    }

    [Fact]
    public void AddAndDoubleClickOpenCardsThatBecomeReadyAndLeaveClosesOne()
    {
        host.Reply = host.Provisioning(false, ("0", "Public test", voice.Port), ("1", "Dispatch", voice.Port));
        Run(async form =>
        {
            ListBox list = Field<ListBox>(form, "serverList");
            await Until(() => list.Items.Count == 2);
            // One card is opened through the add button and the other through a double-click, so
            // both paths are covered.
            list.SelectedIndex = 0;
            ButtonOf(form, StringTable.LoadString74()).PerformClick();
            list.SelectedIndex = 1;
            // Raise calls the protected OnDoubleClick, which is the same path a real double-click
            // takes.
            Raise(list, "OnDoubleClick", EventArgs.Empty);
            ChannelPanel[] cards = Descendants(form).OfType<ChannelPanel>().ToArray();
            Assert.Equal(2, cards.Length);
            await Until(() => cards.All(Ready));
            ChannelPanel publicTest = cards.Single(card => Field<Label>(card, "title").Text == "Public test");
            // Leaving one card must close it and also update the stored workspace, which the next
            // lines read back from disk.
            ButtonOf(publicTest, App.Text.StringTable.GetText30()).PerformClick();
            await Until(() => publicTest.IsDisposed);
            Assert.Equal(["Dispatch"], new WorkspaceStore(StorageHelper.DataFolder).Load().Channels.Select(channel => channel.Name));
        });
    }

    [Fact]
    public void DraggedCardSnapsAndItsPlaceChoicesAndTheWindowSizeComeBackAtTheNextStart()
    {
        // FreePort gives a port with nothing listening, so the card never connects; only its
        // placement and options matter here.
        host.Reply = host.Provisioning(false, ("1", "Dispatch", FreePort()));
        Point place = default;
        Run(async form =>
        {
            ChannelPanel card = await OpenCard(form);
            // The cursor starts five pixels into the drag handle and is then moved by (101, 47)
            // before release, so the drop is driven by the real cursor offset.
            Cursor.Position = card.DragHandle.PointToScreen(new Point(5, 5));
            Raise(card.DragHandle, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Cursor.Position += new Size(101, 47);
            Raise(card.DragHandle, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 106, 52, 0));
            place = Field<Security.SnapCardPanel>(form, "host").GetCardPosition(card);
            (card.TransmitCheck.Checked, card.RecordCheck.Checked, card.ListenCheck.Checked) = (true, true, false);
            form.Size = new Size(1000, 700);
        });
        // Dropped 101 and 47 pixels further, the card snaps to the 8-pixel grid from the margin.
        Assert.Equal(new Point(18 + 104, 18 + 48), place);
        // A second Run is a fresh start that reads the saved workspace, so the card, its options
        // and the window size must all come back.
        Run(async form =>
        {
            await Until(() => Descendants(form).OfType<ChannelPanel>().Any());
            ChannelPanel card = Descendants(form).OfType<ChannelPanel>().Single();
            Assert.Equal((place, true, true, false, new Size(1000, 700)), (Field<Security.SnapCardPanel>(form, "host").GetCardPosition(card),
                card.TransmitCheck.Checked, card.RecordCheck.Checked, card.ListenCheck.Checked, form.Size));
        });
    }

    [Fact]
    public void HeldPttSendsTheMicrophoneToTheChannelsMarkedTransmitWithTheBeepAndRecordsIt()
    {
        // One second of a quiet sine wave at 48 kHz, 16-bit mono, written as a WAV file and set in
        // ROIP_AUDIO_IN before Run, so the form takes it as microphone input.
        string microphone = Temp() + ".wav";
        using (WaveFileWriter writer = new(microphone, new WaveFormat(48000, 16, 1)))
            writer.WriteSamples(Enumerable.Range(0, 48000).Select(i => (float)(0.2 * Math.Sin(i * 0.1))).ToArray(), 0, 48000);
        Environment.SetEnvironmentVariable("ROIP_AUDIO_IN", microphone);
        // The radio gathers everything it hears from the channel into this queue.
        ConcurrentQueue<ReceivedAudio> heard = new();
        using Radio radio = new(voice, heard);
        host.Reply = host.Provisioning(false, ("1", "Dispatch", voice.Port));
        Run(async form =>
        {
            ChannelPanel card = await OpenCard(form, ready: true);
            ButtonOf(form, StringTable.LoadString43()).PerformClick();
            card.RecordCheck.Checked = true;
            // Only output after this mark counts, so sound from earlier steps cannot satisfy the
            // loudness check.
            long mark = host.SpeakerLength;
            PttHotkeyMonitor ptt = Field<PttHotkeyMonitor>(form, "hotkeys");
            ptt.SetHeld(true);
            // Passes only once the radio has heard at least 10 packets and the local speaker has
            // played something louder than 5000, which the test name ties to the beep.
            await Until(() => heard.Count >= 10 && host.LoudestSince(mark) > 5000);
            ptt.SetHeld(false);
            // After the release, an end-flagged packet must reach the radio.
            await Until(() => heard.Any(audio => audio.End));
            // The footer's transmit status gives way to the ended one.
            await Until(() => Field<Button>(form, "pttButton").AccessibleDescription.Contains(StringTable.LoadString56()), 2);
            // Every packet must carry the form's own user name, so nothing from another source was
            // mixed in.
            Assert.All(heard, audio => Assert.Equal("console-1", audio.Speaker));
            RecordingArchive archive = Field<RecordingArchive>(form, "archive");
            // The transmission must also be stored as a recording whose direction is the outgoing
            // text.
            await Until(() => archive.List(null, 10).Any(recording => recording.Direction == App.Text.StringTable.GetText55()));
        });
    }

    [Fact]
    public void AudioFromAnotherUserPlaysWithTheSpeakerNameIsRecordedAndIsSilentWithListenOff()
    {
        using Radio radio = new(voice, new());
        host.Reply = host.Provisioning(false, ("1", "Dispatch", voice.Port));
        Run(async form =>
        {
            ChannelPanel card = await OpenCard(form, ready: true);
            card.RecordCheck.Checked = true;
            RecordingArchive archive = Field<RecordingArchive>(form, "archive");
            long mark = host.SpeakerLength;
            await radio.Talk();
            // The radio's speech must be heard locally and the card's user label must end with the
            // radio's name.
            await Until(() => host.LoudestSince(mark) > 2000 && Field<Label>(card, "users").Text.EndsWith("radio"));
            await Until(() => archive.List(null, 10).Any(recording => recording.Speaker == "radio" &&
                recording.Direction == App.Text.StringTable.GetText144()));
            // With listening off, the second burst must still be recorded, but no sound may reach
            // the speaker.
            card.ListenCheck.Checked = false;
            mark = host.SpeakerLength;
            await radio.Talk();
            // The count of 2 shows the second burst was processed; the extra 300 ms gives any late
            // playback time to show before the check.
            await Until(() => archive.List(null, 10).Count == 2);
            await Task.Delay(300);
            Assert.True(host.LoudestSince(mark) < 300);
        });
    }

    [Fact]
    public void ProvisioningThatTurnsLinkedOnWithdrawsThePublicTestCard()
    {
        // Both channels share one unused port, so this test is about which cards stay open, not
        // about connecting.
        int port = FreePort();
        host.Reply = host.Provisioning(false, ("0", "Public test", port), ("1", "Dispatch", port));
        Run(async form =>
        {
            await OpenCard(form, 0);
            await OpenCard(form, 1);
            // The same channels, now marked linked; the click makes the form fetch provisioning
            // again and apply the change.
            host.Reply = host.Provisioning(true, ("0", "Public test", port), ("1", "Dispatch", port));
            ButtonOf(form, StringTable.LoadString75()).PerformClick();
            // Only the public test card is withdrawn; the Dispatch card must remain open.
            await Until(() => Descendants(form).OfType<ChannelPanel>().Count() == 1);
            Assert.Equal("Dispatch", Field<Label>(Descendants(form).OfType<ChannelPanel>().Single(), "title").Text);
        });
    }

    [Fact]
    public void UnreachableServerAndBadProvisioningReplyShowTheirStatus()
    {
        host.Reply = host.Provisioning(false, ("1", "Dispatch", FreePort()));
        Run(async form =>
        {
            ChannelPanel card = await OpenCard(form);
            // With nothing listening on the port, the card must settle on the disconnected status.
            await Until(() => Field<Label>(card, "status").Text == Localised.L.Disconnected);
            // A number where the channel list should be is a malformed reply; the footer must
            // report it and the server list must keep its one earlier entry.
            host.Reply = "{\"channels\": 5}";
            ButtonOf(form, StringTable.LoadString75()).PerformClick();
            await Until(() => Field<Button>(form, "pttButton").AccessibleDescription?.Contains("malformed provisioning response") == true);
            Assert.Single(Field<ListBox>(form, "serverList").Items);
        });
    }

    [Fact]
    public void HistoryListsAllOrOneCardsRecordingsAndPlaysTheSelectedOne()
    {
        host.Reply = host.Provisioning(false, ("1", "Dispatch", FreePort()));
        Run(async form =>
        {
            ChannelPanel card = await OpenCard(form);
            RecordingArchive archive = Field<RecordingArchive>(form, "archive");
            // 9600 sine samples of 16 bits become 19200 bytes, 0.2 s at 48 kHz, loud enough to
            // pass the 2000 threshold on playback.
            byte[] tone = Enumerable.Range(0, 9600).SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(i * 0.1)))).ToArray();
            archive.Add("1", "Dispatch", "radio", App.Text.StringTable.GetText144(), tone, true);
            archive.Add("2", "Other", "radio", App.Text.StringTable.GetText144(), tone, true);
            await Until(() => archive.List(null, 10).Count == 2);
            // The all-recordings dialog must list both entries: one for this card's key "1" and
            // one for another key "2".
            Task all = OnDialog<RecordingListForm>(form, async dialog =>
            {
                ListView list = Field<ListView>(dialog, "recordingList");
                await Until(() => list.Items.Count > 0);
                Assert.Equal(2, list.Items.Count);
            });
            ButtonOf(form, StringTable.LoadString30()).PerformClick();
            await all;
            // Opened from the card's own button, the dialog must list only the Dispatch recording;
            // column 1 holds the channel name.
            Task one = OnDialog<RecordingListForm>(form, async dialog =>
            {
                ListView list = Field<ListView>(dialog, "recordingList");
                await Until(() => list.Items.Count > 0);
                Assert.Equal("Dispatch", Assert.Single(list.Items.Cast<ListViewItem>()).SubItems[1].Text);
                list.Items[0].Selected = true;
                long mark = host.SpeakerLength;
                // Playing the selected entry must raise the speaker level after the mark.
                ButtonOf(dialog, App.Text.StringTable.GetText80()).PerformClick();
                await Until(() => host.LoudestSince(mark) > 2000);
            });
            ButtonOf(card, App.Text.StringTable.GetText29()).PerformClick();
            await one;
        });
    }

    [Fact]
    public void SettingsTakeEffectPersistAndMoveTheHistory()
    {
        string history = Temp();
        Run(async form =>
        {
            RecordingArchive archive = Field<RecordingArchive>(form, "archive");
            // A recording made before the change, so the test can show that changing the folder
            // moves it.
            archive.Add("1", "Dispatch", "radio", "in", new byte[1920], true);
            await Until(() => archive.List(null, 1).Count == 1);
            Task edit = OnDialog<SettingsForm>(form, dialog =>
            {
                // The hotkey field is set by calling its private key-down handler through
                // reflection with F8, as if the user pressed F8 while the field had focus.
                typeof(SettingsForm).GetMethod("OnHotkeyKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(dialog, [null, new KeyEventArgs(Keys.F8)]);
                Field<CheckBox>(dialog, "beepCheck").Checked = false;
                Field<CheckBox>(dialog, "busyCheck").Checked = false;
                Field<TextBox>(dialog, "historyBox").Text = history;
                Field<NumericUpDown>(dialog, "daysBox").Value = 7;
                // OK closes the dialog itself, so OnDialog finds it already closed and does not
                // close it again.
                ButtonOf(dialog, "OK").PerformClick();
                return Task.CompletedTask;
            });
            ButtonOf(form, StringTable.LoadString47()).PerformClick();
            await edit;
            Workspace saved = new WorkspaceStore(StorageHelper.DataFolder).Load();
            // All five edited settings must be stored in the workspace file.
            Assert.Equal(((int)Keys.F8, false, false, history, 7), (saved.PttKey, saved.PttBeep, saved.RespectBusy, saved.HistoryDirectory, saved.HistoryDays));
            // The running hotkey monitor must take F8 at once, without a restart.
            Assert.Equal((int)Keys.F8, Field<int>(Field<PttHotkeyMonitor>(form, "hotkeys"), "hotkey"));
            // The earlier recording must now live under the new history folder.
            Assert.StartsWith(history, Assert.Single(archive.List(null, 10)).FilePath);
        });
    }

    /// <summary>Acts on the next dialog of type T once it shows (it is modal, so this is queued first), then closes it.</summary>
    private static Task OnDialog<T>(Form owner, Func<T, Task> act) where T : Form
    {
        // The Task returned to the test completes when act finishes, or faults with act's
        // exception, so awaiting it reports failures from inside the dialog.
        TaskCompletionSource<bool> done = new();
        // BeginInvoke queues the work on the form's thread, so it runs inside the modal loop that
        // PerformClick enters; queued after the click, it would only run once the dialog had
        // closed.
        owner.BeginInvoke(new Action(async () =>
        {
            T? dialog = null;
            try
            {
                // Polls until exactly one form of type T is open and visible; SingleOrDefault
                // throws if two are open.
                await Until(() => (dialog = Application.OpenForms.OfType<T>().SingleOrDefault()) is { Visible: true });
                await act(dialog!);
                // The result is set before the dialog is closed, so the test can continue as soon
                // as the modal call returns.
                done.SetResult(true);
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
            // Closes the dialog only if act left it open, for example after a failed assertion, so
            // that the modal call returns.
            if (dialog is { IsDisposed: false, Visible: true }) dialog.Close();
        }));
        return done.Task;
    }

    /// <summary>
    /// Opens the server at index with the add button and returns the card whose title equals that
    /// server's name; with ready it also waits for the connected status.
    /// </summary>
    private static async Task<ChannelPanel> OpenCard(Security.MainForm form, int index = 0, bool ready = false)
    {
        ListBox list = Field<ListBox>(form, "serverList");
        // Provisioning arrives asynchronously, so the list must first hold the index before it is
        // selected.
        await Until(() => list.Items.Count > index);
        list.SelectedIndex = index;
        ButtonOf(form, StringTable.LoadString74()).PerformClick();
        string name = ((ServerDefinition)list.SelectedItem).Name;
        // Single fails if no card, or more than one card, has the name.
        ChannelPanel card = Descendants(form).OfType<ChannelPanel>().Single(card => Field<Label>(card, "title").Text == name);
        if (ready) await Until(() => Ready(card));
        return card;
    }

    /// <summary>
    /// A card counts as ready when its status label shows the connected text.
    /// </summary>
    private static bool Ready(ChannelPanel card) => Field<Label>(card, "status").Text == Localised.L.Connected;

    /// <summary>A radio, another user on the voice server: hears the channel and talks into it.</summary>
    private sealed class Radio : IDisposable
    {
        private readonly ChannelSession session;

        /// <summary>
        /// Blocks until the session is ready, so a test can talk through it as soon as it is
        /// constructed.
        /// </summary>
        public Radio(VoiceServer voice, ConcurrentQueue<ReceivedAudio> heard)
        {
            session = new(voice.Server("radio"));
            // Every received packet is added to the caller's queue.
            session.Audio += heard.Enqueue;
            session.Start();
            Until(() => session.Ready).Wait();
        }

        /// <summary>
        /// Sends ten copies of one Opus frame 20 ms apart, about a 200 ms burst, flagging the last
        /// one as the end.
        /// </summary>
        public async Task Talk()
        {
            byte[] frame = VoiceServer.OpusFrame();
            for (int i = 0; i < 10; i++)
            {
                // The session's current Generation is passed with each frame so it is accepted for
                // the live connection.
                session.TrySend(frame, session.Generation, i == 9);
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Waits synchronously for the asynchronous dispose, so the user has left the server before
        /// the test ends.
        /// </summary>
        public void Dispose() => session.DisposeAsync().AsTask().Wait();
    }
}
