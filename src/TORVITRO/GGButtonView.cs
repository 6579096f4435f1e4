/*
 * Wraps an Android Button as a GGView with a transparent background and no padding. Text, size,
 * alignment and color live in fields, and the property setters push them to the native widget
 * through the Update methods. The constructor creates the widget before it calls those methods. A
 * click runs the assignable Action and then briefly darkens the background as tap feedback,
 * logging any exception instead of letting it leave the handler.
 */
using Android.Widget;
using System;
using System.Drawing;
using System.Reactive.Disposables;
using System.Reactive.Threading.Tasks;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace TORVITRO {
	public class GGButtonView : GGView {

		#region Fields

		Button _view;

		string _text = "";
		public string Text {
			get { return _text; }
			set { if (_text != value) { _text = value; UpdateText(); } }
		}

		void UpdateText() {
			if (_view != null) _view.Text = _text;
		}

		float _textSize = 20;
		public float TextSize {
			get { return _textSize; }
			set { _textSize = value; UpdateTextSize(); }
		}

		void UpdateTextSize() {
			_view.SetTextSize(Android.Util.ComplexUnitType.Dip, TextSize);
		}

		int _textAlign = 0;
		public int TextAlign {
			get { return _textAlign; }
			set { if (_textAlign != value) { _textAlign = value; UpdateGravity(); } }
		}

		int _textLineAlign = 0;
		public int TextLineAlign {
			get { return _textLineAlign; }
			set { if (_textLineAlign != value) { _textLineAlign = value; UpdateGravity(); } }
		}

		Color _textColor = Color.FromArgb(0, 128, 255);
		public Color TextColor {
			get { return _textColor; }
			set { if (_textColor != value) { _textColor = value; UpdateTextColor(); } }
		}

		void UpdateTextColor() {
			_view.SetTextColor(GGUtils_Shared.GetAndroidColor(TextColor));
		}

		/// <summary>
		/// Maps the sign of each value. A negative, zero or positive TextAlign gives Left, Center
		/// or Right. A negative TextLineAlign gives Bottom, zero gives CenterVertical and a
		/// positive one gives Top. So TextAlign = 1 with TextLineAlign = -1 yields Right | Bottom.
		/// </summary>
		void UpdateGravity() {
			var result = Android.Views.GravityFlags.NoGravity;

			if (TextAlign < 0) result |= Android.Views.GravityFlags.Left;
			if (TextAlign == 0) result |= Android.Views.GravityFlags.Center;
			if (TextAlign > 0) result |= Android.Views.GravityFlags.Right;

			if (TextLineAlign < 0) result |= Android.Views.GravityFlags.Bottom;
			if (TextLineAlign == 0) result |= Android.Views.GravityFlags.CenterVertical;
			if (TextLineAlign > 0) result |= Android.Views.GravityFlags.Top;

			_view.Gravity = result;
		}

		#endregion

		public GGButtonView(float width, float height) : this("", width, height, null) { }

		public GGButtonView(float width, float height, Action action) : this("", width, height, action) { }

		public GGButtonView(string text, float width, float height, Action action) : base(width, height) {
			_text = text;
			Action = action;
			_view = new Button(Context);
			_view.SetBackgroundColor(Android.Graphics.Color.Transparent);
			_view.SetPadding(0, 0, 0, 0);

			// These calls come after the Button is created because UpdateTextSize, UpdateTextColor
			// and UpdateGravity use it without a null check. Each one pushes its field's current
			// value.
			UpdateText();
			UpdateTextSize();
			UpdateTextColor();
			UpdateGravity();

			// Action is read at click time, so reassigning the public field after construction
			// changes what the button does. The background flash runs even when Action is null.
			_view.Click += (s, e) => { try {
				if(Action != null) Action();
				AnimateBackground();
			} catch (Exception ex) { GGDebug.LogException(ex, GGDebug.Categories.Application); } };
		}

		/// <summary>
		/// Halves each RGB channel for 100 ms, then restores the saved color. When alpha is below
		/// 200 it is also raised by 20, so a transparent background still shows. For example, ARGB
		/// (0,200,100,50) becomes (20,100,50,25).
		/// </summary>
		async void AnimateBackground() { try {
			Color savedColor = BackgroundColor;
			if (savedColor.A < 200) BackgroundColor = Color.FromArgb(savedColor.A + 20, savedColor.R / 2, savedColor.G / 2, savedColor.B / 2);
			else BackgroundColor = Color.FromArgb(savedColor.A, savedColor.R / 2, savedColor.G / 2, savedColor.B / 2);
			await Task.Delay(100);
			BackgroundColor = savedColor;
		} catch (Exception ex) { GGDebug.LogException(ex, GGDebug.Categories.Application); } }

		#region Action

		public Action Action;

		#endregion

		#region Create NativeView

		protected override Android.Views.View CreateAndroidView() { return _view; }

		#endregion
	}
}
