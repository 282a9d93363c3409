/*
 * A scrollable panel that keeps cards at free positions and lets the user drag each card by a
 * separate handle control. Card positions are stored in content coordinates, and Place maps them
 * to client coordinates through AutoScrollPosition. A drag starts on a left press, moves the card
 * live once past a threshold, and on release snaps it to the grid or to nearby card edges. If no
 * snapped or raw spot is free, it swaps with a same-size ChannelPanel under the card's centre, or
 * else returns the card to its stored position.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App.Security;

internal sealed class SnapCardPanel : Panel{
	const int EdgeMargin = 18,CardGap = 14,GridStep = 8,SnapRange = 12,MaxExtent = 30000;
	/// <summary>
	/// Position is in content coordinates, unaffected by scrolling; the handle's original cursor is
	/// kept so RemoveCard can restore it.
	/// </summary>
	sealed class CardEntry(Control control,Control handle,Point position,Action<Point>? changed){
		public Control Control{get;} = control;
		public Control Handle{get;} = handle;
		public Cursor PreviousCursor{get;} = handle.Cursor;
		public Point Position{get;set;} = position;
		public Action<Point>? Changed{get;} = changed;
		public Rectangle Bounds=>new(Position,Control.Size);
	}
	/// <summary>
	/// Press is the mouse point in content coordinates at button down; Target is the latest clamped
	/// drag point.
	/// </summary>
	sealed class DragState(CardEntry card,Point press){
		public CardEntry Card{get;} = card;
		public Point Press{get;} = press;
		public Point Target{get;set;} = card.Position;
		public bool Moved{get;set;}
	}

	readonly Dictionary<Control,CardEntry> cards = [];
	DragState? activeDrag;
	Action? layoutChanged;

	public SnapCardPanel(){
		AutoScroll = true;
		BackColor = Color.FromArgb(237,242,245);
	}

	public void AddLayoutChanged(Action handler)=>layoutChanged+=handler;

	public void RemoveLayoutChanged(Action handler)=>layoutChanged-=handler;

	public void AddCard(Control control,Control handle,int? x = null,int? y = null,Action<Point>? positionChanged = null){
		// A requested position is used only when both coordinates are given and the spot is valid;
		// otherwise the first open slot is taken.
		var pt = x is{} left && y is{} top && IsPlacementValid(control,new Rectangle(left,top,control.Width,control.Height))
			? new Point(left,top)
			: FindOpenPosition(control.Size);
		var c = new CardEntry(control,handle,pt,positionChanged);

		// Dictionary.Add throws on a control added twice, before any event is hooked.
		cards.Add(control,c);
		control.Dock = DockStyle.None;
		control.Anchor = AnchorStyles.Left | AnchorStyles.Top;
		control.SizeChanged += UpdateScrollSize;
		handle.Cursor = Cursors.SizeAll;
		handle.MouseDown += OnHandleMouseDown;
		handle.MouseMove += OnHandleMouseMove;
		handle.MouseUp += OnHandleMouseUp;
		handle.MouseCaptureChanged += OnHandleCaptureChanged;

		SuspendLayout();
		try{
			Place(c,pt);
			Controls.Add(control);
			UpdateScrollSize();
		}finally{
			ResumeLayout();
		}
	}

	public void RemoveCard(Control control){
		if(!cards.Remove(control,out var c))
			return;
		// The drag is cancelled first so capture is released and the card goes back to its stored
		// spot.
		if(ReferenceEquals(activeDrag?.Card,c))
			Drop(false);

		c.Handle.MouseDown -= OnHandleMouseDown;
		c.Handle.MouseMove -= OnHandleMouseMove;
		c.Handle.MouseUp -= OnHandleMouseUp;
		c.Handle.MouseCaptureChanged -= OnHandleCaptureChanged;
		c.Handle.Cursor = c.PreviousCursor;
		control.SizeChanged -= UpdateScrollSize;
		Controls.Remove(control);
		UpdateScrollSize();
	}

	public Point GetCardPosition(Control control)=>cards[control].Position;

	/// <summary>
	/// Sums are widened to long so huge sizes cannot overflow; the card itself is ignored, so it
	/// may stay where it is.
	/// </summary>
	public bool IsPlacementValid(Control control,Rectangle bounds)=>bounds.Left >= EdgeMargin&& bounds.Top >= EdgeMargin&& bounds.Left+(long)bounds.Width <= MaxExtent&& bounds.Top+(long)bounds.Height <= MaxExtent&& cards.Values.All(c=>ReferenceEquals(c.Control,control) || !c.Bounds.IntersectsWith(bounds));

	public void UpdateScrollSize(){
		if(cards.Count == 0){
			AutoScrollMinSize = Size.Empty;
			return;
		}

		// Scroll area reaches the farthest right and bottom edges plus the margin.
		var size = new Size(cards.Values.Max(c=>c.Bounds.Right)+EdgeMargin,cards.Values.Max(c=>c.Bounds.Bottom)+EdgeMargin);
		if(AutoScrollMinSize != size)
			AutoScrollMinSize = size;
	}

	void UpdateScrollSize(object? sender,EventArgs e)=>UpdateScrollSize();

	Point FindOpenPosition(Size size){
		var bounds = cards.Values.Select(c=>c.Bounds).ToArray();
		// The row width is at least margin plus card width, so with no cards (EdgeMargin,
		// EdgeMargin) always fits and the fallback is not reached.
		var width = Math.Max(ClientSize.Width - EdgeMargin, EdgeMargin + size.Width);
		// Candidate columns are the margin and each card's right edge plus the gap; rows are
		// scanned top to bottom, columns left to right.
		var xs = bounds.Select(b=>b.Right+CardGap).Prepend(EdgeMargin).Distinct().Order().ToArray();

		foreach(var y in bounds.Select(b=>b.Bottom+CardGap).Prepend(EdgeMargin).Distinct().Order())
			foreach(var x in xs.TakeWhile(x=>x+size.Width <= width)){
				var target = new Rectangle(new(x,y),size);
				if(bounds.All(b=>!b.IntersectsWith(target)))
					return target.Location;
			}

		return new(EdgeMargin,bounds.Max(b=>b.Bottom)+CardGap);
	}

	/// <summary>
	/// AutoScrollPosition is zero or negative, so subtracting it adds the scroll offset.
	/// </summary>
	Point MouseInContent()=>PointToClient(Control.MousePosition)-(Size)AutoScrollPosition;

	/// <summary>
	/// Moves only the visible control; Position is left unchanged.
	/// </summary>
	void Place(CardEntry c,Point pt)=>c.Control.Location=pt+(Size)AutoScrollPosition;

	void OnHandleMouseDown(object? sender,MouseEventArgs e){
		if(e.Button != MouseButtons.Left || activeDrag != null)
			return;

		var card = cards.Values.FirstOrDefault(c=>ReferenceEquals(c.Handle,sender));
		if(card == null)
			return;

		activeDrag = new(card,MouseInContent());
		card.Control.BringToFront();
		card.Handle.Capture = true;
	}

	void OnHandleMouseMove(object? sender,MouseEventArgs e){
		var drag = activeDrag;
		if(drag == null || !ReferenceEquals(drag.Card.Handle,sender))
			return;

		var offset = MouseInContent()-(Size)drag.Press;
		// Until the drag begins, movement under half the system drag size in both axes is ignored.
		if(!drag.Moved && Math.Abs(offset.X) < SystemInformation.DragSize.Width / 2 && Math.Abs(offset.Y) < SystemInformation.DragSize.Height / 2)
			return;

		drag.Moved = true;
		var target = drag.Card.Position+(Size)offset;
		// The target is kept between the margin and MaxExtent minus the card size.
		drag.Target = new(Math.Clamp(target.X,EdgeMargin,MaxExtent-drag.Card.Control.Width),Math.Clamp(target.Y,EdgeMargin,MaxExtent-drag.Card.Control.Height));
		Place(drag.Card,drag.Target);
	}

	void OnHandleMouseUp(object? sender,MouseEventArgs e){
		if(e.Button == MouseButtons.Left && ReferenceEquals(activeDrag?.Card.Handle,sender)){
			// The release point is applied as a final move before dropping.
			OnHandleMouseMove(sender,e);
			Drop(true);
		}
	}

	void OnHandleCaptureChanged(object? sender,EventArgs e){
		if(activeDrag is{} drag && ReferenceEquals(drag.Card.Handle,sender) && !drag.Card.Handle.Capture)
			Drop(false);
	}

	void Drop(bool commit){
		var drag = activeDrag;
		if(drag == null)
			return;

		// Cleared before releasing capture, because that raises MouseCaptureChanged, which calls
		// Drop again and must then return at once.
		activeDrag = null;
		drag.Card.Handle.Capture = false;
		var dropped = drag.Card;
		if(!commit || !drag.Moved){
			Place(dropped,dropped.Position);
			return;
		}

		var target = drag.Target;
		var nearest = Nearest(dropped,target);
		// Tries, in order, fully snapped, snapped X with raw Y, raw X with snapped Y, then the raw
		// target; the first free spot wins.
		foreach(var pt in new[]{nearest,new Point(nearest.X,target.Y),new Point(target.X,nearest.Y),target})
			if(IsPlacementValid(dropped.Control,new(pt,dropped.Control.Size))){
				var moved = pt != dropped.Position;
				Move(dropped,pt);
				UpdateScrollSize();
				if(moved)
					layoutChanged?.Invoke();
				return;
			}

		// The swap partner must contain the dragged card's centre at the target.
		var hit = target+new Size(dropped.Control.Width/2,dropped.Control.Height/2);
		var other = cards.Values.FirstOrDefault(c=>!ReferenceEquals(c,dropped) && c.Control is ChannelPanel && dropped.Control is ChannelPanel && c.Control.Size == dropped.Control.Size && c.Bounds.Contains(hit));
		if(other != null){
			var pt = dropped.Position;
			Move(dropped,other.Position);
			Move(other,pt);
			UpdateScrollSize();
			layoutChanged?.Invoke();
		}else
			Place(dropped,dropped.Position);
	}

	/// <summary>
	/// Candidate edges align with another card's left or right side, or sit beside it one gap away.
	/// </summary>
	Point Nearest(CardEntry card,Point target){
		var boundsList = cards.Values.Where(c=>!ReferenceEquals(c,card)).Select(c=>c.Bounds).ToArray();
		return new(
			Snap(target.X,boundsList.SelectMany(b=>new[]{b.Left,b.Right+CardGap,b.Right-card.Control.Width,b.Left-CardGap-card.Control.Width})),
			Snap(target.Y,boundsList.SelectMany(b=>new[]{b.Top,b.Bottom+CardGap,b.Bottom-card.Control.Height,b.Top-CardGap-card.Control.Height})));
	}

	static int Snap(int value,IEnumerable<int> edges){
		// Defaults to the nearest grid step from the margin: 37 gives 18+2*8=34. An edge within
		// SnapRange overrides it, so edge 40 (distance 3) wins; on equal distance the later edge
		// wins.
		var snapped = EdgeMargin+(int)Math.Round((value-EdgeMargin)/(double)GridStep)*GridStep;
		var bestDistance = SnapRange;
		foreach(var edge in edges.Prepend(EdgeMargin)){
			var distance = Math.Abs(value-edge);
			if(edge >= EdgeMargin && distance <= bestDistance){
				snapped = edge;
				bestDistance = distance;
			}
		}

		return snapped;
	}

	/// <summary>
	/// The callback fires only when the stored position actually changes.
	/// </summary>
	void Move(CardEntry card,Point pt){
		Place(card,pt);
		if(pt == card.Position)
			return;

		card.Position = pt;
		card.Changed?.Invoke(pt);
	}
}
