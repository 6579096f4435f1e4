/*
 * Wraps another Graphics and moves everything drawn through it by a fixed offset (ox, oy) before
 * forwarding the call, so drawing code can work in local coordinates. Only the overridden calls
 * are translated, and sizes, widths and heights pass through unchanged.
 */
using System.Drawing;
using System.Linq;

namespace PelraNia
{
    internal class SNShiftGraphics : Graphics
    {
        private readonly Graphics g;
        private readonly float ox;
        private readonly float oy;
        public SNShiftGraphics(Graphics g, float ox, float oy)
        {
            this.g = g;
            this.ox = ox;
            this.oy = oy;
        }
        
        public override void DrawImage(Image image, RectangleF destRect, RectangleF srcRect, GraphicsUnit srcUnit)
        {
            // destRect is a struct passed by value, so offsetting it leaves the caller's rectangle
            // untouched. srcRect is not shifted because it addresses the source image.
            destRect.Offset(ox, oy);
            g.DrawImage(image, destRect, srcRect, srcUnit);
        }

        public override void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
        {
            // Both endpoints move by the offset. With ox 10 and oy 5, a line from (0,0) to (20,0)
            // lands at (10,5) to (30,5).
            g.DrawLine(pen, x1 + ox, y1 + oy, x2 + ox, y2 + oy);
        }

        public override void DrawPath(Pen pen, GraphicsPath path)
        {
            g.DrawPath(pen, Shift(path));
        }

        public override void DrawString(string s, Font font, Brush brush, float x, float y)
        {
            g.DrawString(s, font, brush, x + ox, y + oy);
        }

        public override void FillPath(Brush brush, GraphicsPath path)
        {
            g.FillPath(brush, Shift(path));
        }

        /// <summary>
        /// A copy of the path with each point moved by the offset.
        /// </summary>
        private GraphicsPath Shift(GraphicsPath path)
        {
            var shifted = new GraphicsPath();
            // Every figure is re-added as a polygon of shifted points, and the caller's path is
            // not modified.
            foreach (var figure in path.Figures)
                shifted.AddPolygon(figure.Select(it => new PointF(it.X + ox, it.Y + oy)).ToArray());
            return shifted;
        }

        public override void FillRectangle(Brush brush, float x, float y, float width, float height)
        {
            g.FillRectangle(brush, x + ox, y + oy, width, height);
        }
    }
}
