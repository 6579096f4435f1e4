using System.IO;
using TORVITRO;

namespace System.Drawing
{
	/// <summary>
	/// A decoded picture. What is added to disposables runs when the image is disposed.
	/// </summary>
	public class Image : IDisposable
	{
		public readonly GGCompositeDisposable disposables = new GGCompositeDisposable();

		public Android.Graphics.Bitmap AndroidBitmap { get; }

		public int Width => AndroidBitmap.Width;
		public int Height => AndroidBitmap.Height;

		Image(Android.Graphics.Bitmap bitmap)
		{
			AndroidBitmap = bitmap;
		}

		public static Image FromStream(Stream stream)
		{
			return new Image(Android.Graphics.BitmapFactory.DecodeStream(stream));
		}

		public void Dispose()
		{
			disposables.Dispose();
		}
	}
}
