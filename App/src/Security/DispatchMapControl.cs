/*
 * A WinForms user control that shows the devices from a dispatch map service as a list next to a
 * tile map, and refreshes them on a 15-second timer. FetchSnapshotAsync gets a token from
 * ProtectedTokenStore and asks DispatchMapClient for a snapshot. On success it stores the snapshot
 * and calls ApplyFilter, which narrows the devices by the combo-box choice; ShowDevices then
 * rebuilds the list and passes the same sorted array to the map. A null result makes the authorize
 * button appear, and RequestAuthorization opens a browser page built from the machine id and
 * token. Close, collapse, filter and grip-resize actions are raised to the host through delegate
 * fields; the control only reports a requested size and never sets its own Size from the grip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Roip.Dispatch;

namespace App.Security {
    internal sealed class DispatchMapControl : System.Windows.Forms.UserControl {
        /// <summary>
        /// The order of these members must match the order of the three combo-box items, because
        /// SelectedIndex is cast straight to DeviceFilter and back. Reordering either one changes
        /// which devices are shown and which name SelectedFilter returns.
        /// </summary>
        private enum DeviceFilter { All, Fixed, Trackers }

        private readonly string machineId;
        /// <summary>
        /// This client belongs to the control and is disposed in Dispose, so it must not be handed
        /// to code that outlives the control.
        /// </summary>
        private readonly System.Net.Http.HttpClient httpClient = Roip.Dispatch.DispatchMapClient.CreateHttp();
        /// <summary>
        /// The token is read from this store lazily, on the first FetchSnapshotAsync, and not in
        /// the constructor.
        /// </summary>
        private readonly ProtectedTokenStore tokenStore = new ProtectedTokenStore(global::App.StorageHelper.DataFolder);
        private readonly TileMapControl mapControl = new TileMapControl() {
            Dock = System.Windows.Forms.DockStyle.Fill
        };
        public System.Windows.Forms.Control DragHandle {
            get => dragHandle;
        }
        /// <summary>
        /// This field is non-null only while a fetch is running. It serves as the busy flag that
        /// disables refreshButton and makes any further FetchSnapshotAsync call return at once. It
        /// is also the identity that IsCurrentFetch compares against, so a finished or abandoned
        /// fetch can tell it is no longer current.
        /// </summary>
        private System.Threading.CancellationTokenSource fetchCancellation;
        /// <summary>
        /// The interval is 15000 ms, which is 15 seconds. A tick fetches only while the control is
        /// visible and its form is not minimized.
        /// </summary>
        private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer() { Interval = 15000 };
        private readonly System.Windows.Forms.ListView deviceList = new System.Windows.Forms.ListView() {
            Dock = System.Windows.Forms.DockStyle.Fill,
            View = System.Windows.Forms.View.Details, FullRowSelect = true,
            MultiSelect = false, HideSelection = false
        };
        private readonly System.Windows.Forms.Label statusLabel = new System.Windows.Forms.Label() {
            Dock = System.Windows.Forms.DockStyle.Fill,
            Padding = new System.Windows.Forms.Padding(9, 0, 9, 0),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true
        };
        private readonly System.Windows.Forms.Label detailsLabel = new System.Windows.Forms.Label() {
            Dock = System.Windows.Forms.DockStyle.Bottom, Height = 54,
            Padding = new System.Windows.Forms.Padding(6), AutoEllipsis = true
        };
        private readonly System.Windows.Forms.Button refreshButton = new System.Windows.Forms.Button() { Text = Localization.StringTable.LoadString83(), AutoSize = true };
        /// <summary>
        /// fitButton starts disabled and is enabled by UpdateButtons once at least one visible
        /// device has a position.
        /// </summary>
        private readonly System.Windows.Forms.Button fitButton = new System.Windows.Forms.Button() { Text = Localization.StringTable.LoadString84(), AutoSize = true, Enabled = false };
        /// <summary>
        /// authorizeButton starts hidden and is shown only after a fetch returns a null snapshot.
        /// </summary>
        private readonly System.Windows.Forms.Button authorizeButton = new System.Windows.Forms.Button() { Text = Localization.StringTable.LoadString85(), AutoSize = true, Visible = false };
        private readonly System.Windows.Forms.Button zoomInButton = new System.Windows.Forms.Button() { Text = Localization.StringTable.LoadString86(), Width = 30, AccessibleName = Localization.StringTable.LoadString87() };
        private readonly System.Windows.Forms.Button zoomOutButton = new System.Windows.Forms.Button() { Text = Localization.StringTable.LoadString88(), Width = 30, AccessibleName = Localization.StringTable.LoadString89() };
        private readonly System.Windows.Forms.Button collapseButton = new System.Windows.Forms.Button() { Text = Localization.StringTable.LoadString90(), Dock = System.Windows.Forms.DockStyle.Fill, Margin = new System.Windows.Forms.Padding(1) };
        private readonly System.Windows.Forms.ComboBox filterComboBox = new System.Windows.Forms.ComboBox() {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, AccessibleName = Localization.StringTable.LoadString91(), Width = 165
        };

        private readonly System.Windows.Forms.ToolTip toolTip = new System.Windows.Forms.ToolTip();
        /// <summary>
        /// This row style is kept as a field so that SetPanelCollapsed can switch the grip row
        /// between 18 and 0 pixels after the layout is built.
        /// </summary>
        private readonly System.Windows.Forms.RowStyle gripRowStyle = new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 18f);
        /// <summary>
        /// Holds the last successful snapshot. It is null before the first success and after
        /// ClearDevices.
        /// </summary>
        private Roip.Dispatch.DispatchMapSnapshot snapshot;
        /// <summary>
        /// Holds the filtered, sorted array currently shown. ShowDevices compares each new sort
        /// against it to decide whether the list must be rebuilt.
        /// </summary>
        private IReadOnlyList<Roip.Dispatch.DispatchMapDevice> visibleDevices = Array.Empty<Roip.Dispatch.DispatchMapDevice>();
        private string token;
        /// <summary>
        /// Holds the time of the last successful fetch; null means no data has been received yet.
        /// It gates ApplyFilter, the zoom buttons and the stale-data status text.
        /// </summary>
        private DateTimeOffset? lastUpdated;
        private bool disposed;
        /// <summary>
        /// While true, list selection changes made by code do not reach ShowSelectedDetails. This
        /// stops a rebuild or a map click from echoing back as a user selection.
        /// </summary>
        private bool suppressSelectionEvents;
        /// <summary>
        /// Set once the map has been fitted to positioned devices. A filter change or ClearDevices
        /// resets it so the next data is fitted again.
        /// </summary>
        private bool initialFitDone;
        /// <summary>
        /// Set after the authorization page opens successfully, so that later null results keep
        /// showing the pending text. A successful fetch clears it.
        /// </summary>
        private bool authorizationPending;
        /// <summary>
        /// True when the last fetch failed but earlier data is still shown; ApplyFilter then writes
        /// only the old timestamp into the status.
        /// </summary>
        private bool showingStale;
        /// <summary>
        /// Refers to the header's title label and is exposed through DragHandle.
        /// </summary>
        private readonly System.Windows.Forms.Control dragHandle;
        private System.Action closeRequested;

        /// <summary>
        /// Handler lists are updated with a compare-and-swap loop. A concurrent add or remove makes
        /// the loop retry instead of losing a handler. This overload feeds the header's close button
        /// action.
        /// </summary>
        public void AddCloseRequested(System.Action handler) {
            System.Action init;
            System.Action comp;
            do {
                init = closeRequested;
                System.Action comb = (System.Action)System.Delegate.Combine(init, handler);
                comp = System.Threading.Interlocked.CompareExchange(ref closeRequested, comb, init);
            } while ((object)init != comp);
        }

        /// <summary>
        /// Delegate.Remove returns null once the last handler is removed, so the `?.Invoke` in
        /// OnCloseButtonClick then does nothing.
        /// </summary>
        public void RemoveCloseRequested(System.Action handler) {
            System.Action init;
            System.Action comp;
            do {
                init = closeRequested;
                System.Action rem = (System.Action)System.Delegate.Remove(init, handler);
                comp = System.Threading.Interlocked.CompareExchange(ref closeRequested, rem, init);
            } while ((object)init != comp);
        }

        /// <summary>
        /// Raised by the collapse button. The control does not change its own collapsed state here;
        /// the host has to call SetPanelCollapsed.
        /// </summary>
        private System.Action collapseRequested;

        public void AddCollapseRequested(System.Action handler) {
            System.Action init;
            System.Action comp;
            do {
                init = collapseRequested;
                System.Action comb = (System.Action)System.Delegate.Combine(init, handler);
                comp = System.Threading.Interlocked.CompareExchange(ref collapseRequested, comb, init);
            } while ((object)init != comp);
        }

        public void RemoveCollapseRequested(System.Action handler) {
            System.Action init;
            System.Action comp;
            do {
                init = collapseRequested;
                System.Action rem = (System.Action)System.Delegate.Remove(init, handler);
                comp = System.Threading.Interlocked.CompareExchange(ref collapseRequested, rem, init);
            } while ((object)init != comp);
        }

        /// <summary>
        /// Raised after ApplyFilter has run, so a handler that reads SelectedFilter sees the new
        /// choice.
        /// </summary>
        private System.Action filterChanged;

        public void AddFilterChanged(System.Action handler) {
            System.Action init;
            System.Action comp;
            do {
                init = filterChanged;
                System.Action comb = (System.Action)System.Delegate.Combine(init, handler);
                comp = System.Threading.Interlocked.CompareExchange(ref filterChanged, comb, init);
            } while ((object)init != comp);
        }

        public void RemoveFilterChanged(System.Action handler) {
            System.Action init;
            System.Action comp;
            do {
                init = filterChanged;
                System.Action rem = (System.Action)System.Delegate.Remove(init, handler);
                comp = System.Threading.Interlocked.CompareExchange(ref filterChanged, rem, init);
            } while ((object)init != comp);
        }

        /// <summary>
        /// A plain control docked in the grip row. It paints the diagonal resize marks and only
        /// shows the resize cursor; the dragging logic is attached in the DispatchMapControl
        /// constructor.
        /// </summary>
        private sealed class SplitGrip : System.Windows.Forms.Control {
            public SplitGrip() {
                this.Cursor = System.Windows.Forms.Cursors.SizeNWSE;
                this.AccessibleName = Localization.StringTable.LoadString253();
            }

            protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
                base.OnPaint(e);
                using (var pen = new System.Drawing.Pen(
                    System.Drawing.SystemColors.ControlDark)) {
                    // The loop runs for i = 4, 8 and 12, which gives three parallel lines. With
                    // the 23-pixel width and an 18-pixel height, i = 4 draws from (15,14) to
                    // (19,10).
                    for (int i = 4; i <= 12; i += 4) {
                        e.Graphics.DrawLine(pen, this.Width - i - 4,
                            this.Height - 4, this.Width - 4,
                            this.Height - i - 4);
                    }
                }
            }
        }

        /// <summary>
        /// Receives the size the user is dragging toward, already clamped between MinimumSize and
        /// 3840x2160.
        /// </summary>
        private System.Action<System.Drawing.Size> gripResized;

        public void AddGripResized(System.Action<System.Drawing.Size> handler) {
            System.Action<System.Drawing.Size> init;
            System.Action<System.Drawing.Size> comp;
            do {
                init = gripResized;
                System.Action<System.Drawing.Size> comb = (System.Action<System.Drawing.Size>)System.Delegate.Combine(init, handler);
                comp = System.Threading.Interlocked.CompareExchange(ref gripResized, comb, init);
            } while ((object)init != comp);
        }

        public void RemoveGripResized(System.Action<System.Drawing.Size> handler) {
            System.Action<System.Drawing.Size> init;
            System.Action<System.Drawing.Size> comp;
            do {
                init = gripResized;
                System.Action<System.Drawing.Size> rem = (System.Action<System.Drawing.Size>)System.Delegate.Remove(init, handler);
                comp = System.Threading.Interlocked.CompareExchange(ref gripResized, rem, init);
            } while ((object)init != comp);
        }

        /// <summary>
        /// The constructor builds the whole layout in code: a five-row root table holding the
        /// header, toolbar, status, list/map split and grip. It then wires every event. filterName
        /// picks the initial filter and falls back to All.
        /// </summary>
        public DispatchMapControl(string machineId, string filterName) {
            this.machineId = machineId;
            this.AccessibleName = Localization.StringTable.LoadString92();
            this.BackColor = System.Drawing.Color.White;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.MinimumSize = new System.Drawing.Size(510, 330);
            this.Size = new System.Drawing.Size(740, 450);
            var header = new System.Windows.Forms.TableLayoutPanel() {
                Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 3,
                RowCount = 1, BackColor = System.Drawing.Color.FromArgb(
                    228, 237, 241), Margin = System.Windows.Forms.Padding.Empty,
                Padding = new System.Windows.Forms.Padding(3, 2, 3, 2)
            };
            header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle
                (System.Windows.Forms.SizeType.Absolute, 31f));
            header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle
                (System.Windows.Forms.SizeType.Absolute, 31f));
            header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle
                (System.Windows.Forms.SizeType.Percent, 100f));
            var closeButton = new System.Windows.Forms.Button() {
                Text = Localization.StringTable.LoadString93(), AccessibleName = Localization.StringTable.LoadString94(),
                Dock = System.Windows.Forms.DockStyle.Fill,
                Margin = new System.Windows.Forms.Padding(1)
            };
            var titleLabel = new System.Windows.Forms.Label() {
                Text = Localization.StringTable.LoadString95(), Dock = System.Windows.Forms.DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new System.Windows.Forms.Padding(6, 0, 0, 0),
                Margin = System.Windows.Forms.Padding.Empty,
            };
            // The title label, not the whole header, serves as the drag handle, so clicks on the
            // close and collapse buttons stay separate.
            dragHandle = titleLabel;
            header.Controls.Add(closeButton, 0, 0);
            header.Controls.Add(collapseButton, 1, 0);
            header.Controls.Add(titleLabel, 2, 0);
            closeButton.Click += OnCloseButtonClick;
            collapseButton.Click += OnCollapseButtonClick;
            this.toolTip.SetToolTip(closeButton, closeButton.AccessibleName);
            this.toolTip.SetToolTip(titleLabel, Localization.StringTable.LoadString96());
            this.toolTip.SetToolTip(authorizeButton, Localization.StringTable.LoadString97());
            this.filterComboBox.Items.AddRange(new object[] {
                Localization.StringTable.LoadString98(), Localization.StringTable.LoadString99(), Localization.StringTable.LoadString100()
            });
            // Enum.TryParse also accepts numeric strings, so IsDefined is needed to reject values
            // such as "7". A null, unknown or out-of-range name selects index 0, which is All.
            this.filterComboBox.SelectedIndex = System.Enum.TryParse(filterName, out DeviceFilter parsedFilter) &&
                System.Enum.IsDefined(parsedFilter) ? (int)parsedFilter : 0;
            // The handler is attached after the initial SelectedIndex is set, so the constructor
            // does not raise filterChanged or run ApplyFilter before any data exists.
            this.filterComboBox.SelectedIndexChanged += OnFilterChanged;
            var toolbar = new System.Windows.Forms.FlowLayoutPanel {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(5, 2, 0, 0),
                WrapContents = false, Margin = System.Windows.Forms.Padding.Empty
            };
            this.filterComboBox.Margin = new System.Windows.Forms.Padding(3, 4, 6, 2);
            toolbar.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.filterComboBox, refreshButton, authorizeButton, fitButton, zoomOutButton, zoomInButton
            });
            // Size is set before the minimum sizes and SplitterDistance so that 150 + 220 and the
            // distance 210 fit inside the 700-pixel width when they are assigned.
            // FixedPanel.Panel1 keeps the list width fixed while the map absorbs resizing.
            var split = new System.Windows.Forms.SplitContainer() {
                Size = new System.Drawing.Size(700, 300),
                Dock = System.Windows.Forms.DockStyle.Fill, Panel1MinSize = 150,
                Panel2MinSize = 220, SplitterDistance = 210,
                FixedPanel = System.Windows.Forms.FixedPanel.Panel1,
                Margin = System.Windows.Forms.Padding.Empty
            };
            this.deviceList.AccessibleName = Localization.StringTable.LoadString101();
            this.deviceList.Columns.Add(Localization.StringTable.LoadString102(), 110);
            this.deviceList.Columns.Add(Localization.StringTable.LoadString103(), 95);
            split.Panel1.Controls.Add(this.deviceList);
            // WinForms docks the most recently added control first. Because the Fill list is added
            // before the Bottom label, the label claims its 54 pixels and the list takes what
            // remains.
            split.Panel1.Controls.Add(this.detailsLabel);
            var footerLink = new System.Windows.Forms.LinkLabel() {
                Text = Localization.StringTable.LoadString104(), AutoSize = true,
                Anchor = System.Windows.Forms.AnchorStyles.Right,
                Margin = new System.Windows.Forms.Padding(4, 3, 6, 3)
            };
            footerLink.LinkClicked += OnFooterLinkClicked;
            var footer = new System.Windows.Forms.TableLayoutPanel {
                Dock = System.Windows.Forms.DockStyle.Bottom, Height = 23,
                ColumnCount = 1, Padding = new System.Windows.Forms.Padding(0, 0, 1, 0)
            };
            footer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle
                (System.Windows.Forms.SizeType.Percent, 100f));
            footer.Controls.Add(footerLink, 0, 0);
            split.Panel2.Controls.Add(this.mapControl);
            // The same docking order applies here: the map fills, and the 23-pixel footer is
            // docked first at the bottom.
            split.Panel2.Controls.Add(footer);
            var gripPanel = new System.Windows.Forms.Panel {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Margin = System.Windows.Forms.Padding.Empty
            };
            var grip = new SplitGrip {
                Dock = System.Windows.Forms.DockStyle.Right, Width = 23
            };
            gripPanel.Controls.Add(grip);
            this.toolTip.SetToolTip(grip, Localization.StringTable.LoadString105());
            // These two locals are captured by all three grip handlers and carry the drag origin
            // from MouseDown to MouseMove.
            var dragStart = System.Drawing.Point.Empty;
            var startSize = System.Drawing.Size.Empty;
            grip.MouseDown += (sender, e) => {
                if (e.Button != System.Windows.Forms.MouseButtons.Left) {
                    return;
                }
                // Screen coordinates are used because the grip itself moves when the host resizes
                // the control, which would distort client-relative deltas.
                dragStart = grip.PointToScreen(e.Location);
                startSize = this.Size;
                grip.Capture = true;
            };
            grip.MouseMove += (sender, e) => {
                if (!grip.Capture) {
                    return;
                }
                System.Drawing.Point current = grip.PointToScreen(e.Location);
                // Example: starting at 740x450 and dragging by +100, -200 gives 840x250. The
                // height is then clamped up to MinimumSize.Height, so the handlers receive
                // 840x330.
                this.gripResized?.Invoke(new System.Drawing.Size(
                    System.Math.Clamp(startSize.Width + current.X - dragStart.X, this.MinimumSize.Width,
                        3840), System.Math.Clamp(startSize.Height + current.Y - dragStart.Y,
                            this.MinimumSize.Height, 2160)));
            };
            // Releasing capture ends the drag, because MouseMove checks grip.Capture before
            // reporting anything.
            grip.MouseUp += (sender, e) => {
                if (e.Button == System.Windows.Forms.MouseButtons.Left) {
                    grip.Capture = false;
                }
            };
            // The rows are the header (34 px), toolbar (37 px), status (29 px), the split filling
            // the rest, and the grip row from gripRowStyle.
            var root = new System.Windows.Forms.TableLayoutPanel() {
                Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 1,
                RowCount = 5, Margin = System.Windows.Forms.Padding.Empty
            };
            root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle
                (System.Windows.Forms.SizeType.Percent, 100f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle
                (System.Windows.Forms.SizeType.Absolute, 34f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle
                (System.Windows.Forms.SizeType.Absolute, 37f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle
                (System.Windows.Forms.SizeType.Absolute, 29f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle
                (System.Windows.Forms.SizeType.Percent, 100f));
            root.RowStyles.Add(this.gripRowStyle);
            root.Controls.Add(header, 0, 0);
            root.Controls.Add(toolbar, 0, 1);
            root.Controls.Add(this.statusLabel, 0, 2);
            root.Controls.Add(split, 0, 3);
            root.Controls.Add(gripPanel, 0, 4);
            this.Controls.Add(root);
            this.deviceList.Resize += OnDeviceListResize;
            this.deviceList.SelectedIndexChanged += OnDeviceSelectionChanged;
            // Clicking a device on the map routes its key into SelectDeviceByKey, which selects
            // the matching list row.
            this.mapControl.AddSelectedListener(SelectDeviceByKey);
            this.refreshButton.Click += OnRefreshClick;
            this.fitButton.Click += OnFitClick;
            this.zoomInButton.Click += OnZoomInClick;
            this.zoomOutButton.Click += OnZoomOutClick;
            this.authorizeButton.Click += OnAuthorizeClick;
            this.refreshTimer.Tick += OnRefreshTimerTick;
            // The constructor calls this once so the collapse button's text, accessible name and
            // tooltip start in the expanded state.
            this.SetPanelCollapsed(false);
            this.UpdateButtons();
        }

        /// <summary>
        /// Only the grip row height and the collapse button's labels change here; the other rows
        /// stay as they are.
        /// </summary>
        public void SetPanelCollapsed(bool collapsed) {
            this.gripRowStyle.Height = collapsed ? 0f : 18f;
            this.collapseButton.Text = collapsed ? Localization.StringTable.LoadString106() : Localization.StringTable.LoadString90();
            this.collapseButton.AccessibleName = collapsed ? Localization.StringTable.LoadString108() : Localization.StringTable.LoadString107();
            this.toolTip.SetToolTip(this.collapseButton, this.collapseButton.AccessibleName);
        }

        public string SelectedFilter {
            // Returns "All", "Fixed" or "Trackers", the same names the constructor accepts, so the
            // value round-trips.
            get => ((DeviceFilter)this.filterComboBox.SelectedIndex).ToString();
        }

        /// <summary>
        /// Starts the timer and begins the first fetch at once, without awaiting it. After Dispose
        /// it does nothing.
        /// </summary>
        public void StartRefresh() {
            if (this.disposed) {
                return;
            }
            this.refreshTimer.Start();
            this.FetchSnapshotAsync();
        }

        /// <summary>
        /// A token exists only after FetchSnapshotAsync has read one from the store.
        /// authorizationPending is set only when the browser actually launched.
        /// </summary>
        private void RequestAuthorization() {
            if (this.token == null || this.disposed) {
                return;
            }
            if (this.OpenInBrowser(Roip.Dispatch.DispatchMapClient.CreateAuthorizationUri
                (this.machineId, this.token))) {
                this.authorizationPending = true;
                this.statusLabel.Text = Localization.StringTable.LoadString109();
            }
        }

        /// <summary>
        /// Shell execute opens the URI with the system's default handler. A launch failure of the
        /// two caught kinds writes a status message and returns false; any other exception
        /// propagates to the caller.
        /// </summary>
        private bool OpenInBrowser(Uri uri) {
            try {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) {
                        UseShellExecute = true
                    });
                return true;
            } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception ||
                ex is InvalidOperationException) {
                this.statusLabel.Text = Localization.StringTable.LoadString110();
                return false;
            }
        }

        private async System.Threading.Tasks.Task FetchSnapshotAsync() {
            // Overlapping calls from the timer, the refresh button and StartRefresh are dropped,
            // not queued, while a fetch is in flight.
            if (this.disposed || this.fetchCancellation != null) {
                return;
            }
            // If reading the store fails, token stays null and the status shows an error. The next
            // call tries again.
            if (this.token == null) {
                try {
                    this.token = this.tokenStore.GetOrCreateToken();
                } catch (Exception ex) when (ex is System.IO.IOException ||
                    (ex is System.IO.InvalidDataException || ex is UnauthorizedAccessException) ||
                    ex is System.Security.Cryptography.CryptographicException) {
                    this.statusLabel.Text = Localization.StringTable.LoadString254();
                    return;
                }
            }
            // Each fetch gets its own source, and its identity is stored in fetchCancellation. A
            // fetch that finishes after being replaced or disposed can then see that its results
            // are no longer wanted.
            var cancellation = new System.Threading.CancellationTokenSource();
            try {
                this.fetchCancellation = cancellation;
                this.UpdateButtons();
                // The loading text appears only before any data has arrived and while no
                // authorization prompt is showing, so stale data or an authorization message is
                // not overwritten.
                if (!this.lastUpdated.HasValue && !this.authorizeButton.Visible) {
                    this.statusLabel.Text = Localization.StringTable.LoadString255();
                }
                try {
                    var result = await new Roip.Dispatch.DispatchMapClient
                        (this.httpClient).FetchAsync(this.token, cancellation.Token);
                    // The await may resume after Dispose, which nulls fetchCancellation. This
                    // check then fails, and nothing touches disposed controls.
                    if (!this.IsCurrentFetch(cancellation)) {
                        return;
                    }
                    // A null result means the token is not authorized. Any previous devices are
                    // cleared and the authorize button is shown.
                    if (result == null) {
                        if (this.snapshot != null) {
                            this.ClearDevices();
                        }
                        this.authorizeButton.Visible = true;
                        this.statusLabel.Text = this.authorizationPending ? Localization.StringTable.LoadString109() : Localization.StringTable.LoadString256();
                        return;
                    }
                    this.authorizeButton.Visible = false;
                    this.authorizationPending = false;
                    this.showingStale = false;
                    // lastUpdated must be set before ApplyFilter, because ApplyFilter returns
                    // early while it is null.
                    this.lastUpdated = System.DateTimeOffset.Now;
                    this.snapshot = result;
                    this.ApplyFilter();
                }catch (Exception ex) when (ex is OperationCanceledException || ex is System.Net.Http.HttpRequestException ||
                    (ex is System.IO.IOException || ex is System.IO.InvalidDataException) || ex is System.Text.Json.JsonException) {
                    // The cancellation that Dispose triggers also lands here; IsCurrentFetch is
                    // false then, so it is ignored.
                    if (!this.IsCurrentFetch(cancellation)) {
                        return;
                    }
                    // After a failure with earlier data, the old snapshot stays on screen marked
                    // as stale. With no earlier data, only an error text is shown.
                    this.showingStale = this.lastUpdated.HasValue;
                    if (this.showingStale) {
                        this.ApplyFilter();
                    }else {
                        this.statusLabel.Text = Localization.StringTable.LoadString257();
                    }
                } finally {
                    // Only the fetch that still owns the field clears it and re-enables the
                    // buttons. A fetch abandoned by Dispose leaves it alone.
                    if (this.fetchCancellation == cancellation) {
                        this.fetchCancellation = null;
                        if (!this.disposed) {
                            this.UpdateButtons();
                        }
                    }
                }
            } finally {
                // The source is disposed in every outcome, including early returns.
                cancellation.Dispose();
            }
        }

        private bool IsCurrentFetch(System.Threading.CancellationTokenSource cancellation) {
          return !this.disposed && this.fetchCancellation == cancellation;
        }

        /// <summary>
        /// Resets all data-derived state, including lastUpdated and initialFitDone. The next
        /// successful fetch therefore behaves like the first one, including its automatic fit.
        /// </summary>
        private void ClearDevices() {
            this.snapshot = null;
            this.visibleDevices = Array.Empty<Roip.Dispatch.DispatchMapDevice>();
            this.deviceList.Items.Clear();
            this.detailsLabel.Text = Localization.StringTable.LoadString19();
            this.lastUpdated = null;
            this.showingStale = false;
            this.initialFitDone = false;
            this.mapControl.Reset();
            this.UpdateButtons();
        }

        private void ApplyFilter() {
            // Without a snapshot and a timestamp there is nothing to filter. Filter changes made
            // before the first successful fetch are simply applied later.
            if (this.snapshot == null || this.lastUpdated == null) {
                return;
            }
            DeviceFilter filter = (DeviceFilter)this.filterComboBox.SelectedIndex;
            // All keeps every device. Trackers keeps devices with IsTracker true, and Fixed keeps
            // those with IsTracker false.
            this.ShowDevices(this.snapshot.Devices.Where(device => filter == DeviceFilter.All ||
                device.IsTracker == (filter == DeviceFilter.Trackers)));
            int positioned = this.visibleDevices.Count(device => device.Position.HasValue);
            // The stale text shows only the time of the last good fetch. Otherwise the text
            // combines the visible count, the number with a position (for example 5 and 3) and the
            // time, plus a suffix when the snapshot reports no trackers available and the filter
            // is not Fixed.
            this.statusLabel.Text = this.showingStale ? Localization.StringTable.LoadString115() + this.lastUpdated.Value.ToString(Localization.StringTable.LoadString113()) + Localization.StringTable.LoadString116() : this.visibleDevices.Count + Localization.StringTable.LoadString111() +
                positioned + Localization.StringTable.LoadString112() + this.lastUpdated.Value.ToString(Localization.StringTable.LoadString113()) +
                    (this.snapshot.TrackersAvailable || filter == DeviceFilter.Fixed ? Localization.StringTable.LoadString19() : Localization.StringTable.LoadString114());
            this.UpdateButtons();
        }

        private void ShowDevices(IEnumerable<Roip.Dispatch.DispatchMapDevice> devices) {
            // Devices are sorted by name without regard to case, with Kind and then Uid as ordinal
            // tie-breakers, so the order stays stable between refreshes when names repeat.
            var sorted = devices.OrderBy(device => device.Name, System.StringComparer.CurrentCultureIgnoreCase).ThenBy(device => device.Key.Kind,
                System.StringComparer.Ordinal).ThenBy(device => device.Key.Uid, System.StringComparer.Ordinal).ToArray();
            // SequenceEqual relies on DispatchMapDevice equality. When nothing changed, the list
            // is left as it is, which keeps the scroll position and avoids selection events.
            if (!this.visibleDevices.SequenceEqual(sorted)) {
                // The selected key and top row are saved before Clear, so that both can be
                // restored after the rebuild.
                var selectedKey = this.SelectedDevice?.Key;
                int topIndex = this.deviceList.TopItem?.Index ?? 0;
                this.suppressSelectionEvents = true;
                this.deviceList.BeginUpdate();
                try {
                    this.deviceList.Items.Clear();
                    foreach (var device in sorted) {
                        var item = new System.Windows.Forms.ListViewItem((device.IsTracker
                            ? Localization.StringTable.LoadString118() : Localization.StringTable.LoadString117()) + Localization.StringTable.LoadString17() + device.Name) { Tag = device };
                        item.SubItems.Add(device.Position == null ? Localization.StringTable.LoadString119() :
                            DispatchMapControl.FormatTimestamp(device.PositionAt));
                        this.deviceList.Items.Add(item);
                        // Reselecting by key keeps the same device selected even when its other
                        // data, such as its position, has changed.
                        if (device.Key == selectedKey) {
                            item.Selected = true;
                        }
                    }
                    if (this.deviceList.Items.Count > 0) {
                        // The old scroll row is clamped to the new count. For example, topIndex 12
                        // with 8 items scrolls to index 7.
                        this.deviceList.TopItem = this.deviceList.Items[System.Math.Min(topIndex,
                            this.deviceList.Items.Count - 1)];
                    }
                } finally {
                    this.deviceList.EndUpdate();
                    this.suppressSelectionEvents = false;
                }
            }
            this.visibleDevices = sorted;
            // The map receives the sorted array on every call, even when the list did not change,
            // so it always reflects the latest positions.
            this.mapControl.SetDevices(this.visibleDevices);
            // false tells the map that this selection did not come from a user click in the list.
            this.ShowSelectedDetails(false);
            // The fit happens only once, and it waits until at least one device has a position, so
            // an empty first result does not use up the fit.
            if (!this.initialFitDone) {
                if (sorted.Any(device => device.Position.HasValue)) {
                    this.initialFitDone = true;
                    this.mapControl.FitToDevices();
                }
            }
        }

        private Roip.Dispatch.DispatchMapDevice SelectedDevice {
            // Each row's Tag holds its device, which was set in ShowDevices.
            get => this.deviceList.SelectedItems.Count > 0 ?
                this.deviceList.SelectedItems[0].Tag as Roip.Dispatch.DispatchMapDevice : null;
        }

        /// <summary>
        /// When no row matches the key, nothing changes. On a match, events are suppressed so that
        /// ShowSelectedDetails runs exactly once, with fromList false.
        /// </summary>
        private void SelectDeviceByKey(Roip.Dispatch.DispatchMapDeviceKey key) {
            foreach (System.Windows.Forms.ListViewItem item in this.deviceList.Items) {
                if (item.Tag is Roip.Dispatch.DispatchMapDevice device && device.Key == key) {
                    this.suppressSelectionEvents = true;
                    try {
                        item.Selected = true;
                        item.Focused = true;
                        item.EnsureVisible();
                    } finally {
                        this.suppressSelectionEvents = false;
                    }
                    this.ShowSelectedDetails(false);
                    break;
                }
            }
        }

        private void ShowSelectedDetails(bool fromList) {
            var selected = this.SelectedDevice;
            // A null key clears the map's selection; fromList tells the map where the selection
            // came from.
            this.mapControl.SelectDevice(selected?.Key, fromList);
            this.detailsLabel.Text = selected == null ? Localization.StringTable.LoadString19() : (selected.IsTracker ? Localization.StringTable.LoadString121() :
                Localization.StringTable.LoadString120()) + Localization.StringTable.LoadString122() + selected.Key.Uid + Localization.StringTable.LoadString123() + (selected.Position is
                    Roip.Dispatch.MapCoordinate position ? $"{position.Latitude.ToString(Localization.StringTable.LoadString125())}{Localization.StringTable.LoadString126()}{position.Longitude.ToString(Localization.StringTable.LoadString125())}" : Localization.StringTable.LoadString124());
        }

        private static string FormatTimestamp(DateTimeOffset? timestamp) {
            // The timestamp is converted to local time before formatting; a null timestamp
            // produces a fixed fallback text.
            return timestamp?.ToLocalTime().ToString(Localization.StringTable.LoadString127()) ?? Localization.StringTable.LoadString128();
        }

        private void UpdateButtons() {
            // Refresh is disabled exactly while a fetch is running.
            this.refreshButton.Enabled = this.fetchCancellation == null;
            this.fitButton.Enabled = this.visibleDevices.Any(device => device.Position != null);
            // Zooming is enabled only once data has arrived, even when that data is stale.
            this.zoomInButton.Enabled = this.zoomOutButton.Enabled = this.lastUpdated != null;
            // While the authorize button is visible, the fit and zoom buttons are hidden, so the
            // toolbar shows only the authorization action.
            this.fitButton.Visible = this.zoomInButton.Visible = this.zoomOutButton.Visible = !this.authorizeButton.Visible;
        }

        protected override void Dispose(bool disposing) {
            // disposed is set first, so timer ticks and pending continuations stop.
            // fetchCancellation is cleared before Cancel, so the running fetch fails
            // IsCurrentFetch and its finally block leaves the buttons alone.
            if (disposing && !this.disposed) {
                this.disposed = true;
                this.refreshTimer.Dispose();
                var cancellation = this.fetchCancellation;
                this.fetchCancellation = null;
                cancellation?.Cancel();
                this.token = null;
                this.httpClient.Dispose();
                this.toolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnCloseButtonClick(object sender, EventArgs e) => this.closeRequested?.Invoke();

        private void OnCollapseButtonClick(object sender, EventArgs e) => this.collapseRequested?.Invoke();

        private void OnFilterChanged(object sender, EventArgs e) {
            // Resetting the fit flag makes the map fit to the newly filtered devices on the next
            // ShowDevices.
            this.initialFitDone = false;
            this.ApplyFilter();
            this.filterChanged?.Invoke();
        }

        private void OnFooterLinkClicked(object sender,
            System.Windows.Forms.LinkLabelLinkClickedEventArgs e) {
            this.OpenInBrowser(new Uri(Localization.StringTable.LoadString129()));
        }

        private void OnDeviceListResize(object sender, EventArgs e) {
            // The first column takes the remaining width after the second column and an 18-pixel
            // allowance, with a floor of 60. For example, a client width of 210 gives 210 - 95 -
            // 18 = 97.
            this.deviceList.Columns[0].Width = System.Math.Max(60,
                this.deviceList.ClientSize.Width - this.deviceList.Columns[1].Width - 18);
        }

        private void OnDeviceSelectionChanged(object sender, EventArgs e) {
            // Only selections the user makes in the list pass fromList true; selections made by
            // code are filtered out by the flag.
            if (!this.suppressSelectionEvents) {
                this.ShowSelectedDetails(true);
            }
        }

        private async void OnRefreshClick(object sender, EventArgs e) {
            // The map control's own RestartRefreshTimer is called before fetching. A click during
            // a running fetch cannot happen, because UpdateButtons disables the button then.
            this.mapControl.RestartRefreshTimer();
            await this.FetchSnapshotAsync();
        }

        private void OnFitClick(object sender, EventArgs e) => this.mapControl.FitToDevices();

        private void OnZoomInClick(object sender, EventArgs e) => this.mapControl.ZoomBy(1);

        private void OnZoomOutClick(object sender, EventArgs e) => this.mapControl.ZoomBy(-1);

        private void OnAuthorizeClick(object sender, EventArgs e) => this.RequestAuthorization();

        private async void OnRefreshTimerTick(object sender, EventArgs e) {
            // Ticks are skipped while the control is hidden or its form is minimized, but the
            // timer keeps running.
            if (this.Visible && this.FindForm()?.WindowState !=
                System.Windows.Forms.FormWindowState.Minimized) {
                await this.FetchSnapshotAsync();
            }
        }
    }
}
