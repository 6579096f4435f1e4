/*
 * Drives a time-based animation by calling an action on a GGView with a progress value from 0 to
 * 1. Start calls the action at 0, then NextFrame posts itself to the main thread every 10 ms until
 * the elapsed time reaches the duration, while Start awaits that same duration. Adding the stop
 * hook to the view's Disposables lets the view end the animation early. The + operator chains two
 * animations, and MoveTo and ColorTo build actions that capture their start values on the first
 * frame.
 */
using System;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using System.Drawing;

namespace TORVITRO
{
    public class GGAnimation
    {
        private readonly Action<float, GGView> _action;
        private readonly float _time = 0;
        private readonly Func<float, float> _ease = null;
        private bool _stopped;
        
        public GGAnimation(float time, Action<float, GGView> action, Func<float, float> ease = null)
        {
            _action = action;
            _time = time;
            _ease = ease;
            _stopped = true;
        }

        /// <summary>
        /// Must be called on a stopped instance; with a null view it only waits out the duration.
        /// </summary>
        public async Task Start(GGView view)
        {
            GGDebug.Assert(_stopped);
            if (view != null)
            {
                var startTime = DateTime.Now;
                _stopped = false;
                var disposer = Disposable.Create(() => _stopped = true);
                view.Disposables.Add(disposer);
                _action(0, view);
                this.NextFrame(startTime, view);
                await Task.Delay(TimeSpan.FromSeconds(_time));
                view.Disposables.Remove(disposer);
            }
            else
            {
                await Task.Delay(TimeSpan.FromSeconds(_time));
            }
        }
        
        public void Stop()
        {
            _stopped = true;
        }
        
        private void NextFrame(DateTime startTime, GGView view)
        {
            if (_stopped)
                return;
            GGDebug.LogException(GGDirector.Instance.PostOnMainThread(() =>
            {
                var now = DateTime.Now;
                // Progress is elapsed time over duration: with _time 2 and 0.5 s elapsed, time01
                // is 0.25. Rescheduling stops once it reaches 1, and the clamp makes that last
                // call pass exactly 1 before easing.
                var time01 = (float)(now - startTime).TotalSeconds / _time;
                if (time01 < 1.0f)
                    this.NextFrame(startTime, view);
                else
                    _stopped = true;
                
                if (time01 > 1.0f) time01 = 1.0f;
                if (time01 < 0.0f) time01 = 0.0f;

                if(_ease!=null)
                    time01 = _ease(time01);
                
                _action(time01, view);
            }, TimeSpan.FromMilliseconds(10)));
        }
        
        public static GGAnimation operator+(GGAnimation anim1, GGAnimation anim2)
        {
            // Each part gets its share of the total time: durations 1 and 3 give t1 0.25, so
            // combined progress 0.5 calls the second action with (0.5-0.25)/0.75, about 0.33. The
            // parts' own ease functions are not applied.
            var t1 = anim1._time / (anim1._time + anim2._time);
            var t2 = anim2._time / (anim1._time + anim2._time);
            return new GGAnimation(anim1._time + anim2._time, (time, view) =>
            {
                if (time < t1)
                    anim1._action(time / t1, view);
                else
                    anim2._action((time - t1) / t2, view);
            }, null);
        }
        
        public static GGAnimation MoveTo(float time, PointF position)
        {
            var init = true;
            PointF start = PointF.Empty;
            float dx = 0, dy = 0;
            return new GGAnimation(time, (time01, view) =>
            {
                // The start is read on the first frame, not when MoveTo is called. The captured
                // values persist, so running the same instance again moves from the first run's
                // start.
                if (init)
                {
                    init = false;
                    start = view.Position;
                    dx = position.X - start.X;
                    dy = position.Y - start.Y;
                }

                view.Position = new PointF(start.X + dx * time01, start.Y + dy * time01);
            });
        }
        
        public static GGAnimation ColorTo(float time, Color color)
        {
            var init = true;
            var start = Color.Black;
            var a = 0;
            var r = 0;
            var g = 0;
            var b = 0;
            return new GGAnimation(time, (time01, view) =>
            {
                if (init)
                {
                    init = false;
                    start = view.BackgroundColor;
                    // Channel deltas can be negative; with start R 0, target R 200 and time01 0.5,
                    // R becomes 100.
                    a = color.A - start.A;
                    r = color.R - start.R;
                    g = color.G - start.G;
                    b = color.B - start.B;
                }

                view.BackgroundColor = Color.FromArgb(
                    (int)(start.A + a * time01),
                    (int)(start.R + r * time01),
                    (int)(start.G + g * time01),
                    (int)(start.B + b * time01));
            });
        }
    }
}
