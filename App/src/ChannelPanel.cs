/*
 * Shows one open channel as a fixed-size card with a title, status line, user line, three option
 * checkboxes and a button row, and turns clicks into events for the owner to handle. The
 * constructor sets the controls from the channel's stored transmit, record and mute settings.
 * After that the owner pushes live state in through ShowState. The transmit button is
 * push-to-talk: HeldChanged(true) fires when the left button goes down and HeldChanged(false) when
 * it is released or mouse capture is lost.
 */
using System;
using System.Windows.Forms;
using App.Text;
using Roip.Dispatch;

namespace App;

internal sealed class ChannelPanel : Panel
{
    public event Action? LeaveRequested;
    public event Action? SettingsRequested;
    public event Action<bool>? HeldChanged;

    public readonly CheckBox TransmitCheck = new() { Text = StringTable.GetText22(), AutoSize = true };
    public readonly CheckBox RecordCheck = new() { Text = StringTable.GetText23(), AutoSize = true };
    public readonly CheckBox ListenCheck = new() { Text = StringTable.GetText24(), AutoSize = true, Checked = true };
    private readonly Label title = new()
    {
        AutoEllipsis = true,
        Font = new System.Drawing.Font(StringTable.GetText25(), 12F, System.Drawing.FontStyle.Bold),
        Dock = DockStyle.Top,
        Height = 30
    };
    private readonly Label status = new() { AutoEllipsis = true, Dock = DockStyle.Top, Height = 26 };
    private readonly Label users = new()
    {
        AutoEllipsis = true,
        Dock = DockStyle.Top,
        Height = 26,
        ForeColor = System.Drawing.Color.DimGray
    };
    private readonly Button transmitButton = new() { Text = StringTable.GetText26(), Width = 84, Height = 28, AccessibleName = StringTable.GetText27() };
    private readonly ToolTip toolTip = new();
    /// <summary>The title is the handle the card is dragged by.</summary>
    public Control DragHandle => title;
    public ChannelPanel(OpenChannel channel)
    {
        Width = 280;
        Height = 228;
        Padding = new Padding(14);
        Margin = new Padding(0, 0, 14, 14);
        BackColor = System.Drawing.Color.White;
        BorderStyle = BorderStyle.FixedSingle;
        title.Text = channel.Name;
        toolTip.SetToolTip(transmitButton, StringTable.GetText28());
        var toggles = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        TransmitCheck.Checked = channel.Transmit;
        RecordCheck.Checked = channel.Record;
        // The listen box shows the inverse of the channel's muted flag, so a muted channel starts
        // unchecked.
        ListenCheck.Checked = !channel.Muted;
        toggles.Controls.AddRange([TransmitCheck, RecordCheck, ListenCheck]);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 30, WrapContents = false };
        var settingsButton = new Button { Text = StringTable.GetText29(), Width = 74, Height = 28 };
        var leaveButton = new Button { Text = StringTable.GetText30(), Width = 62, Height = 28 };
        settingsButton.Click += (_, _) => SettingsRequested?.Invoke();
        leaveButton.Click += (_, _) => LeaveRequested?.Invoke();
        // Capturing the mouse keeps MouseUp coming to this button even if the pointer is dragged
        // off it before release.
        transmitButton.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                transmitButton.Capture = true;
                HeldChanged?.Invoke(true);
            }
        };
        transmitButton.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                // Clearing Capture below also raises MouseCaptureChanged, so a normal release
                // reports false twice; subscribers must treat a repeated false as harmless.
                HeldChanged?.Invoke(false);
                transmitButton.Capture = false;
            }
        };
        // Covers capture lost without a MouseUp, such as a focus change, so a held transmit is
        // still reported as released.
        transmitButton.MouseCaptureChanged += (_, _) =>
        {
            if (!transmitButton.Capture)
            {
                HeldChanged?.Invoke(false);
            }
        };
        buttons.Controls.AddRange([settingsButton, transmitButton, leaveButton]);
        // Docking is laid out from the last-added control back, so title, status and users stack
        // from the top, buttons take the bottom, and the Fill toggles get what remains; changing
        // this add order changes the layout.
        Controls.Add(toggles);
        Controls.Add(buttons);
        Controls.Add(users);
        Controls.Add(status);
        Controls.Add(title);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tooltip is not in Controls, so base disposal would not release it.
            toolTip.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Talking outranks access confirmation, which outranks the plain description. Example:
    /// talking=true, accessConfirmed=true shows the talking text in red on a pink card. The
    /// recording colour applies only when neither flag is set. A blank or whitespace `who` shows
    /// the fallback text instead of the prefixed list.
    /// </summary>
    public void ShowState(string name, string description, string who, bool talking, bool accessConfirmed, bool recording)
    {
        title.Text = name;
        transmitButton.BackColor = talking ? System.Drawing.Color.Firebrick : System.Drawing.Color.FromArgb(16, 101, 87);
        transmitButton.ForeColor = System.Drawing.Color.White;
        status.Text = talking ? StringTable.GetText32()
            : accessConfirmed ? StringTable.GetText31() : description;
        status.ForeColor = talking ? System.Drawing.Color.Firebrick
            : accessConfirmed ? System.Drawing.Color.FromArgb(0, 120, 85)
            : recording ? System.Drawing.Color.FromArgb(20, 95, 130)
            : System.Drawing.Color.DarkOrange;
        users.Text = string.IsNullOrWhiteSpace(who) ? StringTable.GetText34() : StringTable.GetText33() + who;
        BackColor = talking ? System.Drawing.Color.FromArgb(255, 235, 235)
            : accessConfirmed ? System.Drawing.Color.FromArgb(233, 249, 242)
            : System.Drawing.Color.White;
    }
}
