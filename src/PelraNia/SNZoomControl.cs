/*
 * Turns touches into tap, one-finger drag and two-finger pinch gestures. Each touch batch is fed
 * to all three patterns, and a tap takes priority over scaling or moving. With a content view, the
 * control resizes and recentres that view itself, clamping the scale and the offset. With a
 * callback instead, it only reports shift and scale. The nested patterns are iterator-based
 * recognisers that yield true on frames producing a value.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;

using TORVITRO;

namespace PelraNia
{
	public class SNZoomControl : GGCustomView
	{
		public SizeF MaxBounds
		{
			set
			{
				maxBounds = value;
			}
		}
		SizeF maxBounds = new SizeF(1, 1);

		readonly Action onTap;
		protected Action<SizeF, float> onTransform;
		readonly GGView contentView;
		readonly GGTapGesture.TapPattern tapPattern = new GGTapGesture.TapPattern();
		readonly SingleMovePattern movePattern = new SingleMovePattern();
		readonly PinchZoomPattern scalePattern = new PinchZoomPattern();

		public SNZoomControl(float width, float height, GGView contentView, Action onTap) : base(width, height, true)
		{
			this.onTransform = null;
			this.contentView = contentView;
			this.onTap = onTap;
		}

		public SNZoomControl(float width, float height, Action<SizeF, float> onTransform, Action onTap) : base(width, height, true)
		{
			this.contentView = null;
			this.onTransform = onTransform;
			this.onTap = onTap;
		}

		protected override void OnTouches(GGTouch[] touches)
		{
			var tapped = tapPattern.Next(touches);
			var scaled = scalePattern.Next(touches);
			var moved = movePattern.Next(touches);

			if (tapped)
			{
				if (contentView != null)
				{
					// Asks for scale 0.01, which the clamp raises to minScale. Example: control
					// 400x300 and content 800x600 give 0.5, so the content becomes 400x300 with
					// zero allowed offset and is recentred.
					ApplyTransform(SizeF.Empty, 0.01f);
				}
				onTap?.Invoke();
			}
			else if (scaled || moved)
			{
				// Uses the neutral values (scale 1, zero shift) for whichever gesture did not fire
				// this frame.
				var scale = scaled ? scalePattern.Scale : 1;
				var shift = moved ? movePattern.Shift : SizeF.Empty;

				onTransform?.Invoke(shift, scale);

				if (contentView != null)
				{
					ApplyTransform(shift, scale);
				}
			}
		}

		void ApplyTransform(SizeF shift, float scale)
		{
			// The content's current offset from centre plus this frame's drag.
			var prevShift = new SizeF(contentView.Center - new SizeF(Center) + shift);
			
			// The scale is a per-frame factor, so both limits are ratios against the current
			// content size. minScale fits the content inside the control, and maxScale caps it at
			// maxBounds.
			var minScale = GGUtils.Min(Size.Width / contentView.Size.Width, Size.Height / contentView.Size.Height);
			var maxScale = GGUtils.Min(maxBounds.Width / contentView.Size.Width, maxBounds.Height / contentView.Size.Height);
			scale = GGUtils.Clamp(scale, minScale, maxScale);
			prevShift = prevShift.Multiply(scale);

			contentView.Size = contentView.Size.Multiply(scale);
			
			// Half the overflow. Example: content 1000 wide in a 400-wide control allows an offset
			// within ±300, keeping the content's edges outside the control's. A negative value
			// means the content is smaller, so it is centred.
			var leftMax = (contentView.Size.Width - Size.Width) / 2;
			var topMax = (contentView.Size.Height - Size.Height) / 2;

			var newShift = new SizeF(
				leftMax < 0 ? 0 : GGUtils.Clamp(prevShift.Width, -leftMax, +leftMax),
				topMax < 0 ? 0 : GGUtils.Clamp(prevShift.Height, -topMax, +topMax)
			);

			contentView.Center = this.Center + newShift;
		}

		public class SingleMovePattern : GGGesture.Pattern
		{
			public SizeF Shift;

			/// <summary>
			/// On a single finger press it first yields false. Then, while exactly one finger stays
			/// down, each frame yields true with that frame's movement delta. It stops when the
			/// finger lifts or the touch count changes.
			/// </summary>
			protected override IEnumerable<bool> NextYield()
			{
				if (touches.Length == 1 && touches[0].IsDown)
				{
					yield return false;

					while (touches.Length == 1)
					{
						if (touches[0].IsUp)
							yield break;

						Shift = new SizeF(touches[0].XY) - new SizeF(touches[0].PrevXY);
						yield return true;
					}
				}
			}
		}

		public class PinchZoomPattern : GGGesture.Pattern
		{
			public float Scale;

			protected override IEnumerable<bool> NextYield()
			{
				// Waits out a lone finger. With two fingers, frames where either finger is pressed
				// or lifted yield false. Otherwise Scale is the frame's distance ratio: 110 over
				// 100 gives 1.1.
				if (touches.Length >= 1 && touches.All(it => it.IsDown))
				{
					yield return false;

					while (touches.Length == 1)
					{
						yield return false;
					}

					while (touches.Length == 2)
					{
						if (touches[0].IsDownOrUp || touches[1].IsDownOrUp)
						{
							yield return false;
						}
						else
						{
							float prevDist = GGUtils_Shared.Distance(touches[0].PrevXY, touches[1].PrevXY);
							float dist = GGUtils_Shared.Distance(touches[0].XY, touches[1].XY);
							if (prevDist > 0)
							{
								Scale = dist / prevDist;
								yield return true;
							}
							else
							{
								yield return false;
							}
						}
					}
				}
			}
		}

		public class PinchSingleZoomPattern : GGGesture.Pattern
		{
			public float Scale;

			protected override IEnumerable<bool> NextYield()
			{
				// Multiplies the frame ratios until the total passes 1.3 or drops below 1/1.3. It
				// then yields true once with that total and ends: three frames of 1.1 give 1.331.
				if (touches.Length == 2 && touches.Any(it => it.IsDown))
				{
					yield return false;

					var scale = 1f;
					while (touches.Length == 2)
					{
						float prevDist = GGUtils_Shared.Distance(touches[0].PrevXY, touches[1].PrevXY);
						float dist = GGUtils_Shared.Distance(touches[0].XY, touches[1].XY);
						if (prevDist > 0 && dist > 0)
						{
							scale *= dist / prevDist;
							GGDebug.Trace(scale);
							if (scale > 1.3f || scale < 1/1.3f)
							{
								this.Scale = scale;
								yield return true;
								break;
							}
						}
						yield return false;
					}
				}
			}
		}
	}
}
