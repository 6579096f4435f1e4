/*
 * Wraps an Android ImageView as a GGView that shows an image from a GGImageSource, scaled by one
 * of three modes and tinted by a multiply color filter. Setting ImageSource loads the image
 * synchronously or asynchronously, depending on the source. The loaded bitmap then replaces the
 * shown one, and its pixel size is published through ContentSize. When the view's disposables run,
 * the image is cleared through the same path.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using System;
using System.Drawing;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.OS;
using Android.Views;
using Color = System.Drawing.Color;
using System.Reactive.Subjects;
using AViews = Android.Views;

namespace TORVITRO {
	public class GGImageView : GGView {

		#region Fields

		readonly ImageView _view;

		ScaleTypes _scaleType = ScaleTypes.FitInside;

		public enum ScaleTypes { Fit, FitInside, FitOutside }

		Color tintColor = Color.White;

		/// <summary>
		/// A BehaviorSubject, so a new ContentSize subscriber gets the current size at once. It
		/// starts at 0x0 and becomes Size.Empty when the image is cleared.
		/// </summary>
		readonly BehaviorSubject<Size> contentSize = new BehaviorSubject<Size>(new Size(0, 0));

		#endregion

		GGImageView(Color tintColor, float width, float height) : base(width, height) {
			this.tintColor = tintColor;

			_view = new ImageView(Context);
			UpdateScaleType();
			UpdateTintColor();

			// Clears the image when the view's disposables run, through the same path as setting a
			// null ImageSource.
			Disposables.Add(System.Reactive.Disposables.Disposable.Create(()=>{
				ImageSource = null;
			}));
		}

		public GGImageView(string name, float width, float height) : this(Color.White, width, height) {
			ImageSource = name;
		}

		public GGImageView(float width, float height) : this(Color.White, width, height) { }

		#region Create NativeView

		//Android specific code
		protected override Android.Views.View CreateAndroidView() { return _view; }
		#endregion

		#region Image Content Management

		/// <summary>
		/// null images are allowed
		/// </summary>
		private void SetNativeImage(object bmp) {
			// Anything that is not an Android Bitmap is treated as no image.
			SetAndroidBitmap(bmp as Android.Graphics.Bitmap);
		}

		void SetAndroidBitmap(Android.Graphics.Bitmap bmp) {
			GGDebug.Validate();
			// Earlier images on the native view are cleaned up before the new bitmap is set.
			GGAndroid.CleanupImages(NativeView);
			_view.SetImageBitmap(bmp);
			contentSize.OnNext(bmp != null ? new Size(bmp.Width, bmp.Height) : System.Drawing.Size.Empty);
		}
		#endregion

		#region UpdateTintColor

		void UpdateTintColor() {
			// Multiply leaves the image unchanged with the default white tint. Other colors scale
			// each channel, e.g. a pure red tint keeps only the red channel.
			_view.SetColorFilter(GGUtils_Shared.GetAndroidColor(tintColor), Android.Graphics.PorterDuff.Mode.Multiply);
		}

		#endregion
		#region UpdateScaleType

		/// <summary>
		/// FitInside shows the whole image with empty margins, FitOutside fills the view and crops,
		/// and Fit stretches both axes without keeping the aspect ratio.
		/// </summary>
		void UpdateScaleType() {
			if (_view != null) {
				if (ScaleType == ScaleTypes.FitInside) _view.SetScaleType(ImageView.ScaleType.FitCenter);
				if (ScaleType == ScaleTypes.FitOutside) _view.SetScaleType(ImageView.ScaleType.CenterCrop);
				if (ScaleType == ScaleTypes.Fit) _view.SetScaleType(ImageView.ScaleType.FitXy);
			}
		}
		#endregion

		#region ImageSource
		/// <summary>
		/// Can be null
		/// </summary>
		public GGImageSource ImageSource {
			set { SetImageSource(value); }
		}
		/// <summary>
		/// async void, so callers cannot wait for the image. With async sources, whichever load
		/// finishes last decides the shown image, and failures are only logged.
		/// </summary>
		async void SetImageSource(GGImageSource value) { try {
			if (value == null) {
				SetNativeImage(null);
			} else {
				if(value.IsAsync) {
					SetNativeImage(await value.GetImageAsync());
				} else {
					SetNativeImage(value.GetImage());
				}
			}
		} catch (Exception ex) { GGDebug.LogException(ex, GGDebug.Categories.Application); } }
		#endregion


		#region Properties

		public ScaleTypes ScaleType {
			get { return _scaleType; }
			set { if (_scaleType != value) { _scaleType = value; UpdateScaleType(); } }
		}

		public Color TintColor {
			get { return tintColor; }
			set { tintColor = value; UpdateTintColor(); }
		}

		public IObservable<Size> ContentSize {
			get { return contentSize; }
		}
		#endregion
	}
}
