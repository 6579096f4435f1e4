/*
 * Models a rectangular view in density-independent units, with size, position, rotation,
 * visibility, background, corner radius, gestures and subviews, and mirrors it onto an Android
 * FrameLayout. The native view is built on the first NativeView read. Only then does
 * CrossPlatformInit subscribe the handlers that copy position, size, rotation and visibility onto
 * it, scaled by screen density. Every size change also runs ResizeSubViews, which moves each child
 * by its AutoresizingMask. IsDisplay flows from parent to children. Disposables gathers
 * subscriptions and the subview collection so that Dispose releases them together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using FrameLayout = Android.Widget.FrameLayout;

namespace TORVITRO
{
    public class GGView : IDisposable
    {
    	/// <summary>
    	/// Backing field in density-independent units; the Size setter is the only path that raises
    	/// SizeChanged.
    	/// </summary>
    	private SizeF _size;

    	/// <summary>
    	/// Holds this view's event subscriptions and its subview collection; Dispose releases them
    	/// all.
    	/// </summary>
    	public readonly GGCompositeDisposable Disposables = new GGCompositeDisposable();

    	public GGView(float width, float height)
    	{
    		_size = new SizeF(width, height);
    		
    		// Subscribed in the constructor, before any native view exists, so children are
    		// autoresized on every size change whether or not the native view has been built.
    		Disposables.Add(GGUtils.SubscribeEvent<SizeEventArgs>(
    			RequestResizeSubViews,
    			it => SizeChanged += it,
    			it => SizeChanged -= it));
    	}

    	/// <summary>
    	/// Called from the NativeView getter right after the native view is built. From then on,
    	/// position, size, rotation and visibility changes are pushed to Android.
    	/// </summary>
    	private void CrossPlatformInit()
    	{
    		Disposables.Add(GGUtils.SubscribeEvent(this, new EventHandler<EventArgs>(OnPositionChanged), it => PositionChanged += it, it => PositionChanged -= it));
    		Disposables.Add(GGUtils.SubscribeEvent<SizeEventArgs>(this, new SizeEventArgs(Size.Width, Size.Height, Size.Width, Size.Height), OnSizeChanged, it => SizeChanged += it, it => SizeChanged -= it));
    		Disposables.Add(GGUtils.SubscribeEvent(this, new EventHandler<EventArgs>(OnRotationChanged), it => RotationChanged += it, it => RotationChanged -= it));
    		Disposables.Add(GGUtils.SubscribeEvent(this, new EventHandler<EventArgs>(OnIsVisibleChanged), it => IsVisibleChanged += it, it => IsVisibleChanged -= it));
    	}

    	#region IDisposable
    	
    	public void Dispose()
    	{
    	    Disposables.Dispose();
    	}
    	
    	#endregion

    	#region Gestures
    	
    	/// <summary>
    	/// Stays null until Gestures is read, so touch handling can detect a view without gestures
    	/// without allocating a list.
    	/// </summary>
    	private List<GGGesture> _gestures = null;
    	
    	public List<GGGesture> Gestures
    	{
    		get
    		{
    			return _gestures ?? (_gestures = new List<GGGesture>());
    		}
    	}
    	
    	#endregion

    	#region Hierarchy

    	private GGView _superView = null;

    	/// <summary>
    	/// Setting a parent copies its IsDisplay, and setting null makes IsDisplay false; the
    	/// IsDisplay setter then passes the value down to every descendant. OnSuperViewChanged runs
    	/// after that. Setting the same parent again does nothing.
    	/// </summary>
    	public GGView SuperView
    	{
    		get
    		{
    			return _superView;
    		}
    		set
    		{
    			if (_superView == value) return;
    			
    			_superView = value;
    			IsDisplay = _superView != null && _superView.IsDisplay;
    			OnSuperViewChanged();
    		}
    	}

    	private GGViewCollection _subViews = null;

    	public GGViewCollection SubViews
    	{
    		get
    		{
    			// Built on first read. The collection is created with NativeView, so reading
    			// SubViews also creates the native view if it does not exist yet.
    			return GGUtils.CreateSingleton(ref _subViews, () =>
    			{
    				var collection = new GGViewCollection(this, NativeView);
    				Disposables.Add(collection);
    				return collection;
    			});
    		}
    		// For subclasses that supply their own collection; this is allowed only before the
    		// first read, which the assert checks.
    		protected set
    		{
    			GGDebug.Assert(_subViews == null, null);
    			_subViews = value;
    			Disposables.Add(_subViews);
    		}
    	}

    	public event EventHandler<SubviewEventArgs> SubViewAdded = null;
    	public event EventHandler<SubviewEventArgs> SubViewRemoved = null;

    	internal void RaiseSubViewAdded(GGView subview)
    	{
    		GGUtils.CallEvent(SubViewAdded, this, new SubviewEventArgs(subview));
    	}

    	internal void RaiseSubViewRemoved(GGView subview)
    	{
    		GGUtils.CallEvent(SubViewRemoved, this, new SubviewEventArgs(subview));
    	}

    	protected virtual void OnSuperViewChanged() {}

    	#endregion

    	#region Visibility

    	private bool _isVisible = true;

    	public event EventHandler<EventArgs> IsVisibleChanged = null;

    	/// <summary>
    	/// Alias of IsVisible.
    	/// </summary>
    	public bool Visible
    	{
    		get { return IsVisible; }
    		set { IsVisible = value; }
    	}

    	public bool IsVisible
    	{
    		get { return _isVisible; }
    		set { GGUtils.Setter(ref _isVisible, value, this, IsVisibleChanged); }
    	}

    	private bool _isDisplay = false;

    	/// <summary>
    	/// Whether the view belongs to a displayed tree. It changes through SuperView or a
    	/// subclass. Each change recurses into all subviews before OnIsDisplayChanged runs on this
    	/// view, so children are updated first.
    	/// </summary>
    	public bool IsDisplay
    	{
    		get
    		{
    			return _isDisplay;
    		}
    		protected set
    		{
    			if (_isDisplay == value) return;
    			
    			_isDisplay = value;
    			foreach (var view in SubViews) view.IsDisplay = _isDisplay;
    			OnIsDisplayChanged();
    		}
    	}

    	protected virtual void OnIsDisplayChanged() {}

    	#endregion

    	#region Geometry

    	public SizeF Size
    	{
    		get
    		{
    			return _size;
    		}
    		set
    		{
    			// Equal sizes raise nothing. SizeEventArgs takes the new width and height first,
    			// then the old ones.
    			if (_size == value) return;
    			
    			var oldSize = _size;
    			_size = value;
    			GGUtils.CallEvent(SizeChanged, this, new SizeEventArgs(_size.Width, _size.Height, oldSize.Width, oldSize.Height));
    		}
    	}

    	public event EventHandler<SizeEventArgs> SizeChanged;

    	public void SetSize(float newWidth, float newHeight)
    	{
    		Size = new SizeF(newWidth, newHeight);
    	}

    	private PointF _position = new PointF(0f, 0f);

    	public event EventHandler<EventArgs> PositionChanged = null;

    	public PointF Position
    	{
    		get { return _position; }
    		set { GGUtils.Setter(ref _position, value, this, PositionChanged); }
    	}

    	/// <summary>
    	/// Example: a 100x40 view at position (10, 0) has its center at (60, 20); setting the
    	/// center to (60, 20) computes the position as 60-50 and 20-20.
    	/// </summary>
    	public PointF Center
    	{
    		get { return new PointF(Position.X + Size.Width / 2f, Position.Y + Size.Height / 2f); }
    		set { SetCenter(value.X, value.Y); }
    	}

    	public void SetPosition(float x, float y)
    	{
    		Position = new PointF(x, y);
    	}

    	public void SetCenter(float x, float y)
    	{
    		SetPosition(x - Size.Width / 2f, y - Size.Height / 2f);
    	}

    	private float _rotation = 0f;

    	public event EventHandler<EventArgs> RotationChanged = null;

    	public float Rotation
    	{
    		get { return _rotation; }
    		set { GGUtils.Setter(ref _rotation, value, this, RotationChanged); }
    	}

    	public GGThickness Margin { get; set; }

    	/// <summary>
    	/// Read by the parent's ResizeSubViews; None keeps this view's frame fixed when the parent
    	/// resizes.
    	/// </summary>
    	public Autoresizing AutoresizingMask { get; set; }

    	public RectangleF Bounds
    	{
    		get { return new RectangleF(Position, Size); }
    	}

    	public virtual float MeasureHeight(float width)
    	{
    		return Size.Height;
    	}

    	public virtual float MeasureWidth(float height)
    	{
    		return Size.Width;
    	}

    	private void RequestResizeSubViews(object sender, SizeEventArgs e)
    	{
    		ResizeSubViews(e.NewWidth, e.NewHeight, e.OldWidth, e.OldHeight);
    	}

    	/// <summary>
    	/// Applies each child's AutoresizingMask separately on the horizontal and vertical axis,
    	/// using the parent's old and new size. It then writes the new frame through SetPosition
    	/// and SetSize, which raise the child's own change events and so cascade down the tree.
    	/// </summary>
    	protected virtual void ResizeSubViews(float newWidth, float newHeight, float oldWidth, float oldHeight)
    	{
    		foreach (var view in SubViews)
    		{
    			var mask = view.AutoresizingMask;
    			var left = (mask & Autoresizing.Left) != 0;
    			var flexibleWidth = (mask & Autoresizing.Width) != 0;
    			var right = (mask & Autoresizing.Right) != 0;
    			var top = (mask & Autoresizing.Top) != 0;
    			var flexibleHeight = (mask & Autoresizing.Height) != 0;
    			var bottom = (mask & Autoresizing.Bottom) != 0;
    			
    			var x = view.Position.X;
    			var y = view.Position.Y;
    			var width = view.Size.Width;
    			var height = view.Size.Height;
    			
    			// For x, Left, Width and Right act as the leading margin, flexible size and
    			// trailing margin; for y, Top, Height and Bottom play the same roles.
    			_resize(oldWidth, newWidth, x, width, left, flexibleWidth, right, out x, out width);
    			_resize(oldHeight, newHeight, y, height, top, flexibleHeight, bottom, out y, out height);
    			
    			view.SetPosition(x, y);
    			view.SetSize(width, height);
    		}
    	}

    	/// <summary>
    	/// leading, flexible and trailing are the leading margin, flexible size and trailing margin
    	/// flags. delta is split among the flexible parts. Example: delta 30 with all three set moves
    	/// pos by 10 and grows size by 10; with none set the view keeps its position and size.
    	/// </summary>
    	private static void _resize(float oldParentSize, float newParentSize, float pos, float size, bool leading, bool flexible, bool trailing, out float newPos, out float newSize)
    	{
    		var delta = newParentSize - oldParentSize;
    		
    		if (leading && flexible && !trailing)
    		{
    			newPos = pos + delta / 2f;
    			newSize = size + delta / 2f;
    		}
    		else if (leading && !flexible && trailing)
    		{
    			// Leading and trailing margins without a flexible size: the view keeps its size
    			// and moves by half of delta.
    			newPos = pos + delta / 2f;
    			newSize = size;
    		}
    		else if (!leading && flexible && trailing)
    		{
    			// Flexible size and trailing margin: the position stays and the size takes half of
    			// delta.
    			newPos = pos;
    			newSize = size + delta / 2f;
    		}
    		else if (leading && !flexible && !trailing)
    		{
    			// Only the leading margin is flexible, so the view keeps its distance to the far
    			// edge. Example: a delta of 20 moves pos by 20.
    			newPos = pos + delta;
    			newSize = size;
    		}
    		else if (!leading && flexible && !trailing)
    		{
    			// Only the size is flexible, so it takes the whole delta.
    			newPos = pos;
    			newSize = size + delta;
    		}
    		else if (!leading && !flexible)
    		{
    			// Covers both no flags and trailing margin only; each leaves the frame unchanged.
    			newPos = pos;
    			newSize = size;
    		}
    		else
    		{
    			// Reached only when all three flags are set.
    			newPos = pos + delta / 3f;
    			newSize = size + delta / 3f;
    		}
    	}

    	#endregion

    	#region Appearance

    	private int _cornerRadius = 0;

    	public int CornerRadius
    	{
    		get { return _cornerRadius; }
    		// Redraws the native background through OnCornerRadiusChanged.
    		set { GGUtils.Setter(ref _cornerRadius, value, this, new EventHandler<EventArgs>(OnCornerRadiusChanged)); }
    	}

    	/// <summary>
    	/// A BehaviorSubject replays its latest value to each new subscriber; it starts with the
    	/// same transparent white as _backgroundColor.
    	/// </summary>
    	private ISubject<Color> _observableBackgroundColor = new BehaviorSubject<Color>(Color.FromArgb(0, 255, 255, 255));

    	public IObservable<Color> ObservableBackgroundColor
    	{
    		get { return _observableBackgroundColor; }
    	}

    	private Color _backgroundColor = Color.FromArgb(0, 255, 255, 255);

    	public Color BackgroundColor
    	{
    		get
    		{
    			return _backgroundColor;
    		}
    		set
    		{
    			GGUtils.Setter(ref _backgroundColor, value, this, new EventHandler<EventArgs>(OnBackgroundColorChanged));
    			// Pushed on every set, even when the value has not changed.
    			_observableBackgroundColor.OnNext(value);
    		}
    	}

    	#endregion

    	#region Native

    	/// <summary>
    	/// When true, the size flows from Android to this view: native layout size changes set
    	/// Size, and OnSizeChanged does not write layout parameters back.
    	/// </summary>
    	protected bool IsRootNativeView = false;

    	/// <summary>
    	/// Null until NativeView is first read.
    	/// </summary>
    	public FrameLayout _nativeView = null;

    	/// <summary>
    	/// Taken from the director singleton's activity, so GGDirector.Instance must be set before
    	/// any native view is built.
    	/// </summary>
    	protected static Context Context
    	{
    		get { return GGDirector.Instance.Activity; }
    	}

    	public FrameLayout NativeView
    	{
    		get
    		{
    			if (_nativeView == null)
    			{
    				_nativeView = new InternalRelativeLayout(this, Context);
    				
    				// The initial layout size is the view size in pixels, truncated by the int
    				// cast. Example: 100x50 at density 2.5 gives 250x125.
    				if (_nativeView.LayoutParameters == null)
    					_nativeView.LayoutParameters = new ViewGroup.MarginLayoutParams((int)(Size.Width * GGDirector.Instance.Density), (int)(Size.Height * GGDirector.Instance.Density));
    				
    				var androidView = CreateAndroidView();
    				if (androidView != null)
    				{
    					// Subclass content fills the frame layout completely.
    					androidView.LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
    					_nativeView.AddView(androidView, androidView.LayoutParameters);
    				}
    				
    				// Called last, so the handlers subscribe against a fully built native view.
    				CrossPlatformInit();
    			}
    			
    			return _nativeView;
    		}
    	}

    	protected virtual View CreateAndroidView()
    	{
    		return null;
    	}

    	/// <summary>
    	/// Converts units to pixels by density and runs on the calling thread.
    	/// </summary>
    	protected virtual void OnPositionChanged(object sender, EventArgs e)
    	{
    		NativeView.SetX(Position.X * GGDirector.Instance.Density);
    		NativeView.SetY(Position.Y * GGDirector.Instance.Density);
    	}

    	protected virtual void OnSizeChanged(object sender, SizeEventArgs e)
    	{
    		// Root views take their size from Android (see InternalRelativeLayout.OnSizeChanged),
    		// so writing it back would work against the platform layout.
    		if (IsRootNativeView) return;
    		
    		// Reads _size when the post runs rather than the event args, so the latest size is
    		// applied if several changes are queued. Example: 100.3 units at density 3 rounds to
    		// 301 pixels.
    		GGDirector.Instance.PostOnMainThread(() =>
    		{
    			var layoutParams = NativeView.LayoutParameters;
    			var density = GGDirector.Instance.Density;
    			var width = GGUtils.ToNearestInt(_size.Width * density);
    			var height = GGUtils.ToNearestInt(_size.Height * density);
    			
    			if (layoutParams == null)
    			{
    				layoutParams = new ViewGroup.MarginLayoutParams(width, height);
    			}
    			else
    			{
    				layoutParams.Width = width;
    				layoutParams.Height = height;
    			}
    			
    			NativeView.LayoutParameters = layoutParams;
    		});
    	}

    	protected virtual void OnRotationChanged(object sender, EventArgs e)
    	{
    		NativeView.Rotation = Rotation;
    	}

    	protected virtual void OnIsVisibleChanged(object sender, EventArgs e)
    	{
    		GGDirector.Instance.PostOnMainThread(() =>
    		{
    			// Gone rather than Invisible, so a hidden view also takes no layout space.
    			NativeView.Visibility = IsVisible ? ViewStates.Visible : ViewStates.Gone;
    		});
    	}

    	protected virtual void OnBackgroundColorChanged(object sender, EventArgs e)
    	{
    		OnBackgroundColorAndCornerRadiusChanged();
    	}

    	protected virtual void OnCornerRadiusChanged(object sender, EventArgs e)
    	{
    		OnBackgroundColorAndCornerRadiusChanged();
    	}

    	private void OnBackgroundColorAndCornerRadiusChanged()
    	{
    		// A rounded corner needs a GradientDrawable. The radius is given in units and
    		// converted to pixels by density, so 8 at density 2 becomes 16. A zero or negative
    		// radius uses a plain color fill.
    		if (_cornerRadius > 0)
    		{
    			var drawable = new GradientDrawable();
    			drawable.SetColor(BackgroundColor.GetAndroidColor().ToArgb());
    			drawable.SetCornerRadius(_cornerRadius * GGDirector.Instance.Density);
    			NativeView.SafeSetBackground(drawable, BackgroundColor.GetAndroidColor());
    		}
    		else
    		{
    			NativeView.SetBackgroundColor(BackgroundColor.GetAndroidColor());
    		}
    	}

    	#endregion

    	#region Nested types

    	/// <summary>
    	/// TextAlign and TextLineAlign values of the text views
    	/// </summary>
    	public static class ViewAlign
    	{
    		public const int LEFT = -1;
    		public const int CENTER = 0;
    		public const int BOTTOM = -1;
    	}

    	/// <summary>
    	/// Carries both sizes so handlers such as ResizeSubViews can compute the change.
    	/// </summary>
    	public class SizeEventArgs : EventArgs
    	{
    		public float NewHeight { get; private set; }
    		public float NewWidth { get; private set; }
    		public float OldHeight { get; private set; }
    		public float OldWidth { get; private set; }
    		
    		public SizeEventArgs(float newWidth, float newHeight, float oldWidth, float oldHeight)
    		{
    			NewWidth = newWidth;
    			NewHeight = newHeight;
    			OldWidth = oldWidth;
    			OldHeight = oldHeight;
    		}
    	}

    	public class SubviewEventArgs
    	{
    		public GGView SubView { get; private set; }
    		
    		public SubviewEventArgs(GGView subview)
    		{
    			SubView = subview;
    		}
    	}
    	
    	/// <summary>
    	/// A FrameLayout that passes native size changes and touches back to its owning GGView.
    	/// </summary>
    	private class InternalRelativeLayout : FrameLayout
    	{
    		private GGView _owner;
    		
    		public InternalRelativeLayout(GGView owner, Context context) : base(context)
    		{
    			_owner = owner;
    		}
    		
    		/// <summary>
    		/// For a root view, converts the new pixel size to units and sets it on the owner after
    		/// a 0.1 second delay on the main thread. Example: 1080x1920 at density 3 becomes
    		/// 360x640. Any exception is logged, so the layout pass continues.
    		/// </summary>
    		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
    		{
    			base.OnSizeChanged(w, h, oldw, oldh);
			
    			try
    			{
    				if (_owner.IsRootNativeView)
    				{
    				    var density = GGDirector.Instance.Density;
    				    var width = (float)w / density;
    				    var height = (float)h / density;

    				    GGUtils.DoNotAwait(GGDirector.Instance.PostOnMainThread(() => _owner.SetSize(width, height), TimeSpan.FromSeconds(0.1)));
    				}
    			}
    			catch (Exception e)
    			{
    				GGDebug.LogException(e);
    			}
    		}
    		
    		public override bool OnTouchEvent(MotionEvent e)
			{
				// Reads the field, not Gestures, so no list is allocated for views without
				// gestures.
				var gestures = _owner._gestures;
				
				// When gestures exist, each one receives the event and the touch is consumed by
				// returning true; otherwise Android's default handling decides.
				if (gestures != null && gestures.Count > 0)
				{
					foreach (var gesture in gestures)
					{
						gesture.OnTouchEvent(_owner, e);
					}
					
					return true;
				}
				else return base.OnTouchEvent(e);
			}
    	}

    	/// <summary>
    	/// Bit flags: Left, Right, Top and Bottom mark flexible margins, and Width and Height mark
    	/// flexible size, as ResizeSubViews reads them. The named combinations are plain unions of
    	/// these bits.
    	/// </summary>
    	[Flags]
    	public enum Autoresizing
    	{
    		None = 0,
    		Left = 1,
    		Width = 4,
    		Right = 2,
    		Bottom = 8,
    		Height = 16,
    		Top = 32,
    		LeftRightTopBottom = Left | Right | Top | Bottom,
    		LeftRight = Left | Right,
    		TopBottom = Top | Bottom,
    		WidthTop = Width | Top,
    		WidthHeight = Width | Height,
    		WidthBottom = Width | Bottom,
    		LeftBottom = Left | Bottom,
    		LeftHeight = Left | Height,
    		LeftTop = Left | Top,
    		RightBottom = Right | Bottom,
    		RightHeight = Right | Height,
    		RightTop = Right | Top,
    	}

    	#endregion
    }
}
