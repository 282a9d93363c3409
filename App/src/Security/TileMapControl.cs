/*
 * Draws a pannable, zoomable map of device markers over 256-pixel tiles, using Web Mercator world
 * coordinates where X and Y each run from 0 to 1. SetDevices activates the control. Every view
 * change then goes through SetView or RestartRefreshTimer, which cancel any tile load in progress
 * and restart a 160 ms one-shot timer. When the timer fires, RefreshTilesAsync drops bitmaps that
 * are no longer visible, loads the missing ones from the tile cache in parallel, and repaints as
 * each one arrives. Mouse input tells a drag-to-pan from a click that raises DeviceSelected. Reset
 * returns to the inactive default view.
 */
using System.Drawing.Drawing2D;
using Localization;
using Roip.Dispatch;

namespace App.Security;

internal sealed class TileMapControl : Control
{
    private const int TileSize = 256;
    private const int MaxZoom = 19;
    /// <summary>
    /// Latitudes are clamped to this Web Mercator limit so the projected Y stays finite and the
    /// world stays square.
    /// </summary>
    private const double MaxLatitude = 85.05112878;

    private static readonly Color DeviceColor = Color.FromArgb(12, 104, 96);
    private static readonly Color TrackerColor = Color.FromArgb(38, 73, 153);
    private static readonly MapCoordinate DefaultCenter = new(-15, -53);

    private DispatchMapDeviceKey? selectedKey;
    private bool active;
    private bool showNoTilesMessage;
    private bool dragging;
    private Point? dragStart;
    /// <summary>
    /// Center captured at mouse down; each drag move offsets from it instead of adding up small
    /// steps.
    /// </summary>
    private WorldPoint dragOrigin;
    private CancellationTokenSource? refreshCancellation;
    private readonly TileCache tileCache = new(Path.Combine(StorageHelper.DataFolder, StringTable.LoadString132()));
    /// <summary>
    /// Bitmaps owned by this control; every entry removed from here is disposed first.
    /// </summary>
    private readonly Dictionary<TileKey, Bitmap> tiles = [];
    /// <summary>
    /// Debounce interval: rapid view changes keep restarting it, so tiles load only once the view
    /// has been still for 160 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 160 };
    private IReadOnlyList<DispatchMapDevice> devices = [];
    /// <summary>
    /// World coordinates: X wraps around within 0..1 and Y is clamped to 0..1.
    /// </summary>
    private WorldPoint center = ToWorldPoint(DefaultCenter);
    private int zoom = 4;

