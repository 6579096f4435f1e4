/*
 * Wraps an Android ProgressBar as a GGView. The constructor builds either a horizontal bar or the
 * default spinner, and CreateAndroidView hands that prebuilt widget to the base class.
 */
using Android.App;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using AView = Android.Views.View;

namespace TORVITRO {
	public class GGActivityView : GGView {

		#region Fields

		ProgressBar _view;
		bool Linear;

		#endregion


		#region Constructors

		public GGActivityView(bool linear, float width, float height) : base(width, height) {
			Linear = linear;
			if (Linear) {
				_view = new ProgressBar(Context, null,
					Android.Resource.Attribute.ProgressBarStyleHorizontal);
				// The horizontal style shows a fixed fill unless made indeterminate, so the bar
				// animates without any progress value.
				_view.Indeterminate = true;
			} else {
				_view = new ProgressBar(Context);
			}
		}

		#endregion

		protected override AView CreateAndroidView() {
			return _view;
		}

	}
}
