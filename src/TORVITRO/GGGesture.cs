/*
 * Turns Android MotionEvents into arrays of GGTouch in density-independent units and raises them
 * through the OnTouching override and then the Touching event. Each call remembers the touch
 * positions, so the next event can give every pointer a previous position. Nested Pattern
 * subclasses describe gestures as iterator methods, which Next steps through one touch array at a
 * time.
 */
using Android.Views;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TORVITRO {
	public class GGGesture {

		#region Wrap OnTouchEvent

		internal void OnTouchEvent(GGView view, MotionEvent e) {
			var density = GGDirector.Instance.Density;
			var touches = new GGTouch[e.PointerCount];
			for (int i=0; i<touches.Length; i++) {
				var t = new GGTouch();
				t.Id = e.GetPointerId(i);
				t.X = e.GetX(i) / density;
				t.Y = e.GetY(i) / density;
				touches[i] = t;
			}
			// Only the pointer that caused this event gets the down or up flag. The other pointers
			// keep both flags false.
			touches[e.ActionIndex].IsDown = (e.ActionMasked == MotionEventActions.Down || e.ActionMasked == MotionEventActions.PointerDown);
			touches[e.ActionIndex].IsUp = (e.ActionMasked == MotionEventActions.Up || e.ActionMasked == MotionEventActions.PointerUp);

			for (int i=0; i<touches.Length; i++) {
				var t = touches[i];

				// A new touch, or the first event, uses its own position as the previous one.
				if (t.IsDown || prevPointers.IsNullOrEmpty()) {
					t.PrevX = t.X;
					t.PrevY = t.Y;
				} else {
					// Otherwise the previous position is the nearest remembered point, found by
					// squared distance rather than by pointer id.
					var minPt = prevPointers.OrderBy(it => GGUtils.SqrDist(it.X, it.Y, t.X, t.Y)).First();
					t.PrevX = minPt.X;
					t.PrevY = minPt.Y;
				}
			}

			prevPointers = touches.Select(it => new PointF(it.X, it.Y)).ToArray();

			GGUtils.CallEvent<GGTouch[]>(OnTouching, touches);

			GGUtils.CallEvent(Touching, touches);
			
		}
		#endregion

		#region Touching (pattern events base on this one)

		PointF[] prevPointers = null;

		public event Action<GGTouch[]> Touching = null;
		protected virtual void OnTouching(GGTouch[] touches) { }
		#endregion


		public abstract class Pattern {

			#region next()
			protected abstract IEnumerable<bool> NextYield();
			protected GGTouch[] touches { get; private set; } = null;

			IEnumerator<bool> next = null;
			/// <summary>
			/// Each call advances the iterator by one step. When it is exhausted, a fresh iterator
			/// starts and its first value is returned, so the gesture begins again.
			/// </summary>
			public bool Next(GGTouch[] touches) {
				this.touches = touches;
				if (next == null) next = NextYield().GetEnumerator();
				if (next.MoveNext()) return next.Current;
				next = NextYield().GetEnumerator();
				if (next.MoveNext()) return next.Current;
				return false;
			}
			#endregion
		}

	}
}