    public TileMapControl()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        TabStop = true;
        BackColor = Color.FromArgb(234, 239, 240);
        AccessibleName = StringTable.LoadString133();
        refreshTimer.Tick += OnRefreshTimerTick;
    }

    private event Action<DispatchMapDeviceKey>? DeviceSelected;

    public void AddSelectedListener(Action<DispatchMapDeviceKey> handler)
    {
        DeviceSelected += handler;
    }

    public void RemoveSelectedListener(Action<DispatchMapDeviceKey> handler)
    {
        DeviceSelected -= handler;
    }

    public void SetDevices(IReadOnlyList<DispatchMapDevice> devices)
    {
        // Only devices with a position are kept, so later code can safely use Position!.Value.
        this.devices = [.. devices.Where(static device => device.Position.HasValue)];
        // The first device list activates the control. Until then, painting, zooming and dragging
        // do nothing.
        if (!active)
        {
            active = true;
            RestartRefreshTimer();
        }
        Invalidate();
    }

    public void Reset()
    {
        active = false;
        devices = [];
        selectedKey = null;
        center = ToWorldPoint(DefaultCenter);
        zoom = 4;
        refreshTimer.Stop();
        // Cancelling makes tile loads that are still running dispose their bitmaps instead of
        // storing them.
        refreshCancellation?.Cancel();
        foreach (var tile in tiles.Values)
        {
            tile.Dispose();
        }
        tiles.Clear();
        Invalidate();
    }

    public void SelectDevice(DispatchMapDeviceKey? key, bool center)
    {
        selectedKey = key;
        if (center)
        {
            // If the key is null or not in the list, nothing moves and only a repaint happens.
            var target = devices.FirstOrDefault(device => device.Key == key)?.Position;
            if (target is { } coordinate)
            {
                SetView(ToWorldPoint(coordinate), 16);
                return;
            }
        }
        Invalidate();
    }

    public void FitToDevices()
    {
        if (devices.Count is 0)
        {
            return;
        }
        // Points are sorted by X so the largest horizontal gap can be found. The wrap-around gap,
        // first + 1 - last, counts too, so a group spanning the antimeridian gets a narrow span.
        var points = devices.Select(static device => ToWorldPoint(device.Position!.Value))
            .OrderBy(static point => point.X)
            .ToArray();
        if (points.Length is 1)
        {
            SetView(points[0], 15);
            return;
        }
        // Example: X values 0.05 and 0.95 give a wrap gap of 0.1. The inner gap of 0.9 is larger,
        // so leftX = 0.95, spanX = 0.1, and the center X is 1.0, which SetView wraps to 0.
        var gap = points[0].X + 1d - points[^1].X;
        var leftX = points[0].X;
        for (var index = 1; index < points.Length; index++)
        {
            var delta = points[index].X - points[index - 1].X;
            if (delta <= gap)
            {
                continue;
            }
            gap = delta;
            leftX = points[index].X;
        }
        var spanX = 1d - gap;
        var top = points.Min(static point => point.Y);
        var bottom = points.Max(static point => point.Y);
        // Picks the largest zoom at which the span fits with a 50-pixel margin on each side.
        // Example: 800 usable pixels / 0.01 span = 80000 px per world unit; 80000 / 256 ≈ 312, and
        // floor(log2) gives zoom 8. The 1e-9 floor avoids dividing by zero when all points share a
        // coordinate.
        var zoom = Math.Clamp((int)Math.Floor(Math.Log2(Math.Min(Math.Max(1, Width - 100) / Math.Max(1e-9, spanX), Math.Max(1, Height - 100) / Math.Max(1e-9, bottom - top)) / TileSize)), 0, 16);
        SetView(new WorldPoint(leftX + spanX / 2d, (top + bottom) / 2d), zoom);
    }

    public void ZoomBy(int direction)
    {
        ZoomAt(direction, new Point(Width / 2, Height / 2));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        RestartRefreshTimer();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        ZoomAt(Math.Sign(e.Delta), e.Location);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!active || e.Button != MouseButtons.Left)
        {
            return;
        }

        Focus();
        Capture = true;
        dragStart = e.Location;
        dragOrigin = center;
        dragging = false;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragStart.HasValue)
        {
            return;
        }
        var start = dragStart.Value;
        var dx = e.X - start.X;
        var dy = e.Y - start.Y;
        // Once the pointer moves more than 4 pixels (summing X and Y), the press counts as a drag
        // until the next mouse down.
        dragging |= Math.Abs(dx) + Math.Abs(dy) > 4;
        if (!dragging)
        {
            return;
        }
        Cursor = Cursors.SizeAll;
        // Dividing by WorldSize turns the pixel offset into world units. Subtracting it makes the
        // map follow the pointer.
        SetView(new WorldPoint(dragOrigin.X - dx / WorldSize, dragOrigin.Y - dy / WorldSize), zoom);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!dragStart.HasValue || e.Button != MouseButtons.Left)
        {
            return;
        }

        dragStart = null;
        Capture = false;
        Cursor = Cursors.Default;
        if (dragging)
        {
            return;
        }
        // The list is reversed so the marker drawn last wins the hit test, with the selected one
        // on top. A hit is any point within a 12-pixel box around the marker.
        var hit = GetDevicesInDrawOrder().Reverse()
            .FirstOrDefault(device =>
            {
                var point = ToScreen(device.Position!.Value);
                return Math.Abs(point.X - e.X) <= 12f
                    && Math.Abs(point.Y - e.Y) <= 12f;
            });
        if (hit is not null)
        {
            DeviceSelected?.Invoke(hit.Key);
        }
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture any other way abandons the press, so a later move does not keep panning.
        if (Capture)
        {
            return;
        }
        dragStart = null;
        Cursor = Cursors.Default;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!active)
        {
            return;
        }
        // Tiles that have not loaded yet are skipped, leaving the background color showing.
        foreach (var tile in GetVisibleTiles())
        {
            if (tiles.TryGetValue(tile.Key, out var bitmap))
            {
                e.Graphics.DrawImageUnscaled(bitmap, tile.Left, tile.Top);
            }
        }
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(DeviceColor);
        using var trackerFill = new SolidBrush(TrackerColor);
        using var stroke = new Pen(Color.White, 2f);
        using var selectedStroke = new Pen(Color.FromArgb(228, 135, 24), 3f);
        foreach (var device in GetDevicesInDrawOrder())
        {
            var point = ToScreen(device.Position!.Value);
            // Markers whose center falls outside the control are not drawn.
            if (!ClientRectangle.Contains(Point.Round(point)))
            {
                continue;
            }
            var selected = device.Key == selectedKey;
            var radius = selected ? 11 : 8;
            var rect = new RectangleF(point.X - radius, point.Y - radius, radius * 2, radius * 2);
            if (device.IsTracker)
            {
                e.Graphics.FillRectangle(trackerFill, rect);
                e.Graphics.DrawRectangle(selected ? selectedStroke : stroke, rect.X, rect.Y, rect.Width, rect.Height);
            }
            else
            {
                e.Graphics.FillEllipse(fill, rect);
                e.Graphics.DrawEllipse(selected ? selectedStroke : stroke, rect);
            }
        }
        if (showNoTilesMessage)
        {
            TextRenderer.DrawText(e.Graphics, StringTable.LoadString134(), Font,
                new Rectangle(10, 8, Math.Max(0, Width - 20), 28),
                Color.FromArgb(71, 83, 88), BackColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// World width in pixels at the current zoom; for example, zoom 4 gives 256 × 16 = 4096.
    /// </summary>
    private double WorldSize => TileSize * (1 << zoom);

    private PointF ToScreen(MapCoordinate coordinate)
    {
        var point = ToWorldPoint(coordinate);
        var dx = point.X - center.X;
        // Takes the nearest copy across the wrap so dx lies within ±0.5. Example: center 0.98 and
        // point 0.02 give dx = -0.96; rounding gives -1, so dx becomes 0.04.
        dx -= Math.Round(dx);
        return new PointF((float)(Width / 2d + dx * WorldSize), (float)(Height / 2d + (point.Y - center.Y) * WorldSize));
    }

    /// <summary>
    /// The selected device is held back and yielded last so it paints on top of the others.
    /// </summary>
    private IEnumerable<DispatchMapDevice> GetDevicesInDrawOrder()
    {
        DispatchMapDevice? selected = null;
        foreach (var device in devices)
        {
            if (device.Key == selectedKey)
            {
                selected = device;
                continue;
            }
            yield return device;
        }
        if (selected is not null)
        {
            yield return selected;
        }
    }

    private static WorldPoint ToWorldPoint(MapCoordinate coordinate)
    {
        // Sine of the clamped latitude feeds the Mercator formula: the equator maps to Y 0.5, and
        // north moves Y toward 0. Longitude -180 maps to X 0, and +180 wraps to 0 through
        // Fraction.
        var latitude = Math.Sin(Math.Clamp(coordinate.Latitude, -MaxLatitude, MaxLatitude) * Math.PI / 180d);
        return new WorldPoint(Fraction((coordinate.Longitude + 180d) / 360d), Math.Clamp(0.5 - Math.Log((1d + latitude) / (1d - latitude)) / (4d * Math.PI), 0d, 1d));
    }

    private static double Fraction(double value)
    {
        // Works for negative values too: -0.25 becomes 0.75.
        return value - Math.Floor(value);
    }

    private void SetView(WorldPoint center, int zoom)
    {
        this.center = new WorldPoint(Fraction(center.X), Math.Clamp(center.Y, 0d, 1d));
        this.zoom = zoom;
        RestartRefreshTimer();
        Invalidate();
    }

    private void ZoomAt(int direction, Point pivot)
    {
        if (!active)
        {
            return;
        }
        var next = Math.Clamp(zoom + direction, 0, MaxZoom);
        if (next == zoom)
        {
            return;
        }
        // Moves the center so the world point under the pivot stays put. Example, zoom 4 to 5:
        // ratio = 1/4096 - 1/8192 = 1/8192, so a pivot 100 px right of center shifts the center
        // 100/8192 to the right.
        var ratio = 1d / WorldSize - 1d / (TileSize * (1 << next));
        SetView(new WorldPoint(center.X + (pivot.X - Width / 2d) * ratio, center.Y + (pivot.Y - Height / 2d) * ratio), next);
    }

    private IEnumerable<PlacedTile> GetVisibleTiles()
    {
        var tileCount = 1 << zoom;
        var left = center.X * WorldSize - Width / 2d;
        var top = center.Y * WorldSize - Height / 2d;
        // The X range is not clamped, so tiles repeat sideways. The Y range is clamped to the
        // valid rows 0..tileCount.
        var tileX = (int)Math.Floor(left / TileSize);
        var maxTileX = (int)Math.Ceiling((left + Width) / TileSize);
        var tileY = Math.Max(0, (int)Math.Floor(top / TileSize));
        var maxTileY = Math.Min(tileCount, (int)Math.Ceiling((top + Height) / TileSize));
        for (var y = tileY; y < maxTileY; y++)
        {
            for (var x = tileX; x < maxTileX; x++)
            {
                // Wraps the column into range even for negative values: x = -1 with 16 tiles gives
                // 15. Left and Top are screen offsets of the tile's corner.
                yield return new PlacedTile(new TileKey(zoom, (x % tileCount + tileCount) % tileCount, y), (int)Math.Round(x * TileSize - left), (int)Math.Round(y * TileSize - top));
            }
        }
    }

    public void RestartRefreshTimer()
    {
        // Without a handle, a visible surface and a non-zero size, the timer is not started.
        if (!active || !Visible || !IsHandleCreated || IsDisposed || Width <= 0 || Height <= 0)
        {
            return;
        }
        // The no-tiles message stays hidden until the next refresh finishes.
        showNoTilesMessage = false;
        refreshCancellation?.Cancel();
        refreshTimer.Stop();
        refreshTimer.Start();
    }

    private async Task RefreshTilesAsync()
    {
        // Stopping here makes the timer fire once per restart.
        refreshTimer.Stop();
        if (!active || !Visible || IsDisposed)
        {
            return;
        }
        var required = GetVisibleTiles().Select(static tile => tile.Key).ToHashSet();
        // ToArray copies the stale keys first, so the dictionary is not changed while it is being
        // enumerated.
        foreach (var key in tiles.Keys.Where(key => !required.Contains(key)).ToArray())
        {
            tiles[key].Dispose();
            tiles.Remove(key);
        }
        // Each refresh gets its own token source, published so that RestartRefreshTimer and Reset
        // can cancel it.
        var cancellation = new CancellationTokenSource();
        try
        {
            refreshCancellation = cancellation;
            try
            {
                await Task.WhenAll(required.Where(key => !tiles.ContainsKey(key)).Select(async key =>
                {
                    // ConfigureAwait(true) resumes on the UI thread, so the tiles dictionary and
                    // Invalidate are only touched there.
                    var bitmap = await tileCache.LoadAsync(key, cancellation.Token).ConfigureAwait(true);
                    // A bitmap that arrives after cancellation or disposal is disposed instead of
                    // being stored.
                    if (bitmap is not null && !cancellation.IsCancellationRequested && !IsDisposed)
                    {
                        tiles[key] = bitmap;
                        Invalidate();
                    }
                    else
                    {
                        bitmap?.Dispose();
                    }
                })).ConfigureAwait(true);
                if (!cancellation.IsCancellationRequested && !IsDisposed)
                {
                    // The message is shown only when tiles were needed and none are held at all.
                    showNoTilesMessage = required.Count > 0 && tiles.Count == 0;
                    Invalidate();
                }
            }
            finally
            {
                // The field is cleared only if it still points at this refresh's source; a newer
                // refresh may already have replaced it.
                if (ReferenceEquals(refreshCancellation, cancellation))
                {
                    refreshCancellation = null;
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    private readonly record struct WorldPoint(double X, double Y);

    private readonly record struct PlacedTile(TileKey Key, int Left, int Top);

    protected override void Dispose(bool disposing)
    {
        // Reset cancels loads and frees the bitmaps before the timer and the cache are disposed.
        if (disposing && !IsDisposed)
        {
            Reset();
            refreshTimer.Dispose();
            tileCache.Dispose();
        }
        base.Dispose(disposing);
    }

    private async void OnRefreshTimerTick(object? sender, EventArgs eventArgs)
    {
        // Resumes on the UI thread so the refresh runs in the order the tick events arrive.
        await RefreshTilesAsync().ConfigureAwait(true);
    }
}
