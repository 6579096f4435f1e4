namespace System.Drawing.Extensions
{
	public static class GraphicsExtensions
	{
		/// <summary>
		/// Fills the rectangle with the brush and outlines it with the pen (either may be null),
		/// each corner rounded by its own radius
		/// </summary>
		public static void RoundedRect(this Graphics g, float x, float y, float w, float h, float rTopLeft, float rTopRight, float rBottomRight, float rBottomLeft, Pen pen, Brush brush)
		{
			var path = new GraphicsPath();
			path.AddArc(x, y, 2 * rTopLeft, 2 * rTopLeft, 180, 90);
			path.AddArc(x + w - 2 * rTopRight, y, 2 * rTopRight, 2 * rTopRight, 270, 90);
			path.AddArc(x + w - 2 * rBottomRight, y + h - 2 * rBottomRight, 2 * rBottomRight, 2 * rBottomRight, 0, 90);
			path.AddArc(x, y + h - 2 * rBottomLeft, 2 * rBottomLeft, 2 * rBottomLeft, 90, 90);
			path.CloseFigure();
			if (brush != null) g.FillPath(brush, path);
			if (pen != null) g.DrawPath(pen, path);
		}
	}
}
