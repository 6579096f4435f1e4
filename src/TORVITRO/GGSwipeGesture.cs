/*
 * Fires an action when a single finger drags roughly a set offset from where it went down. Each
 * touch batch goes to the SwipePattern, whose iterator tracks how much of the target offset is
 * still left to travel. It yields true once the finger ends within the radius of the target, and
 * the gesture then invokes the action through GGUtils.CallEvent. The four factory methods preset a
 * 100-unit offset along one axis with a radius of 50.
 */
using System;
using System.Collections.Generic;

namespace TORVITRO
{
    /// <summary>
    /// スワイプを処理する
    /// </summary>
    public class GGSwipeGesture : GGGesture
    {
        private Action action;
        private SwipePattern pattern;

        public static GGSwipeGesture SwipeToLeft(Action action)
        {
            // The swipe fires once the finger has moved left far enough with little vertical
            // drift: 60 left leaves (-40, 0), and 1600 is below 2500.
            return new GGSwipeGesture(-100, 0, 50, action);
        }

        public static GGSwipeGesture SwipeToRight(Action action)
        {
            return new GGSwipeGesture(+100, 0, 50, action);
        }

        public static GGSwipeGesture SwipeToUp(Action action)
        {
            return new GGSwipeGesture(0, -100, 50, action);
        }

        public static GGSwipeGesture SwipeToDown(Action action)
        {
            return new GGSwipeGesture(0, +100, 50, action);
        }

        public GGSwipeGesture(float x, float y, float radius, Action action)
        {
            pattern = new SwipePattern(x, y, radius);
            this.action = action;
        }
        protected override void OnTouching(GGTouch[] touches)
        {
            if (pattern.Next(touches)) GGUtils.CallEvent(action);
        }

        /// <summary>
        /// 指定方向へのスワイプ [T]--W--[_]
        /// </summary>
        public class SwipePattern : Pattern
        {
            private readonly float x, y, radiusSquared;
            public SwipePattern(float x, float y, float radius)
            {
                this.x = x;
                this.y = y;
                this.radiusSquared = radius * radius;
            }
            protected override IEnumerable<bool> NextYield()
            {
                // Tracking only starts on a single-finger press; any other first batch makes the
                // iterator yield nothing.
                if (touches.Length == 1 && touches[0].IsDown)
                {
                    var remainingX = x;
                    var remainingY = y;
                    while (true)
                    {
                        yield return false;
                        // A second finger or a lifted finger ends the attempt without firing.
                        if (touches.Length != 1) break;

                        var t0 = touches[0];
                        if (t0.IsUp)
                        {
                            break;
                        }
                        // Subtracting each step's movement keeps remaining equal to the target
                        // minus the total drag, so moving the wrong way makes it grow.
                        remainingX -= t0.X - t0.PrevX;
                        remainingY -= t0.Y - t0.PrevY;

                        // Squared distances avoid a square root. A radius of 50 gives radiusSquared
                        // 2500, and the remaining (40, 0) gives 1600, which fires.
                        if (remainingX * remainingX + remainingY * remainingY < radiusSquared)
                        {
                            // Breaking right after the single true means each press can fire at
                            // most once.
                            yield return true;
                            break;
                        }
                    }

                }

            }
        }
    }
}
