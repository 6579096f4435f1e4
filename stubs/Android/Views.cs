// A plain stand-in for the Android platform: Android.Views (the view tree, layout, touch, window) and Android.Views.InputMethods.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	public enum LayerType { None = 0, Software = 1, Hardware = 2 }
	public enum MeasureSpecMode { Unspecified = 0, Exactly = 1073741824, AtMost = int.MinValue }
	public enum OverScrollMode { Always = 0, IfContentScrolls = 1, Never = 2 }
	[Flags] public enum GravityFlags { NoGravity = 0, CenterHorizontal = 1, Left = 3, Right = 5, CenterVertical = 16, Center = 17, Top = 48, Bottom = 80 }
	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, PointerDown = 5, PointerUp = 6 }
	public enum KeyEventActions { Down = 0, Up = 1 }
	public enum Keycode { Back = 4 }
	public enum WindowFeatures { NoTitle = 1 }
	[Flags] public enum WindowManagerFlags { KeepScreenOn = 128 }
	[Flags] public enum SoftInput { AdjustResize = 16 }

	/// <summary>
	/// A view: frame (Left/Top/Width/Height in the parent, plus the X/Y translation), layout
	/// params, visibility, touch. Layout passes are posted to the UI thread like Android's.
	/// </summary>
	public class View : Java.Lang.Object
	{
		ViewGroup.LayoutParams layoutParams;
		ViewStates visibility;
		IOnTouchListener touchListener;
		float translationX, translationY;

		public View(Context context) { Context = context; }

		public Context Context { get; }
		public ViewGroup Parent { get; internal set; }
		public int Left { get; private set; }
		public int Top { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }
		public float GetX() => Left + translationX;
		public float GetY() => Top + translationY;
		public void SetX(float x) { translationX = x - Left; }
		public void SetY(float y) { translationY = y - Top; }
		public float Rotation { get; set; }
		public ViewStates Visibility { get => visibility; set { visibility = value; RequestLayout(); } }
		public ViewGroup.LayoutParams LayoutParameters { get => layoutParams; set { layoutParams = value; RequestLayout(); } }
		public bool Enabled { get; set; } = true;
		public bool Clickable { get; set; }
		public bool LongClickable { get; set; }
		public OverScrollMode OverScrollMode { get; set; }
		public Drawable Background { get; set; }
		/// <summary>
		/// Always null, whereas a real view attached to a window returns that window's token.
		/// </summary>
		public IBinder WindowToken => null;
		internal bool IsContentRoot;

		public void SetBackgroundColor(Color color) { Background = new ColorDrawable(color); }
		public void SetBackgroundDrawable(Drawable d) { Background = d; }
		/// <summary>
		/// Padding is dropped and affects neither layout nor drawing, unlike Android, which stores
		/// it and applies it inside the view.
		/// </summary>
		public void SetPadding(int left, int top, int right, int bottom) { }
		public void SetOnTouchListener(IOnTouchListener l) { touchListener = l; }
		/// <summary>
		/// Layer type and ClearFocus are ignored, and there is no focus tracking at all.
		/// </summary>
		public void SetLayerType(LayerType layerType, Paint paint) { }
		public void ClearFocus() { }

		public event EventHandler Click;
		/// <summary>Raises Click (the host's tap, or a touch released on a clickable view).</summary>
		public bool PerformClick() { if (Click == null) return false; Click(this, EventArgs.Empty); return true; }

		public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);
		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { MeasuredWidth = measuredWidth; MeasuredHeight = measuredHeight; }
		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
			SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));

		/// <summary>Places the view in its parent; a new size calls OnSizeChanged, then children are laid out.</summary>
		public void Layout(int l, int t, int r, int b)
		{
			int oldW = Width, oldH = Height;
			Left = l; Top = t; Width = r - l; Height = b - t;
			if (Width != oldW || Height != oldH) OnSizeChanged(Width, Height, oldW, oldH);
			OnLayout();
		}
		internal virtual void OnLayout() { }
		internal virtual void OnAttached() { }
		internal virtual void OnDetached() { }

		protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
		protected virtual void OnDraw(Canvas canvas) { }

		/// <summary>Asks for a layout pass of the whole tree, run on the UI thread.</summary>
		public void RequestLayout()
		{
			var root = this;
			while (root.Parent != null) root = root.Parent;
			if (!root.IsContentRoot || root.layoutPending) return;
			root.layoutPending = true;
			Android.App.Host.PostUi(() => { root.layoutPending = false; root.Layout(root.Left, root.Top, root.Left + root.Width, root.Top + root.Height); });
		}
		bool layoutPending;

		/// <summary>
		/// Both do nothing; nothing is redrawn on its own, and a picture is made only when the host
		/// calls Draw.
		/// </summary>
		public void Invalidate() { }
		public void PostInvalidate() { }

		/// <summary>Draws this view and its children (host: render the screen into a Bitmap).</summary>
		public virtual void Draw(Canvas canvas)
		{
			if (visibility != ViewStates.Visible) return;
			if (Background is ColorDrawable cd) canvas.DrawColor(cd.Color);
			else if (Background is GradientDrawable gd) canvas.DrawColor(new Color(gd.Argb));
			OnDraw(canvas);
		}

		/// <summary>Touch in this view's coordinates: the listener, then OnTouchEvent.</summary>
		public virtual bool DispatchTouchEvent(MotionEvent e)
		{
			if (touchListener != null && touchListener.OnTouch(this, e)) return true;
			return OnTouchEvent(e);
		}

		/// <summary>A clickable view takes the touch and clicks when it is released inside.</summary>
		public virtual bool OnTouchEvent(MotionEvent e)
		{
			if (!Clickable || !Enabled) return Clickable;
			if (e.ActionMasked == MotionEventActions.Up && e.GetX() >= 0 && e.GetY() >= 0 && e.GetX() < Width && e.GetY() < Height) PerformClick();
			return true;
		}

		public interface IOnTouchListener { bool OnTouch(View v, MotionEvent e); }

		public static class MeasureSpec
		{
			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
			public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
			public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
		}
	}

	/// <summary>Children in order; each is placed at (0,0) plus its translation, sized by its layout params.</summary>
	public class ViewGroup : View
	{
		readonly List<View> children = new List<View>();
		View touchTarget;
		bool touchTaken;

		public ViewGroup(Context context) : base(context) { }

		public int ChildCount => children.Count;
		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
		public void AddView(View child) => AddView(child, -1, child.LayoutParameters ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent));
		public void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);
		public void AddView(View child, int index, LayoutParams @params)
		{
			// The message matches Android's, but this throws .NET InvalidOperationException where
			// Android throws IllegalStateException.
			if (child.Parent != null) throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			child.Parent = this;
			child.OnAttached();
			children.Insert(index < 0 ? children.Count : index, child);
			child.LayoutParameters = @params;
		}
		public void RemoveView(View view) { if (children.Remove(view)) Detach(view); }
		public void RemoveViewAt(int index) { var v = children[index]; children.RemoveAt(index); Detach(v); }
		void Detach(View v) { v.Parent = null; v.OnDetached(); if (touchTarget == v) touchTarget = null; RequestLayout(); }

		/// <summary>
		/// The real ViewGroup leaves child placement to its subclasses. Here every group puts each
		/// child that is not Gone at (0,0), like a FrameLayout without gravity or margins.
		/// </summary>
		internal override void OnLayout()
		{
			foreach (var c in children)
			{
				if (c.Visibility == ViewStates.Gone) continue;
				var w = ChildSize(c.LayoutParameters?.Width ?? LayoutParams.MatchParent, Width, c, true);
				var h = ChildSize(c.LayoutParameters?.Height ?? LayoutParams.MatchParent, Height, c, false);
				c.Layout(0, 0, w, h);
			}
		}

		internal virtual int ChildSize(int spec, int parentSize, View child, bool horizontal) =>
			spec >= 0 ? spec : spec == LayoutParams.MatchParent ? parentSize : WrapSize(child, horizontal);

		/// <summary>WrapContent: the measured size of a leaf, the extent of a group's children.</summary>
		internal static int WrapSize(View v, bool horizontal)
		{
			if (!(v is ViewGroup g) || g.children.Count == 0)
			{
				v.Measure(View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified), View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
				return horizontal ? v.MeasuredWidth : v.MeasuredHeight;
			}
			var extent = 0f;
			foreach (var c in g.children.Where(c => c.Visibility != ViewStates.Gone))
			{
				var spec = horizontal ? c.LayoutParameters?.Width ?? 0 : c.LayoutParameters?.Height ?? 0;
				var size = spec >= 0 ? spec : spec == LayoutParams.WrapContent ? WrapSize(c, horizontal) : 0;
				extent = Math.Max(extent, (horizontal ? c.GetX() : c.GetY()) + size);
			}
			return (int)Math.Ceiling(extent);
		}

		public override void Draw(Canvas canvas)
		{
			if (Visibility != ViewStates.Visible) return;
			base.Draw(canvas);
			foreach (var c in children)
			{
				canvas.Save();
				canvas.ClipRect(0, 0, Width, Height);
				canvas.Translate(c.GetX() - ScrollOffsetX, c.GetY() - ScrollOffsetY);
				c.Draw(canvas);
				canvas.Restore();
			}
		}

		internal virtual int ScrollOffsetX => 0;
		internal virtual int ScrollOffsetY => 0;

		/// <summary>A down goes to the topmost visible child under it that takes it; the rest of the gesture follows it.</summary>
		public override bool DispatchTouchEvent(MotionEvent e)
		{
			if (e.ActionMasked == MotionEventActions.Down)
			{
				touchTarget = null; touchTaken = false;
				for (int i = children.Count - 1; i >= 0; i--)
				{
					var c = children[i];
					float x = e.GetX() + ScrollOffsetX - c.GetX(), y = e.GetY() + ScrollOffsetY - c.GetY();
					if (c.Visibility != ViewStates.Visible || x < 0 || y < 0 || x >= c.Width || y >= c.Height) continue;
					if (c.DispatchTouchEvent(e.Offset(e.GetX() - x, e.GetY() - y))) { touchTarget = c; touchTaken = true; return true; }
				}
				return touchTaken = base.DispatchTouchEvent(e);
			}
			if (!touchTaken) return false;
			var result = touchTarget != null && touchTarget.Parent == this
				? touchTarget.DispatchTouchEvent(e.Offset(touchTarget.GetX() - ScrollOffsetX, touchTarget.GetY() - ScrollOffsetY))
				: base.DispatchTouchEvent(e);
			if (e.ActionMasked == MotionEventActions.Up || e.ActionMasked == MotionEventActions.Cancel) { touchTarget = null; touchTaken = false; }
			return result;
		}

		/// <summary>Takes the rest of the gesture from the child that has it (the child sees Cancel).</summary>
		internal void InterceptTouch(MotionEvent e)
		{
			if (touchTarget != null) touchTarget.DispatchTouchEvent(e.Offset(touchTarget.GetX() - ScrollOffsetX, touchTarget.GetY() - ScrollOffsetY).WithAction(MotionEventActions.Cancel));
			touchTarget = null; touchTaken = true;
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
			public override string ToString() => $"LayoutParams({Width}x{Height})";
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
		}
	}

	/// <summary>A touch in the receiving view's pixel coordinates; the host builds it with <see cref="Obtain"/>.</summary>
	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly int[] ids;
		readonly float[] xs, ys;

		public MotionEvent(MotionEventActions actionMasked, int actionIndex, int[] pointerIds, float[] xs, float[] ys)
		{
			ActionMasked = actionMasked; ActionIndex = actionIndex; ids = pointerIds; this.xs = xs; this.ys = ys;
		}
		public static MotionEvent Obtain(MotionEventActions action, float x, float y) => new MotionEvent(action, 0, new[] { 0 }, new[] { x }, new[] { y });

		public MotionEventActions ActionMasked { get; }
		public int ActionIndex { get; }
		public int PointerCount => ids.Length;
		public int GetPointerId(int pointerIndex) => ids[pointerIndex];
		public float GetX(int pointerIndex) => xs[pointerIndex];
		public float GetY(int pointerIndex) => ys[pointerIndex];
		public float GetX() => xs[0];
		public float GetY() => ys[0];

		internal MotionEvent Offset(float dx, float dy) => new MotionEvent(ActionMasked, ActionIndex, ids, xs.Select(x => x - dx).ToArray(), ys.Select(y => y - dy).ToArray());
		internal MotionEvent WithAction(MotionEventActions a) => new MotionEvent(a, 0, ids, xs, ys);
	}

	public sealed class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
		public KeyEventActions Action { get; }
		public Keycode KeyCode { get; }
	}

	public class Window : Java.Lang.Object
	{
		public WindowManagerFlags Flags { get; private set; }
		/// <summary>
		/// Always returns true and records nothing. On Android it throws once content has been set,
		/// and Flags is the only window state kept here.
		/// </summary>
		public bool RequestFeature(WindowFeatures featureId) => true;
		public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
		public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
	}

	public interface IWindowManager { Display DefaultDisplay { get; } }
	sealed class WindowManagerImpl : IWindowManager { public Display DefaultDisplay { get; } = new Display(); }

	public class Display : Java.Lang.Object
	{
		public void GetSize(Point outSize) { outSize.X = Android.App.Host.ScreenWidth; outSize.Y = Android.App.Host.ScreenHeight; }
	}

	public class Surface : Java.Lang.Object { }
}

namespace Android.Views.InputMethods
{
	[Flags] public enum HideSoftInputFlags { None = 0 }

	public class InputMethodManager : Java.Lang.Object
	{
		internal static readonly InputMethodManager Instance = new InputMethodManager();
		/// <summary>
		/// Always reports success and changes nothing, since this stub has no soft keyboard to
		/// hide.
		/// </summary>
		public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => true;
	}
}
