/*
 * Row that pairs a slider with a right-aligned label showing the slider's value as a whole-number
 * percentage.
 */
using System.Drawing;
using TORVITRO;

namespace PelraNia
{
    internal class SNNewSectionSlider : GGView
    {
        private readonly GGTextView label;
        private readonly GGSliderView slider;

        public SNNewSectionSlider() : base(300, 50)
        {
            Margin = new GGThickness(16, 0);
            // The slider takes the first 250 points and resizes with the row, and the 50-point
            // label sits to its right at x = 250.
            SubViews.AddRange(new TORVITRO.GGView[]{
                slider = new GGSliderView() { 
                    Size = new SizeF(250, 50),
                    Position = new PointF(0, 0),
                    AutoresizingMask = Autoresizing.WidthHeight
                },

                label = new GGTextView("", 50, 50)
                {
                    Position = new PointF(250, 0),
                    AutoresizingMask = Autoresizing.LeftHeight,
                    TextAlign = TORVITRO.TextAlign.Right,
                    TextColor = Constants.ui_light_text_color,
                    TextSize = Constants.ui_light_text_size
                }
            });

            
            slider.ValueChanged += Slider_ValueChanged;
            // Called once by hand so the label shows the starting value before the first change
            // event.
            Slider_ValueChanged(slider.Value);
        }

        private void Slider_ValueChanged(float value)
        {
            // The value is read as a fraction: 0.42 becomes 42, formatted with "#0" as "42", and
            // the label shows "42%".
            label.Text = (value * 100).ToString("#0") + "%";
        }
    }
}
