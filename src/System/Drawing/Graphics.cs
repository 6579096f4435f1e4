/*
 * Abstract drawing surface: subclasses supply the primitive draw and fill calls, and the rectangle
 * and ellipse helpers here are built only on those, so a subclass gets them without overriding
 * anything.
 */
namespace System.Drawing
{
	/// <summary>
	/// A surface to draw on; GGOpenglGraphics and GGAndroidGraphics implement it
	/// </summary>
	public abstract class Graphics
	{
		public abstract void DrawImage(Image image, RectangleF destRect, RectangleF srcRect, GraphicsUnit srcUnit);

		public abstract void DrawLine(Pen pen, float x1, float y1, float x2, float y2);

		public abstract void DrawPath(Pen pen, GraphicsPath path);

		public abstract void DrawString(string s, Font font, Brush brush, float x, float y);

		public abstract void FillPath(Brush brush, GraphicsPath path);

		public abstract void FillRectangle(Brush brush, float x, float y, float width, float height);

		public void FillRectangle(Brush brush, RectangleF rect)
		{
			FillRectangle(brush, rect.X, rect.Y, rect.Width, rect.Height);
		}

		public void FillEllipse(Brush brush, float x, float y, float width, float height)
		{
			// The ellipse becomes a new GraphicsPath on each call, so it looks exactly as the
			// subclass renders filled paths; DrawEllipse below does the same through DrawPath.
			var path = new GraphicsPath();
			path.AddEllipse(x, y, width, height);
			FillPath(brush, path);
		}

		public void DrawEllipse(Pen pen, float x, float y, float width, float height)
		{
			var path = new GraphicsPath();
			path.AddEllipse(x, y, width, height);
			DrawPath(pen, path);
		}

		/// <summary>
		/// Draws what is still held back
		/// </summary>
		public virtual void Flush()
		{
		}
	}
}
