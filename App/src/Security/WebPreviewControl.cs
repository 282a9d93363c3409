namespace App.Security;

/// <summary>
/// A web page card: a header to drag it by, with edit and close buttons, the page in WinForms'
/// WebBrowser, and a grip that asks for a new size.
/// </summary>
internal sealed class WebPreviewControl : UserControl
{
    private readonly WebBrowser browser = new() { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
    private readonly Label title = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private Uri source;
    private Action? editRequested;
    private Action? closeRequested;
    private Action<Size>? resizeRequested;

    public WebPreviewControl(Uri source)
    {
        this.source = source;
        title.Text = source.AbsoluteUri;
        BorderStyle = BorderStyle.FixedSingle;
        BackColor = Color.White;
        MinimumSize = new Size(320, 200);
        Size = new Size(660, 400);
        Button editButton = new() { Text = "\u2026", Dock = DockStyle.Right, Width = 31 };
        Button closeButton = new() { Text = "\u00D7", Dock = DockStyle.Right, Width = 31 };
        editButton.Click += (_, _) => editRequested?.Invoke();
        closeButton.Click += (_, _) => closeRequested?.Invoke();
        Panel header = new() { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(228, 237, 241) };
        header.Controls.AddRange([title, editButton, closeButton]);
        Control grip = new() { Dock = DockStyle.Right, Width = 18, Cursor = Cursors.SizeNWSE };
        Panel footer = new() { Dock = DockStyle.Bottom, Height = 18 };
        footer.Controls.Add(grip);
        Point dragStart = Point.Empty;
        Size startSize = Size.Empty;
        grip.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            dragStart = grip.PointToScreen(e.Location);
            startSize = Size;
            grip.Capture = true;
        };
        // The requested size is the start size plus the drag, between MinimumSize and 3840 x 2160.
        grip.MouseMove += (_, e) =>
        {
            if (!grip.Capture) return;
            Point current = grip.PointToScreen(e.Location);
            resizeRequested?.Invoke(new Size(
                Math.Clamp(startSize.Width + current.X - dragStart.X, MinimumSize.Width, 3840),
                Math.Clamp(startSize.Height + current.Y - dragStart.Y, MinimumSize.Height, 2160)));
        };
        grip.MouseUp += (_, _) => grip.Capture = false;
        Controls.Add(browser);
        Controls.Add(footer);
        Controls.Add(header);
    }

    /// <summary>The header's title, by which the card is dragged.</summary>
    public Control DragHandle => title;

    public void AddEditRequested(Action handler) => editRequested += handler;

    public void AddCloseRequested(Action handler) => closeRequested += handler;

    public void AddResizeRequested(Action<Size> handler) => resizeRequested += handler;

    public void AddSizeChanged(Action handler) => SizeChanged += (_, _) => handler();

    public void SetSource(Uri uri)
    {
        source = uri;
        title.Text = uri.AbsoluteUri;
        browser.Navigate(uri);
    }

    /// <summary>Loads the page once the card is placed.</summary>
    public Task InitializeAsync()
    {
        browser.Navigate(source);
        return Task.CompletedTask;
    }
}
