/*
 * Polygon editor that keeps points in normalized 0..1 coordinates over a frame of the given
 * aspect, drawn letterboxed and centered in the view. The count constructor makes an editable
 * regular polygon; the points constructor copies the given points and is read-only. On touch down
 * the nearest vertex is picked, or all vertices if the centroid is nearer. Dragging moves the
 * picked points by the finger's delta, clamped to 0..1, and release clears the pick. PointToScreen
 * and ScreenToPoint apply the same letterbox mapping in opposite directions, for drawing and for
 * touches.
 */
using System;
using System.Drawing;
using System.Linq;
using TORVITRO;
using static AKMonad;

namespace PelraNia
{
    internal class SNPolygonToolView : GGCustomView
    {
        private readonly int handleSize = 50;

        private readonly Pen pen, penReadonly;
        private readonly Brush pointBrush, selectedPointBrush;

        public readonly int frameWidth, frameHeight;

        /// <summary>
        /// Indices of the points moved by the current drag; empty when nothing is held.
        /// </summary>
        private readonly System.Collections.Generic.List<int> selected = new System.Collections.Generic.List<int>();
        private readonly bool IsReadonly;

        public PointF[] Points { get; private set; }

        public SNPolygonToolView(int count, float w, float h, int frameWidth, int frameHeight, Color baseColor) : base(w, h, true)
        {
            this.pen = new Pen(baseColor, 3);
            this.penReadonly = new Pen(baseColor, 2);
            this.pointBrush = new SolidBrush(Color.FromArgb(63, baseColor));
            this.selectedPointBrush = new SolidBrush(Color.FromArgb(95, baseColor));

            // Floors of 16 and 9 keep the frame dimensions above zero for the divisions in the
            // mapping.
            this.frameWidth = Math.Max(16, frameWidth);
            this.frameHeight = Math.Max(9, frameHeight);

            this.IsReadonly = false;

            Points = new PointF[count];

            for (int i = 0; i < Points.Length; i++)
            {
                // Vertices lie on a circle of radius 0.5 around (0.5, 0.5), starting at -45
                // degrees. For count 4 they are about (0.854, 0.146), (0.854, 0.854), (0.146,
                // 0.854) and (0.146, 0.146), an axis-aligned square.
                Points[i] = new PointF(
                    (float)(0.5 + 0.5 * Math.Cos(2 * Math.PI / Points.Length * i - Math.PI / 4)),
                    (float)(0.5 + 0.5 * Math.Sin(2 * Math.PI / Points.Length * i - Math.PI / 4))
                );
            }
        }


        public SNPolygonToolView(PointF[] points, float w, float h, int frameWidth, int frameHeight, Color baseColor) : base(w, h, false)
        {
            this.pen = new Pen(baseColor, 3);
            this.penReadonly = new Pen(baseColor, 2);
            this.pointBrush = new SolidBrush(Color.FromArgb(63, baseColor));
            this.selectedPointBrush = new SolidBrush(Color.FromArgb(95, baseColor));

            this.frameWidth = Math.Max(16, frameWidth);
            this.frameHeight = Math.Max(9, frameHeight);

            this.IsReadonly = true;

            // ToArray copies the array, so later changes to the caller's array do not alter the
            // drawing.
            Points = points.ToArray();
        }


        protected override void OnDraw(Graphics g)
        {
            base.OnDraw(g);

            // j runs one ahead and wraps through the modulo, so the last point joins back to the
            // first and the outline closes.
            for (int i = 0, j = 1; i < Points.Length; i++, j++)
            {
                var p1 = PointToScreen(Points[i]);
                var p2 = PointToScreen(Points[j % Points.Length]);

                g.DrawLine(IsReadonly ? penReadonly : pen, p1.X, p1.Y, p2.X, p2.Y);
            }

            // Handles are drawn only when editable, centered on each point; points being held use
            // the denser brush.
            for (int i = 0; i < Points.Length && !IsReadonly; i++)
            {
                var p = PointToScreen(Points[i]);
                g.FillEllipse(selected.Contains(i) ? selectedPointBrush : pointBrush, p.X - handleSize / 2, p.Y - handleSize / 2, handleSize, handleSize);
            }

            // The centroid cross is drawn only for three or more points.
            if (!IsReadonly && Points.Length > 2)
            {
                var p = PointToScreen(GetMiddlePoint());

                g.DrawLine(penReadonly, p.X + 5, p.Y, p.X - 5, p.Y);
                g.DrawLine(penReadonly, p.X, p.Y + 5, p.X, p.Y - 5);
            }
        }

