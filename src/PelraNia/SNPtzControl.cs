/*
 * Turns touches on a view that shows a letterboxed video into pan-tilt-zoom commands. A tap is
 * mapped from view to video coordinates, divided by the video size and sent to ptz.CenterPoint,
 * and a pulsing dot appears where the user tapped. A pinch sends a fixed step of +0.15 or -0.15 to
 * ptz.Zoom and draws a ring at the view center. Each animation adds a drawing delegate to the
 * shared annotations event, redraws every 25 ms for 20 frames and then removes it, so OnDraw
 * paints whichever animations are running. SetVideoSize should get the real frame size, because
 * the default of 1 by 1 makes the mapping treat the video as square.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia.Interfaces;

namespace PelraNia
{

    public class SNPtzControl : GGCustomView
    {
        private readonly ISNPtz ptz;
        /// <summary>
        /// Starting at 1 keeps the coordinate mapping from dividing by zero before SetVideoSize is
        /// called.
        /// </summary>
        private float videoWidth = 1, videoHeight = 1;

        SNZoomControl.PinchSingleZoomPattern pinchPattern = new SNZoomControl.PinchSingleZoomPattern();
        GGTapGesture.TapPattern tapPattern = new GGTapGesture.TapPattern();

        /// <summary>
        /// Multicast list of drawing callbacks; each running animation adds its own closure and
        /// removes it when it finishes.
        /// </summary>
        private event Action<Graphics> annotations = null;

        public SNPtzControl(ISNPtz ptz, float width, float height) : base(width, height, catchTouches: true)
        {
            this.ptz = ptz;
        }

        public void SetVideoSize(float w, float h)
        {
            videoWidth = w;
            videoHeight = h;

            Invalidate();
        }

        protected override void OnDraw(Graphics g)
        {
            this.annotations?.Invoke(g);
        }

        protected override void OnTouches(GGTouch[] touches)
        {
            // Without a ptz device, touches are ignored.
            if (ptz == null)
                return;

            if (tapPattern.Next(touches))
            {
                PointF vid = ViewToVideo(tapPattern.Position.X, tapPattern.Position.Y);

                GGDebug.Trace(vid.X, vid.Y);

                // Taps inside the picture give values from 0 to 1; taps on the letterbox bars give
                // values below 0 or above 1, and these are passed on unchanged.
                ptz.CenterPoint(vid.X / videoWidth, vid.Y / videoHeight);

                AnimateCenterPoint(vid.X / videoWidth, vid.Y / videoHeight);

                GGDebug.Trace("CenterPoint:", vid.X / videoWidth, vid.Y / videoHeight);
            }

            if (pinchPattern.Next(touches))
            {
                // Only the direction of the pinch counts: a scale above 1 sends +0.15, and any
                // other scale, including exactly 1, sends -0.15.
                float factor = pinchPattern.Scale > 1 ? 0.15f : -0.15f;

                GGDebug.Trace("Zoom:", pinchPattern.Scale, factor);
                ptz.Zoom(factor);
                AnimateZoom(factor);
            }
        }

        /// <summary>
        /// Fire-and-forget animation. The lambda captures radius as a variable, so each new value
        /// set in the loop changes the circle drawn on the next frame; 20 frames of 25 ms last
        /// about half a second.
        /// </summary>
        async void AnimateCenterPoint(float vidX, float vidY)
        {
            var center = VideoToView(vidX * videoWidth, vidY * videoHeight);
            float radius = 5;
            var brush = new SolidBrush(Color.FromArgb(191, Color.White));

            Action<Graphics> amination = g => g.FillEllipse(brush, center.X - radius, center.Y - radius, 2 * radius, 2 * radius);
            annotations += amination;

            for (int i = 0; i < 20; ++i)
            {
                // i / 20 runs from 0 to 0.95, so t = 1 is never reached; the control points make
                // the dot grow from 5 toward 30 and shrink back toward 5.
                radius = GGUtils.Nurbs(i / 20f, new[] { 5f, 30f, 30f, 15f, 5f });
                Invalidate();
                await Task.Delay(25);
            }

            annotations -= amination;
            Invalidate();
        }

        async void AnimateZoom(float factor)
        {
            var center = VideoToView(videoWidth / 2, videoHeight / 2);
            float radius = 5;
            var pen = new Pen(Color.FromArgb(191, Color.White), 10);

            Action<Graphics> amination = g => g.DrawEllipse(pen, center.X - radius, center.Y - radius, 2 * radius, 2 * radius);
            annotations += amination;

            // A negative factor shrinks the ring from 120 to 50 and a positive one grows it from
            // 50 to 120, so the ring shows the zoom direction.
            float startRadius = factor < 0 ? 120 : 50;
            float endRadius = factor < 0 ? 50 : 120;

            for (int i = 0; i < 20; ++i)
            {
                radius = GGUtils.Nurbs(i / 20f, new[] { startRadius, startRadius, endRadius });
                Invalidate();
                await Task.Delay(25);
            }

            annotations -= amination;
            Invalidate();
        }

        /// <summary>
        /// Inverse of VideoToView. Example: for a 400x300 view and 1920x1080 video, scx is 0.2083
        /// and scy is 0.2778, so sc is 0.2083, w is 400 and h is 225, leaving bars of 37.5 at top
        /// and bottom; view point (200,150) becomes (200,112.5) and then video point (960,540).
        /// </summary>
        PointF ViewToVideo(float x, float y)
        {
            // The letterbox scale is the smaller of width and height ratios, so the whole video
            // fits the view.
            var scx = this.Size.Width / videoWidth;
            var scy = this.Size.Height / videoHeight;
            var sc = Math.Min(scx, scy);
            var w = videoWidth * sc;
            var h = videoHeight * sc;

            x = x - (this.Size.Width - w) / 2;
            y = y - (this.Size.Height - h) / 2;

            return new PointF(x / sc, y / sc);
        }

        PointF VideoToView(float x, float y)
        {
            var cx = this.Size.Width / 2;
            var cy = this.Size.Height / 2;
            var scx = this.Size.Width / videoWidth;
            var scy = this.Size.Height / videoHeight;
            var sc = Math.Min(scx, scy);
            var w = videoWidth * sc;
            var h = videoHeight * sc;
            // cx - w/2 equals the bar offset (Width - w)/2 used in ViewToVideo, so the two
            // mappings undo each other.
            var x0 = cx - (w / 2);
            var y0 = cy - (h / 2);
            var x1 = x0 + x * sc;
            var y1 = y0 + y * sc;
            return new PointF(x1, y1);
        }
    }
}
