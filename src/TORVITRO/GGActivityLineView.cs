/*
 * Tints the indeterminate progress bar built by GGActivityView with one fixed colour.
 */
using Android.Content.Res;
using Android.Widget;
using AView = Android.Views.View;

namespace TORVITRO {
	/// <summary>
	/// A thin horizontal indeterminate progress line in one colour.
	/// </summary>
	public class GGActivityLineView : GGActivityView {

		readonly System.Drawing.Color color;

		public GGActivityLineView(System.Drawing.Color color, float width, float height) : base(true, width, height) {
			this.color = color;
		}

		protected override AView CreateAndroidView() {
			// The cast relies on the base view being a ProgressBar; the tint is set again each
			// time the Android view is created.
			var view = (ProgressBar)base.CreateAndroidView();
			view.IndeterminateTintList = ColorStateList.ValueOf(color.GetAndroidColor());
			return view;
		}
	}
}
