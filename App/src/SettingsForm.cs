/*
 * Settings dialog that loads a Workspace's values into its controls and writes them back only when
 * OK succeeds. A new hotkey is captured from key presses into two pending fields, not typed. On
 * OK, SaveAsync first awaits the history-folder callback if the folder text changed. If that
 * callback throws, nothing in the workspace changes and the dialog stays open. Otherwise every
 * field is copied back and DialogResult closes the dialog.
 */
using NAudio.Wave;
using Roip.Dispatch;

namespace App;

/// <summary>
/// Edits the workspace's push-to-talk, audio device and history settings. OK writes them back; a
/// new history folder is first handed to the archive, and if that move fails the old folder stays.
/// </summary>
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Only SaveAsync writes to this object, and only after any history move has succeeded, so
    /// Cancel leaves it untouched.
    /// </summary>
    private readonly Workspace workspace;
    /// <summary>
    /// Awaited with the trimmed new folder; throwing is its only way to refuse the move.
    /// </summary>
    private readonly Func<string, Task> setHistoryDirectory;
    private readonly TextBox hotkeyBox = new() { ReadOnly = true, Width = 260 };
    private readonly CheckBox beepCheck = new() { Text = nameof(Workspace.PttBeep), AutoSize = true };
    private readonly CheckBox busyCheck = new() { Text = nameof(Workspace.RespectBusy), AutoSize = true };
    private readonly ComboBox inputBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox outputBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly TextBox historyBox = new() { Width = 222 };
    /// <summary>
    /// The ranges here and in gigabytesBox bound what SaveAsync can store: 1–3650 days, 1–1024 GB.
    /// </summary>
    private readonly NumericUpDown daysBox = new() { Minimum = 1, Maximum = 3650 };
    private readonly NumericUpDown gigabytesBox = new() { Minimum = 1, Maximum = 1024 };
    /// <summary>
    /// The pending hotkey; hotkeyBox only displays it, and OnHotkeyKeyDown is the only thing that
    /// changes it.
    /// </summary>
    private int pttKey;
    private int pttModifiers;

    public SettingsForm(Workspace workspace, Func<string, Task> setHistoryDirectory)
    {
        this.workspace = workspace;
        this.setHistoryDirectory = setHistoryDirectory;
        Text = nameof(SettingsForm);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        pttKey = workspace.PttKey;
        pttModifiers = workspace.PttModifiers;
        hotkeyBox.Text = FormatHotkey(pttKey, pttModifiers);
        hotkeyBox.KeyDown += OnHotkeyKeyDown;
        beepCheck.Checked = workspace.PttBeep;
        busyCheck.Checked = workspace.RespectBusy;
        FillDevices(inputBox, WaveIn.DeviceCount, device => WaveIn.GetCapabilities(device).ProductName, workspace.InputDevice);
        FillDevices(outputBox, WaveOut.DeviceCount, device => WaveOut.GetCapabilities(device).ProductName, workspace.OutputDevice);
        historyBox.Text = CurrentHistoryDirectory;
        // NumericUpDown.Value throws outside Minimum..Maximum, so an out-of-range stored value is
        // clamped first; for example, 0 days shows as 1 and is saved as 1 on OK.
        daysBox.Value = Math.Clamp(workspace.HistoryDays, 1, 3650);
        gigabytesBox.Value = Math.Clamp(workspace.HistoryGigabytes, 1, 1024);
        Button browseButton = new() { Text = "...", Width = 34 };
        browseButton.Click += OnBrowseClick;
        Button okButton = new() { Text = nameof(DialogResult.OK), Width = 90 };
        // Cancel closes through its DialogResult. OK has none, so the dialog stays open until
        // SaveAsync sets DialogResult itself.
        Button cancelButton = new() { Text = nameof(DialogResult.Cancel), Width = 90, DialogResult = DialogResult.Cancel };
        okButton.Click += async (_, _) => await SaveAsync();
        CancelButton = cancelButton;
        TableLayoutPanel table = new() { AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        AddRow(table, nameof(Workspace.PttKey), hotkeyBox);
        AddRow(table, null, beepCheck);
        AddRow(table, null, busyCheck);
        AddRow(table, nameof(Workspace.InputDevice), inputBox);
        AddRow(table, nameof(Workspace.OutputDevice), outputBox);
        AddRow(table, nameof(Workspace.HistoryDirectory), Row(historyBox, browseButton));
        AddRow(table, nameof(Workspace.HistoryDays), daysBox);
        AddRow(table, nameof(Workspace.HistoryGigabytes), gigabytesBox);
        AddRow(table, null, Row(okButton, cancelButton));
        Controls.Add(table);
    }

    /// <summary>Shows a key with its modifier bits (1 Ctrl, 2 Alt, 4 Shift), such as Ctrl+Scroll.</summary>
    public static string FormatHotkey(int key, int modifiers)
    {
        // Each modifier bit adds one Keys flag to the key code. For example, modifiers 5 (1 + 4)
        // gives Control and Shift. Bits above 4 are ignored.
        Keys keys = (Keys)key
            | ((modifiers & 1) != 0 ? Keys.Control : Keys.None)
            | ((modifiers & 2) != 0 ? Keys.Alt : Keys.None)
            | ((modifiers & 4) != 0 ? Keys.Shift : Keys.None);
        return new KeysConverter().ConvertToString(keys);
    }

    /// <summary>
    /// A blank or whitespace-only stored folder means the default. SaveAsync compares against this
    /// value, so leaving the default path in the box counts as unchanged.
    /// </summary>
    private string CurrentHistoryDirectory => string.IsNullOrWhiteSpace(workspace.HistoryDirectory)
        ? StorageHelper.DefaultHistoryDirectory
        : workspace.HistoryDirectory!;

    private static void FillDevices(ComboBox box, int count, Func<int, string> name, string? selected)
    {
        // The empty entry is the system's default device.
        box.Items.Add(string.Empty);
        for (var device = 0; device < count; device++) box.Items.Add(name(device));
        // A null name, or a stored name no longer among the listed devices, selects the empty
        // entry at index 0. So the list always has a selection.
        box.SelectedItem = box.Items.Contains(selected ?? string.Empty) ? selected ?? string.Empty : string.Empty;
    }

    private static void AddRow(TableLayoutPanel table, string? label, Control control)
    {
        // Rows with no label still get an empty Label, which keeps each control in the table's
        // second column.
        table.Controls.Add(new Label { Text = label ?? string.Empty, AutoSize = true, Anchor = AnchorStyles.Left });
        table.Controls.Add(control);
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>The pressed key becomes the hotkey; modifier keys alone only count as modifiers.</summary>
    private void OnHotkeyKeyDown(object? sender, KeyEventArgs e)
    {
        // The box shows the hotkey's name, so the key press itself must not reach it as typed
        // input.
        e.SuppressKeyPress = true;
        // A modifier pressed alone keeps the previous hotkey; Keys.Menu is the Alt key. Holding
        // Ctrl and then pressing Scroll gives key Scroll with modifiers 1.
        if (e.KeyCode is Keys.ControlKey or Keys.Menu or Keys.ShiftKey) return;
        pttKey = (int)e.KeyCode;
        // Uses the same bit layout that FormatHotkey and the workspace read.
        pttModifiers = (e.Control ? 1 : 0) | (e.Alt ? 2 : 0) | (e.Shift ? 4 : 0);
        hotkeyBox.Text = FormatHotkey(pttKey, pttModifiers);
    }

    private void OnBrowseClick(object? sender, EventArgs e)
    {
        using FolderBrowserDialog dialog = new() { SelectedPath = historyBox.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK) historyBox.Text = dialog.SelectedPath;
    }

    private async Task SaveAsync()
    {
        // The comparison is ordinal, so a change in letter case alone also goes through
        // setHistoryDirectory.
        string history = historyBox.Text.Trim();
        if (!string.Equals(history, CurrentHistoryDirectory, StringComparison.Ordinal))
        {
            // Disabling the form during the move blocks a second OK or other edits; the finally
            // block re-enables it on success and on failure.
            Enabled = false;
            try
            {
                await setHistoryDirectory(history);
            }
            catch (Exception exception)
            {
                // Shows the folder still in effect again, and returns before any other setting is
                // written.
                historyBox.Text = CurrentHistoryDirectory;
                MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                Enabled = true;
            }
            // Stored only once the callback has completed without throwing.
            workspace.HistoryDirectory = history;
        }
        workspace.PttKey = pttKey;
        workspace.PttModifiers = pttModifiers;
        workspace.PttBeep = beepCheck.Checked;
        workspace.RespectBusy = busyCheck.Checked;
        // SelectedItem is always one of the strings FillDevices added, because the list is
        // drop-down only. The empty string stands for the default device.
        workspace.InputDevice = (string)inputBox.SelectedItem;
        workspace.OutputDevice = (string)outputBox.SelectedItem;
        workspace.HistoryDays = (int)daysBox.Value;
        workspace.HistoryGigabytes = (int)gigabytesBox.Value;
        // Setting DialogResult on a modal form closes it.
        DialogResult = DialogResult.OK;
    }
}
