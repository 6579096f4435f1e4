/*
 * Sizes a root GGView to the screen in density-independent units, minus the status bar height.
 * OnEnter and OnExit track whether it is currently displayed.
 */
using Android.OS;
using Android.Views;
using System;
using Debug = System.Diagnostics.Debug;

namespace TORVITRO {
	public class GGRootView : GGView {

		#region Root

		/// <summary>
		/// UpdateSizeFromScreen at once replaces the size passed to the base constructor.
		/// </summary>
		public GGRootView() : base(301, 301) { UpdateSizeFromScreen(); }

		public void UpdateSizeFromScreen() {
			IsRootNativeView = true;

			var density = GGDirector.Instance.Density;
			var display = GGDirector.Instance.Activity.WindowManager.DefaultDisplay;
			var size = new Android.Graphics.Point();
			display.GetSize(size);

			// Pixels are divided by density, e.g. 1080 px at density 3 gives 360.
			float displayWidth = size.X / density;
			float displayHeight = size.Y / density;
			// The status bar height is looked up by resource name. If it is missing, result stays
			// 0 and nothing is subtracted.
			try { int result = 0;
				int resourceId = GGDirector.Instance.Activity.Resources.GetIdentifier("status_bar_height", "dimen", "android");
				if (resourceId > 0) {
					result = GGDirector.Instance.Activity.Resources.GetDimensionPixelSize(resourceId);
				}
				displayHeight -= (result / density);
			} catch (Exception ex) { GGDebug.LogException(ex, GGDebug.Categories.Application); }

			GGDebug.Trace("Display", displayWidth, displayHeight);
			SetSize(displayWidth, displayHeight);
		}

		/// <summary>
		/// Each method asserts the opposite display state, so OnEnter and OnExit are expected to
		/// alternate.
		/// </summary>
		public virtual void OnEnter() { GGDebug.Assert(!IsDisplay); IsDisplay = true; }
		public virtual void OnExit() { GGDebug.Assert(IsDisplay); IsDisplay = false; }
        
		#endregion
	}
}
