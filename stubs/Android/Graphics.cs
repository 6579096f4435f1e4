// A plain stand-in for the Android platform: Android.Graphics and its Drawables, handing pixels on to a 2-D graphics library.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
	public struct Color
	{
		readonly int argb;
		public Color(int argb) { this.argb = argb; }
		public Color(int r, int g, int b) : this(r, g, b, 255) { }
		public Color(int r, int g, int b, int a) { argb = (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255); }
		public byte A => (byte)(argb >> 24);
		public byte R => (byte)(argb >> 16);
		public byte G => (byte)(argb >> 8);
		public byte B => (byte)argb;
		public int ToArgb() => argb;
		public static Color Transparent => new Color(0);
		public static Color Black => new Color(0, 0, 0);
		public static Color White => new Color(255, 255, 255);
		public static Color Red => new Color(255, 0, 0);
		internal SKColor Sk => new SKColor(R, G, B, A);
		public override string ToString() => "#" + ((uint)argb).ToString("X8");
	}

	public class Point : Java.Lang.Object
	{
		public int X;
		public int Y;
	}

	public enum Format { None = 0, Rgba8888 = 1, Rgb565 = 4, A8 = 8 }

	public struct AndroidBitmapInfo
	{
		public Format Format { get; internal set; }
	}

	/// <summary>Pixels of a 2-D library bitmap; ARGB_8888 is kept as RGBA bytes, as Android keeps it.</summary>
	public sealed class Bitmap : Java.Lang.Object
	{
		internal SKBitmap Sk;
		internal Bitmap(SKBitmap sk) { Sk = sk; }

		/// <summary>The asset it was decoded from (file name without extension), for the host to show; null otherwise.</summary>
		public string Name { get; internal set; }

		public int Width => Sk?.Width ?? 0;
		public int Height => Sk?.Height ?? 0;
		public bool HasAlpha => Sk != null && Sk.AlphaType != SKAlphaType.Opaque;
		public bool IsRecycled => Sk == null;
		public void Recycle() { Sk?.Dispose(); Sk = null; }

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			using var data = Sk.Encode(format.Sk, quality);
			if (data == null) return false;
			data.SaveTo(stream);
			return true;
		}

		/// <summary>
		/// isMutable is ignored here, so every copy can be drawn on through a Canvas, while Android
		/// returns an immutable bitmap for false and a Canvas over it throws.
		/// </summary>
		public Bitmap Copy(Config config, bool isMutable)
		{
			var copy = new SKBitmap(new SKImageInfo(Width, Height, config.Sk, config == Config.Argb8888 ? SKAlphaType.Premul : Sk.AlphaType));
			using (var c = new SKCanvas(copy)) { c.Clear(); c.DrawBitmap(Sk, 0, 0); }
			return new Bitmap(copy);
		}

		/// <summary>
		/// There is no size check in this stub, while Android throws IllegalArgumentException when
		/// width or height is zero or less.
		/// </summary>
		public static Bitmap CreateBitmap(int width, int height, Config config)
		{
			var sk = new SKBitmap(new SKImageInfo(width, height, config.Sk, config == Config.Rgb565 ? SKAlphaType.Opaque : SKAlphaType.Premul));
			sk.Erase(SKColors.Transparent);
			return new Bitmap(sk);
		}

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			var sk = new SKBitmap(new SKImageInfo(dstWidth, dstHeight, src.Sk.ColorType, src.Sk.AlphaType));
			src.Sk.ScalePixels(sk, filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest));
			return new Bitmap(sk);
		}

		public sealed class Config : Java.Lang.Object
		{
			internal readonly SKColorType Sk;
			Config(SKColorType sk) { Sk = sk; }
			public static readonly Config Alpha8 = new Config(SKColorType.Alpha8);
			public static readonly Config Rgb565 = new Config(SKColorType.Rgb565);
			public static readonly Config Argb8888 = new Config(SKColorType.Rgba8888);
		}

		public sealed class CompressFormat : Java.Lang.Object
		{
			internal readonly SKEncodedImageFormat Sk;
			CompressFormat(SKEncodedImageFormat sk) { Sk = sk; }
			public static readonly CompressFormat Jpeg = new CompressFormat(SKEncodedImageFormat.Jpeg);
			public static readonly CompressFormat Png = new CompressFormat(SKEncodedImageFormat.Png);
		}
	}

	public static class AndroidBitmap
	{
		public static AndroidBitmapInfo GetBitmapInfo(this Bitmap bitmap) => new AndroidBitmapInfo
		{
			Format = bitmap.Sk.ColorType switch { SKColorType.Rgba8888 => Format.Rgba8888, SKColorType.Rgb565 => Format.Rgb565, SKColorType.Alpha8 => Format.A8, _ => Format.None },
		};
		public static IntPtr LockPixels(this Bitmap bitmap) => bitmap.Sk.GetPixels();
		/// <summary>
		/// This does nothing in this stub, because LockPixels takes no lock. On Android,
		/// unlockPixels releases the lock that lockPixels took.
		/// </summary>
		public static void UnlockPixels(this Bitmap bitmap) { }
	}

	/// <summary>Decodes PNG, JPEG, GIF, WebP, BMP; null for bytes that are not an image.</summary>
	public static class BitmapFactory
	{
		/// <summary>The picture asset last opened on this thread, named on the next bitmap decoded on it.</summary>
		[ThreadStatic] internal static string OpenedAsset;

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);
		public static Bitmap DecodeStream(Stream stream)
		{
			using var ms = new MemoryStream();
			stream.CopyTo(ms);
			return DecodeByteArray(ms.GetBuffer(), 0, (int)ms.Length, null);
		}
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
		{
			if (data == null || length <= 0) return null;
			using var skData = SKData.CreateCopy(new ReadOnlySpan<byte>(data, offset, length));
			using var codec = SKCodec.Create(skData);
			if (codec == null) return null;
			var opaque = codec.Info.AlphaType == SKAlphaType.Opaque;
			var type = opaque && opts?.InPreferredConfig == Bitmap.Config.Rgb565 ? SKColorType.Rgb565 : SKColorType.Rgba8888;
			var sk = SKBitmap.Decode(codec, codec.Info.WithColorType(type).WithAlphaType(opaque ? SKAlphaType.Opaque : SKAlphaType.Premul));
			var name = OpenedAsset;
			OpenedAsset = null;
			return sk == null ? null : new Bitmap(sk) { Name = name };
		}

		public class Options : Java.Lang.Object
		{
			public Bitmap.Config InPreferredConfig { get; set; }
			/// <summary>
			/// Stored but never read: every decoded bitmap can be drawn on, while Android decodes
			/// an immutable bitmap unless this is set.
			/// </summary>
			public bool InMutable { get; set; }
		}
	}

	public class Canvas : Java.Lang.Object
	{
		internal readonly SKCanvas Sk;
		public Canvas(Bitmap bitmap) { Sk = new SKCanvas(bitmap.Sk); }
		public void DrawText(string text, float x, float y, Paint paint) { Sk.DrawText(text, x, y, paint.Font, paint.Sk); Sk.Flush(); }
		public void DrawRect(float left, float top, float right, float bottom, Paint paint) { Sk.DrawRect(SKRect.Create(left, top, right - left, bottom - top), paint.Sk); Sk.Flush(); }
		public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint) { Sk.DrawLine(startX, startY, stopX, stopY, paint.Sk); Sk.Flush(); }
		public void DrawColor(Color color) { using var p = new SKPaint { Color = color.Sk }; Sk.DrawPaint(p); }
		public void DrawPath(Path path, Paint paint) { Sk.DrawPath(path.Sk, paint.Sk); Sk.Flush(); }
		public void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint)
		{
			using var img = SKImage.FromBitmap(bitmap.Sk);
			var s = src == null ? SKRect.Create(bitmap.Width, bitmap.Height) : new SKRect(src.Left, src.Top, src.Right, src.Bottom);
			Sk.DrawImage(img, s, new SKRect(dst.Left, dst.Top, dst.Right, dst.Bottom), new SKSamplingOptions(SKFilterMode.Linear), paint?.Sk);
			Sk.Flush();
		}
		public void Scale(float sx, float sy) => Sk.Scale(sx, sy);
		internal void DrawBitmap(Bitmap b, float x, float y, float w, float h) => DrawBitmap(b, null, new RectF(x, y, x + w, y + h), null);
		internal void Save() => Sk.Save();
		internal void Restore() => Sk.Restore();
		internal void Translate(float dx, float dy) => Sk.Translate(dx, dy);
		internal void ClipRect(float l, float t, float r, float b) => Sk.ClipRect(new SKRect(l, t, r, b));
		protected override void Dispose(bool disposing) => Sk.Dispose();
	}

	public class Paint : Java.Lang.Object
	{
		internal readonly SKPaint Sk = new SKPaint();
		internal readonly SKFont Font = new SKFont(SKTypeface.Default, 12);
		public Color Color { get => new Color((int)(uint)Sk.Color); set => Sk.Color = value.Sk; }
		/// <summary>In pixels.</summary>
		public float TextSize { get => Font.Size; set => Font.Size = value; }
		public bool AntiAlias { get => Sk.IsAntialias; set { Sk.IsAntialias = value; Font.Edging = value ? SKFontEdging.Antialias : SKFontEdging.Alias; } }
		/// <summary>
		/// Stored but never read: Canvas.DrawBitmap always samples linearly here, while on Android
		/// this flag chooses between filtered and unfiltered bitmap drawing.
		/// </summary>
		public bool FilterBitmap { get; set; }
		public float StrokeWidth { get => Sk.StrokeWidth; set => Sk.StrokeWidth = value; }
		public void SetStyle(Style style) => Sk.Style = style.Sk;
		/// <summary>The font's advance; if no font is installed, 0.55 × size per character.</summary>
		public float MeasureText(string text)
		{
			if (string.IsNullOrEmpty(text)) return 0;
			var w = Font.MeasureText(text);
			return w > 0 ? w : 0.55f * TextSize * text.Length;
		}
		public float Descent() => Font.Metrics.Descent;
		public float Ascent() => Font.Metrics.Ascent;
		internal float FontSpacing => Font.Spacing > 0 ? Font.Spacing : 1.17f * TextSize;

		public sealed class Style : Java.Lang.Object
		{
			internal readonly SKPaintStyle Sk;
			Style(SKPaintStyle sk) { Sk = sk; }
			public static readonly Style Stroke = new Style(SKPaintStyle.Stroke);
		}
	}

	/// <summary>A 2-D affine matrix (the GL path maps points with it).</summary>
	public class Matrix : Java.Lang.Object
	{
		float sx = 1, kx, tx, ky, sy = 1, ty;
		public void SetScale(float sx, float sy) { this.sx = sx; this.sy = sy; kx = ky = tx = ty = 0; }
		public bool PostTranslate(float dx, float dy) { tx += dx; ty += dy; return true; }
		public bool PostScale(float sx, float sy) { this.sx *= sx; kx *= sx; tx *= sx; ky *= sy; this.sy *= sy; ty *= sy; return true; }
		public void MapPoints(float[] pts)
		{
			for (int i = 0; i + 1 < pts.Length; i += 2)
			{
				float x = pts[i], y = pts[i + 1];
				pts[i] = sx * x + kx * y + tx;
				pts[i + 1] = ky * x + sy * y + ty;
			}
		}
	}

	public class Path : Java.Lang.Object
	{
		internal readonly SKPath Sk = new SKPath();
		public void MoveTo(float x, float y) => Sk.MoveTo(x, y);
		public void LineTo(float x, float y) => Sk.LineTo(x, y);
		public void Close() => Sk.Close();
	}

	public sealed class Rect : Java.Lang.Object
	{
		public int Left, Top, Right, Bottom;
		public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
	}

	public sealed class RectF : Java.Lang.Object
	{
		public float Left, Top, Right, Bottom;
		public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
	}
	public class Typeface : Java.Lang.Object { }
	public enum TypefaceStyle { Normal = 0, Bold = 1 }

	public class PorterDuff : Java.Lang.Object
	{
		public sealed class Mode : Java.Lang.Object
		{
			Mode() { }
			public static readonly Mode Multiply = new Mode();
		}
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object { }

	public class BitmapDrawable : Drawable
	{
		/// <summary>Takes an object, as the app passes one (a Bitmap, or null).</summary>
		public BitmapDrawable(object bitmap) { Bitmap = bitmap as Bitmap; }
		public Bitmap Bitmap { get; }
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Color color) { Color = color; }
		public Color Color { get; }
	}

	public class GradientDrawable : Drawable
	{
		internal int Argb;
		public float CornerRadius { get; private set; }
		public void SetColor(int argb) => Argb = argb;
		public void SetCornerRadius(float radius) => CornerRadius = radius;
	}
}
