/*
 * Wraps a single-line Android EditText as a GGView with a transparent background and no padding.
 * Most properties keep a backing field and push it straight to the widget, while the input type
 * and alignment are worked out from several fields together. Edits reach the TextChanged delegate
 * as plain strings, and TryHideKeyboard drops focus and closes the soft keyboard.
 */
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Java.Lang;
using System;
using System.Drawing;
using Object = Java.Lang.Object;
using Color = System.Drawing.Color;

namespace TORVITRO {
	public class GGTextInputView : GGView {
		#region Fields

		EditText _view;

		/// <summary>
		/// Text has no backing field; it reads and writes the widget directly.
		/// </summary>
		public string Text {
			get { return _view.Text; }
			set { _view.Text = value; }
		}

		/// <summary>
		/// Default 20. UpdateTextSize applies it with the Dip unit, so it keeps the same physical
		/// size on every screen density.
		/// </summary>
		public float _textSize = 20;
		/// <summary>
		/// DP
		/// </summary>
		public float TextSize {
			get { return _textSize; }
			set { if (_textSize != value) { _textSize = value; UpdateTextSize(); } }
		}

		/// <summary>
		/// -1 means left alignment. UpdateTextAlign has the sign rules.
		/// </summary>
		int _textAlign = -1;
		public int TextAlign {
			get { return _textAlign; }
			set { _textAlign = value; UpdateTextAlign(); }
		}

		public int _textLineAlign = 0;
		public int TextLineAlign {
			get { return _textLineAlign; }
			set { _textLineAlign = value; UpdateTextAlign(); }
		}

		Color _textColor = Color.Black;
		public Color TextColor {
			get { return _textColor; }
			// Built from RGB only, so alpha is dropped and text set here is drawn opaque. The
			// constructor uses the shared converter instead.
			set { _textColor = value; _view.SetTextColor(new Android.Graphics.Color(TextColor.R, TextColor.G, TextColor.B)); }
		}

		bool _isPhoneNumber = false;
		public bool IsPhoneNumber {
			get { return _isPhoneNumber; }
			set { _isPhoneNumber = value; UpdateInputType(); }
		}

		bool _isPassword = false;
		public bool IsPassword {
			get { return _isPassword; }
			set { _isPassword = value; UpdateInputType(); }
		}

		bool _isEMail = false;
		public bool IsEMail {
			get { return _isEMail; }
			set { _isEMail = value; UpdateInputType(); }
		}

		/// <summary>
		/// True, as the native view starts enabled.
		/// </summary>
		bool _enabled = true;
		public bool Enabled {
			get { return _enabled; }
			set { _enabled = value; _view.Enabled = value; }
		}

		string _hint;
		public string Hint {
			get { return _hint; }
			set { _hint = value; _view.Hint = _hint; }
		}

		Color _hintColor;
		public Color HintColor {
			get { return _hintColor; }
			set { _hintColor = value; _view.SetHintTextColor(GGUtils_Shared.GetAndroidColor(_hintColor)); }
		}
		#endregion

		#region Constructors

		public GGTextInputView(string text, string hint, float width, float height) : base(width, height) {
			_view = new EditText(Context);
			_view.SetMaxLines(1);
			// Applies the plain text class before Text is set, since all input-type flags start
			// false.
			UpdateInputType();
			Text = text;

			_view.SetTextColor(GGUtils_Shared.GetAndroidColor(TextColor));

			try {
			} catch (System.Exception ex) { GGDebug.LogException(ex, GGDebug.Categories.Application); }
			// A null text from the event is passed on as an empty string. The delegate is read on
			// each change, so it can be set after construction.
			_view.TextChanged += (s, e) => {
				if(TextChanged != null) {
					TextChanged(e.Text?.ToString() ?? "");
				}
			};
			Hint = hint;
			_view.SafeSetBackground(new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Transparent), Android.Graphics.Color.Transparent);
			_view.SetPadding(0, 0, 0, 0);

			UpdateTextSize();
			UpdateTextAlign();
			// Places the cursor after the initial text, which is why Text has to be set first.
			_view.SetSelection(Text.Length);
		}
		#endregion
		#region Create NativeView

		//Android specific code
		protected override Android.Views.View CreateAndroidView() { return _view; }
		#endregion
		#region inputType

		/// <summary>
		/// Only one type applies, checked in the order phone, password, email. With IsPassword and
		/// IsEMail both true, the field becomes a password.
		/// </summary>
		void UpdateInputType() {
			if (_isPhoneNumber) _view.InputType = Android.Text.InputTypes.ClassPhone;
			else if (_isPassword) _view.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;
			else if (_isEMail) _view.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationEmailAddress;
			else _view.InputType = Android.Text.InputTypes.ClassText;
		}
		#endregion
		#region Text Align

		/// <summary>
		/// A negative, zero or positive TextAlign gives Left, Center or Right. A negative
		/// TextLineAlign gives Bottom, zero gives CenterVertical and a positive one gives Top. The
		/// defaults -1 and 0 give Left | CenterVertical.
		/// </summary>
		void UpdateTextAlign() {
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

		#region UpdateTextSize

		void UpdateTextSize() {
			_view.SetTextSize(Android.Util.ComplexUnitType.Dip, TextSize);
		}
		#endregion

		#region Hide Keyboard

		/// <summary>
		/// Drops focus, then asks the input method service to hide the keyboard for this view's
		/// window. Any exception is logged rather than thrown.
		/// </summary>
		public void TryHideKeyboard() { try {
			_view.ClearFocus();
			Android.Content.Context ctx = _view.Context;
			InputMethodManager inputManager = (InputMethodManager)ctx.GetSystemService(Android.Content.Context.InputMethodService);
			inputManager.HideSoftInputFromWindow(_view.WindowToken, 0);
		} catch (System.Exception ex) { GGDebug.LogException(ex, GGDebug.Categories.Application); } }
		#endregion

		/// <summary>
		/// A public delegate field, so assigning with = replaces any earlier handler.
		/// </summary>
		public System.Action<string> TextChanged;
	}
}
