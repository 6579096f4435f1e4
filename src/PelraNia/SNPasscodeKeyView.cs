/*
 * Round passcode key made of a colored disc with a slightly smaller light circular button centered
 * on it, so the disc shows as a one-point ring. The given action runs when the button is tapped.
 */
using System;
using System.Drawing;
using TORVITRO;

namespace PelraNia
{
    internal class SNPasscodeKeyView : GGView
    {
        private readonly GGView backView;
        private readonly GGButtonView buttonView;

        /// <summary>
        /// Write-only; sets the ring and the label color together so they stay matched.
        /// </summary>
        public Color Color { set { buttonView.TextColor = value; backView.BackgroundColor = value; } }
        public float TextSize { set { buttonView.TextSize = value; } }

        public SNPasscodeKeyView(string text, float size, Action action) : base(size, size)
        {
            // For size 80, the back disc is 80 wide with radius 40 and the button 78 wide with
            // radius 39, both centered at (40, 40). The cast applies before the division, so an
            // odd size such as 75 gives radius 37.
            SubViews.AddRange(new GGView[]{
                backView = new GGView(size, size) {
                    Center = new PointF(size / 2, size / 2),
                    CornerRadius = (int)size / 2,
                    BackgroundColor = Constants.primary_color
                },

                buttonView = new GGButtonView(text, size - 2, size - 2, action) {
                    Center = new PointF(size / 2, size / 2),
                    CornerRadius = (int)size / 2 - 1,
                    TextAlign = TORVITRO.TextAlign.Center,
                    TextLineAlign = TORVITRO.TextLineAlign.Middle,
                    TextSize = 30,
                    TextColor = Constants.primary_color,
                    BackgroundColor = Color.WhiteSmoke
                }
            });
        }
    }
}
