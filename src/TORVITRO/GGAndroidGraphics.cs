/*
 * Implements Graphics on an Android Canvas. Every call turns the System.Drawing pen, brush, path
 * or rectangle into a new Android Paint, Path or Rect and draws at once, so nothing is held back
 * and Flush keeps its empty base. The constructor scales the canvas by the screen density, so
 * coordinates passed afterwards are in density-independent units.
 */
using System.Drawing;
using Android.Graphics;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using Image = System.Drawing.Image;
using RectangleF = System.Drawing.RectangleF;

namespace TORVITRO
{
	/// <summary>
	/// Draws on an Android canvas, in view units (the canvas is scaled by the density)
	/// </summary>
	public class GGAndroidGraphics : Graphics
	{
		readonly Canvas canvas;

		public GGAndroidGraphics(Canvas canvas)
		{
			this.canvas = canvas;
			var density = GGDirector.Instance.Density;
			// Scale multiplies the current matrix, so each canvas takes one instance. At density
			// 2, x = 10 lands on pixel 20, and a second instance on the same canvas would put it
			// at 40.
			canvas.Scale(density, density);
		}

		static Paint Fill(Brush brush)
		{
			return new Paint { Color = brush.GetColor(Color.Black).GetAndroidColor(), AntiAlias = true };
		}

		static Paint Stroke(Pen pen)
		{
			var paint = new Paint { Color = pen.Color.GetAndroidColor(), StrokeWidth = pen.Width, AntiAlias = true };
			paint.SetStyle(Paint.Style.Stroke);
			return paint;
		}

		static Path ToPath(GraphicsPath path)
		{
			var result = new Path();
			foreach (var figure in path.Figures)
			{
				// Each figure becomes a closed subpath starting at its first point, so open
				// figures are drawn closed; a figure with no points throws at figure[0].
				result.MoveTo(figure[0].X, figure[0].Y);
				for (var i = 1; i < figure.Length; i++)
					result.LineTo(figure[i].X, figure[i].Y);
				result.Close();
			}
			return result;
		}

		public override void DrawImage(Image image, RectangleF destRect, RectangleF srcRect, GraphicsUnit srcUnit)
		{
			// Rect takes right and bottom, not sizes, and the source edges are truncated to whole
			// pixels, so 12.8 becomes 12.
			var src = new Rect((int)srcRect.Left, (int)srcRect.Top, (int)srcRect.Right, (int)srcRect.Bottom);
			canvas.DrawBitmap(image.AndroidBitmap, src, new RectF(destRect.Left, destRect.Top, destRect.Right, destRect.Bottom), null);
		}

		public override void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
		{
			canvas.DrawLine(x1, y1, x2, y2, Stroke(pen));
		}

		public override void DrawPath(Pen pen, GraphicsPath path)
		{
			canvas.DrawPath(ToPath(path), Stroke(pen));
		}

		/// <summary>
		/// y is the top of the text, as in System.Drawing; the canvas takes the baseline
		/// </summary>
		public override void DrawString(string s, Font font, Brush brush, float x, float y)
		{
			var paint = Fill(brush);
			paint.TextSize = font.Size;
			// Ascent is negative, so subtracting it moves the baseline below the top: at y = 10
			// with an ascent of -15, the baseline is at 25.
			canvas.DrawText(s, x, y - paint.Ascent(), paint);
		}

		public override void FillPath(Brush brush, GraphicsPath path)
		{
			canvas.DrawPath(ToPath(path), Fill(brush));
		}

		public override void FillRectangle(Brush brush, float x, float y, float width, float height)
		{
			canvas.DrawRect(x, y, x + width, y + height, Fill(brush));
		}
	}
}
