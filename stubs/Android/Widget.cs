// A plain stand-in for the Android platform: Android.Widget (text, buttons, switch, image, scroll views).
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }

		public new class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	/// <summary>Keeps its text (setting it raises TextChanged) and measures it with the paint's metrics.</summary>
	public class TextView : View
	{
		string text = "";
		public TextView(Context context) : base(context) { }

		public string Text
		{
			get => text;
			set
			{
				var old = text;
				text = value ?? "";
				// Raises TextChanged only when the new text differs, unlike Android, which reports
				// a text change on every SetText call, even with the same text.
				if (old != text) TextChanged?.Invoke(this, new TextChangedEventArgs(text, 0, old.Length, text.Length));
			}
		}
		public event EventHandler<TextChangedEventArgs> TextChanged;
		public void SetText(string text, BufferType type) => Text = text;

		/// <summary>In pixels.</summary>
		public float TextSize { get; private set; } = 14 * Android.App.Host.Density;
		/// <summary>
		/// Every unit but Dip is taken as pixels in this stub, so Sp is not scaled the way Android
		/// scales it.
		/// </summary>
		public void SetTextSize(ComplexUnitType unit, float size) => TextSize = unit == ComplexUnitType.Dip ? size * Android.App.Host.Density : size;
		public GravityFlags Gravity { get; set; }
		public Color TextColor { get; private set; } = Color.Black;
		public void SetTextColor(Color color) => TextColor = color;
		public TextUtils.TruncateAt Ellipsize { get; set; }
		public void SetSingleLine(bool singleLine) => SingleLine = singleLine;
		public bool SingleLine { get; private set; }
		/// <summary>
		/// SetTypeface and SetHintTextColor do nothing in this stub, while Android applies the
		/// typeface and the hint colour.
		/// </summary>
		public void SetTypeface(Typeface tf, TypefaceStyle style) { }
		public string Hint { get; set; }
		public void SetHintTextColor(Color color) { }
		public void SetMaxLines(int maxLines) => MaxLines = maxLines;
		public int MaxLines { get; private set; } = int.MaxValue;
		public InputTypes InputType { get; set; }

		/// <summary>Width: the widest line; height: the wrapped lines times the line spacing.</summary>
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			var paint = new Paint { TextSize = TextSize };
			int avail = MeasureSpec.GetMode(widthMeasureSpec) == MeasureSpecMode.Unspecified ? int.MaxValue : MeasureSpec.GetSize(widthMeasureSpec);
			int lines = 0; float widest = 0;
			foreach (var para in text.Split('\n'))
			{
				var line = "";
				foreach (var word in para.Split(' '))
				{
					var candidate = line.Length == 0 ? word : line + " " + word;
					if (line.Length > 0 && !SingleLine && paint.MeasureText(candidate) > avail) { lines++; widest = Math.Max(widest, paint.MeasureText(line)); line = word; }
					else line = candidate;
				}
				lines++; widest = Math.Max(widest, paint.MeasureText(line));
				if (SingleLine) break;
			}
			lines = Math.Min(lines, MaxLines);
			int w = (int)Math.Ceiling(Math.Min(widest, avail)), h = (int)Math.Ceiling(lines * paint.FontSpacing);
			if (MeasureSpec.GetMode(heightMeasureSpec) != MeasureSpecMode.Unspecified) h = Math.Min(h, MeasureSpec.GetSize(heightMeasureSpec));
			SetMeasuredDimension(w, h);
		}

		/// <summary>
		/// Breaks lines only at '\n' and ignores wrapping, MaxLines and Ellipsize, while Android
		/// wraps, limits and ellipsizes the text it draws.
		/// </summary>
		protected override void OnDraw(Canvas canvas)
		{
			var paint = new Paint { TextSize = TextSize, Color = TextColor, AntiAlias = true };
			var shown = text.Length == 0 ? Hint ?? "" : (InputType & InputTypes.TextVariationPassword) != 0 ? new string('•', text.Length) : text;
			var lines = shown.Split('\n');
			var v = Gravity & (GravityFlags)0x70;
			float y = (v == GravityFlags.Bottom ? Height - lines.Length * paint.FontSpacing : v == GravityFlags.CenterVertical ? (Height - lines.Length * paint.FontSpacing) / 2 : 0) - paint.Ascent();
			foreach (var line in lines)
			{
				var h = Gravity & (GravityFlags)7;
				var w = paint.MeasureText(line);
				canvas.DrawText(line, h == GravityFlags.Right ? Width - w : h == GravityFlags.CenterHorizontal ? (Width - w) / 2 : 0, y, paint);
				y += paint.FontSpacing;
			}
		}

		public sealed class BufferType : Java.Lang.Object
		{
			BufferType() { }
			public static readonly BufferType Normal = new BufferType();
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
		public int SelectionStart { get; private set; }
		/// <summary>
		/// Takes any index without a range check, unlike Android, which throws
		/// IndexOutOfBoundsException for an index outside the text.
		/// </summary>
		public void SetSelection(int index) => SelectionStart = index;
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { Clickable = true; Gravity = GravityFlags.Center; }
	}

	public class CompoundButton : Button
	{
		bool isChecked;
		public CompoundButton(Context context) : base(context) { Click += (s, e) => Checked = !Checked; }

		/// <summary>Setting a new value raises CheckedChange, as on Android.</summary>
		public bool Checked
		{
			get => isChecked;
			set { if (isChecked == value) return; isChecked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
		}
		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }
		public string TextOn { get; set; }
		public string TextOff { get; set; }
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context) : base(context) { }
		/// <summary>
		/// Ignores attrs and defStyleAttr, unlike Android, which styles the bar from them.
		/// </summary>
		public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context) { }
		public bool Indeterminate { get; set; }
		public Android.Content.Res.ColorStateList IndeterminateTintList { get; set; }
	}

	/// <summary>Keeps its bitmap (Drawable is a BitmapDrawable of it).</summary>
	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		public Drawable Drawable { get; private set; }
		public void SetImageBitmap(Bitmap bm) => Drawable = bm == null ? null : new BitmapDrawable(bm);
		/// <summary>
		/// SetScaleType and SetColorFilter are ignored, so the picture is always drawn fitted and
		/// centred, whereas Android crops, stretches or tints it as asked.
		/// </summary>
		public void SetScaleType(ScaleType scaleType) { }
		public void SetColorFilter(Color color, PorterDuff.Mode mode) { }

		protected override void OnDraw(Canvas canvas)
		{
			if ((Drawable as BitmapDrawable)?.Bitmap is Bitmap b && !b.IsRecycled && b.Width > 0 && b.Height > 0)
			{
				var s = Math.Min((float)Width / b.Width, (float)Height / b.Height);
				float w = b.Width * s, h = b.Height * s;
				canvas.DrawBitmap(b, (Width - w) / 2, (Height - h) / 2, w, h);
			}
		}

		public sealed class ScaleType : Java.Lang.Object
		{
			ScaleType() { }
			public static readonly ScaleType FitCenter = new ScaleType();
			public static readonly ScaleType CenterCrop = new ScaleType();
			public static readonly ScaleType FitXy = new ScaleType();
		}
	}

	/// <summary>Scrolls its one child vertically: ScrollTo (clamped) and dragging both call OnScrollChanged.</summary>
	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
		internal virtual bool Horizontal => false;
		public int ScrollX { get; private set; }
		public int ScrollY { get; private set; }
		internal override int ScrollOffsetX => ScrollX;
		internal override int ScrollOffsetY => ScrollY;

		public void ScrollTo(int x, int y)
		{
			var content = GetChildAt(0);
			if (Horizontal) { x = Math.Max(0, Math.Min(x, (content?.Width ?? 0) - Width)); y = 0; }
			else { y = Math.Max(0, Math.Min(y, (content?.Height ?? 0) - Height)); x = 0; }
			if (x == ScrollX && y == ScrollY) return;
			int oldX = ScrollX, oldY = ScrollY;
			ScrollX = x; ScrollY = y;
			OnScrollChanged(x, y, oldX, oldY);
		}

		protected virtual void OnScrollChanged(int l, int t, int oldl, int oldt) { }

		internal override int ChildSize(int spec, int parentSize, View child, bool horizontal) =>
			horizontal == Horizontal && spec < 0 ? Math.Max(WrapSize(child, horizontal), spec == ViewGroup.LayoutParams.MatchParent ? parentSize : 0) : base.ChildSize(spec, parentSize, child, horizontal);

		float downX, downY; int downScroll; bool dragging;
		public override bool DispatchTouchEvent(MotionEvent e)
		{
			switch (e.ActionMasked)
			{
				case MotionEventActions.Down:
					downX = e.GetX(); downY = e.GetY(); downScroll = Horizontal ? ScrollX : ScrollY; dragging = false;
					base.DispatchTouchEvent(e);
					return true;
				case MotionEventActions.Move:
					var delta = Horizontal ? downX - e.GetX() : downY - e.GetY();
					if (!dragging && Math.Abs(delta) > 8 * Android.App.Host.Density) { dragging = true; InterceptTouch(e); }
					if (!dragging) break;
					if (Horizontal) ScrollTo(downScroll + (int)delta, 0); else ScrollTo(0, downScroll + (int)delta);
					return true;
			}
			if (dragging) { if (e.ActionMasked == MotionEventActions.Up || e.ActionMasked == MotionEventActions.Cancel) dragging = false; return true; }
			base.DispatchTouchEvent(e);
			return true;
		}
	}

	/// <summary>
	/// Derives from ScrollView in this stub, while Android's HorizontalScrollView extends
	/// FrameLayout directly, so a type test for ScrollView also matches it here.
	/// </summary>
	public class HorizontalScrollView : ScrollView
	{
		public HorizontalScrollView(Context context) : base(context) { }
		internal override bool Horizontal => true;
	}
}
