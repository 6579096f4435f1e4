/*
 * Wraps an Android Switch as a 120 by 50 GGView that keeps its own copy of the checked state. A
 * user toggle updates that copy and calls the optional callback. Setting IsChecked from code
 * updates the copy first, then sets the widget on the main thread.
 */
using Android.Widget;
using System;

namespace TORVITRO {
	public class GGSwitchView : GGView {
		#region Constants
		public const int DefaultWidth = 120;
		public const int DefaultHeight = 50;
		#endregion

		#region Constructors

		/// <summary>
		/// Two spaces serve as both the on and off labels.
		/// </summary>
		public GGSwitchView(bool state, Action<bool> onChange) : this(state, "  ", "  ", onChange) { }

		public GGSwitchView(bool state, string textOn, string textOff, Action<bool> onChange) : base(DefaultWidth, DefaultHeight) {
			_view = new Switch(GGView.Context);
			_view.TextOff = textOff;
			_view.TextOn = textOn;
			_view.Checked = state;
			_isChecked = state;

			// The cached flag follows user toggles; onChange is called only when given.
			_view.CheckedChange += (sender, e)=> {
				this._isChecked = e.IsChecked;
				if(onChange != null) onChange(e.IsChecked);
			};
		}
		#endregion

		#region Fields

		Switch _view;

		bool _isChecked = false;
		public bool IsChecked {
			get { return _isChecked; }
			// Because the copy is updated first, the CheckedChange raised by the posted change
			// finds the same value, yet onChange still runs for it.
			set { if (_isChecked != value) { _isChecked = value;
					GGDirector.Instance.PostOnMainThread(()=> {
						if (_view != null) _view.Checked = value;
					});
				}
			}
		}

		#endregion

		#region Create NativeView

		protected override Android.Views.View CreateAndroidView() { return _view; }

		#endregion
		
	}
}