        protected override void OnTouches(GGTouch[] touches)
        {
            if (IsReadonly) return;

            if (touches.Length == 0) return;

            var t = touches[0];

            if (t.IsDown)
            {
                var tp = ScreenToPoint(new PointF(t.X, t.Y));

                // Each vertex is a candidate holding its own index, and the centroid is one more
                // candidate holding every index. The smallest squared distance wins, so grabbing
                // near the middle drags the whole shape.
                var nearest = Points.Select((it, i) => new { i = new int[] { i }, d = GGUtils.SqrDist(it.X, it.Y, tp.X, tp.Y) })
                    .Concat(new [] {
                        new { i = Enumerable.Range(0, Points.Length).ToArray(), d = GetMiddlePoint().ToValueMonad(it => GGUtils.SqrDist(it.X, it.Y, tp.X, tp.Y)).ToResult()}
                    }).OrderBy(it => it.d).Select(it => it.i).First();
                selected.Clear();
                selected.AddRange(nearest);
            }
            // Release clears the pick before the move step below, so the final event moves nothing
            // but still redraws the handles as unheld.
            if (t.IsUp)
            {
                selected.Clear();
                Invalidate();
            }
            if (selected.Any())
            {
                var pt = ScreenToPoint(new PointF(t.X, t.Y));

                var prevPt = ScreenToPoint(new PointF(t.PrevX, t.PrevY));

                // The delta from the previous touch position moves the points step by step, with
                // no stored start position.
                var delta = new PointF(pt.X - prevPt.X, pt.Y - prevPt.Y);

                // Each point is clamped on its own, so a whole-shape drag that hits an edge can
                // change the shape.
                foreach (var s in selected)
                    Points[s] = new PointF(GGUtils.Clamp(Points[s].X + delta.X, 0, 1), GGUtils.Clamp(Points[s].Y + delta.Y, 0, 1));

                Invalidate();
            }
        }

        private PointF GetMiddlePoint()
        {
            // Mean of all points: Aggregate sums them, then each coordinate is divided by the
            // count.
            return Points.Aggregate((a, b) => new PointF(a.X + b.X, a.Y + b.Y)).ToValueMonad()
                .SelectValue(it => new PointF(it.X / Points.Length, it.Y / Points.Length)).ToResult();
        }

        private PointF PointToScreen(PointF point)
        {
            // k is the largest scale at which the frame fits the view. For a 400x300 view and a
            // 16x9 frame, k = min(25, 33.3) = 25, which gives a 400x225 area shifted 37.5 points
            // down.
            var k = Math.Min(Size.Width / frameWidth, Size.Height / frameHeight);
            var w = frameWidth * k;
            var h = frameHeight * k;

            float screenX = point.X * w + (Size.Width - w) / 2;
            float screenY = point.Y * h + (Size.Height - h) / 2;

            return new PointF(screenX, screenY);
        }

        private PointF ScreenToPoint(PointF point)
        {
            var k = Math.Min(Size.Width / frameWidth, Size.Height / frameHeight);
            var w = frameWidth * k;
            var h = frameHeight * k;

            // Inverse of PointToScreen; touches in the letterbox margins map outside 0..1, and the
            // clamp in OnTouches then limits the moved points.
            float pointX = (point.X - (Size.Width - w) / 2) / w;
            float pointY = (point.Y - (Size.Height - h) / 2) / h;

            return new PointF(pointX, pointY);
        }
    }
}
