using System.Collections.Generic;
using System.Linq;

namespace System.Drawing
{
	/// <summary>
	/// Closed figures, each a polygon; curves are kept as short lines
	/// </summary>
	public class GraphicsPath
	{
		readonly List<List<PointF>> figures = new List<List<PointF>> { new List<PointF>() };

		public IEnumerable<PointF[]> Figures => figures.Where(it => it.Count > 0).Select(it => it.ToArray());

		/// <summary>
		/// Adds to the current figure the arc of the ellipse in the rectangle; angles in degrees,
		/// clockwise from the x axis
		/// </summary>
		public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle)
		{
			var figure = figures[figures.Count - 1];
			var steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweepAngle) / 10));
			for (var i = 0; i <= steps; i++)
			{
				var a = (startAngle + sweepAngle * i / steps) * Math.PI / 180;
				figure.Add(new PointF(x + width / 2 * (1 + (float)Math.Cos(a)), y + height / 2 * (1 + (float)Math.Sin(a))));
			}
		}

		public void AddEllipse(float x, float y, float width, float height)
		{
			CloseFigure();
			AddArc(x, y, width, height, 0, 360);
			CloseFigure();
		}

		/// <summary>
		/// Adds the points as a closed figure of their own
		/// </summary>
		public void AddPolygon(PointF[] points)
		{
			CloseFigure();
			figures[figures.Count - 1].AddRange(points);
			CloseFigure();
		}

		/// <summary>
		/// Ends the current figure; what is added next starts a new one
		/// </summary>
		public void CloseFigure()
		{
			if (figures[figures.Count - 1].Count > 0)
				figures.Add(new List<PointF>());
		}
	}
}
