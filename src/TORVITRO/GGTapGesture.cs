/*
 * Recognizes a quick single-finger tap and runs an optional action. The TapPattern iterator
 * records where and when the finger went down and yields false while it stays down. On release it
 * yields true only if under 0.3 seconds passed and the finger moved less than 10 units, and the
 * gesture then calls the action through GGUtils.SafeCall.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TORVITRO
{
    /// <summary>
    /// タップを処理する
    /// </summary>
    public class GGTapGesture : GGGesture
    {
        private Action action;
        public GGTapGesture(Action action = null)
        {
            this.action = action;
        }

        private readonly TapPattern tapPattern = new TapPattern();
        protected override void OnTouching(GGTouch[] touches)
        {
            if (tapPattern.Next(touches)) GGUtils.SafeCall(action);
        }

        /// <summary>
        /// [T][_]
        /// </summary>
        public class TapPattern : Pattern
        {
            public PointF Position;

            protected override IEnumerable<bool> NextYield()
            {
                if (touches.Length == 1 && touches[0].IsDown)
                {
                    var pos = touches[0].XY;
                    var time = DateTime.Now;
                    yield return false;
                    // Adding a second finger leaves the loop without yielding true.
                    while (touches.Length == 1)
                    {
                        if (touches[0].IsUp)
                        {
                            var ok = (DateTime.Now - time).TotalSeconds < 0.3 && GGUtils_Shared.Distance(touches[0].XY, pos) < 10;
                            // Keeps the down point of the last accepted tap; rejected taps leave
                            // it unchanged.
                            if (ok) Position = pos;
                            yield return ok;
                            break;
                        }
                        yield return false;
                    }
                }
            }
        }
    }
}
