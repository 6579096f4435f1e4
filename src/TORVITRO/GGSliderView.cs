/*
 * Draws a horizontal slider whose Value runs from 0 to 1. The track is drawn in two parts, orange
 * to the left of the thumb and gray to the right, and a round thumb sits at the point Value marks.
 * Touches set Value from the touch's x position, and every ValueChanged call redraws the view.
 */
using System.Drawing.Extensions;
using System.Linq;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace TORVITRO
{
    class GGSliderView : GGCustomView
    {
        public float Value
        {
            get { return value; }
            set { GGUtils.Setter(ref this.value, value, ValueChanged); }
        }

        public event System.Action<float> ValueChanged;

        private readonly System.Drawing.Brush orangeBrush = new System.Drawing.SolidBrush(System.Drawing.Color.OrangeRed); 
        private readonly System.Drawing.Brush grayBrush = new System.Drawing.SolidBrush(System.Drawing.Color.LightGray);

        private readonly System.Drawing.Brush whiteSmokeBrush = new System.Drawing.SolidBrush(System.Drawing.Color.WhiteSmoke);
        private readonly System.Drawing.Brush darkGrayBrush = new System.Drawing.SolidBrush(System.Drawing.Color.DarkGray);

        private float value = 0.5f;

        /// <summary>
        /// The view is 300 by 50 units. The handler makes each ValueChanged redraw the slider.
        /// </summary>
        public GGSliderView() : base(300, 50, true)
        {
            ValueChanged += it => Invalidate();
        }

        protected override void OnDraw(System.Drawing.Graphics g)
        {
            base.OnDraw(g);

            var width = Size.Width;
            var height = Size.Height;
            const float inset = 34f / 2;
            // The thumb centre keeps inset units from each edge. Width 300 and value 0.5 give 17 + 0.5
            // * 266 = 150.
            var x = inset + value * (width - inset - inset);
            
            // Both track parts are 4 units high and centred on the view's height, and they meet at
            // the thumb centre x.
            g.RoundedRect(inset, height/2 - 2, x - inset, 4, 2, 0, 0, 2, null, orangeBrush);
            g.RoundedRect(x, height / 2 - 2, width - inset - x, 4, 0, 2, 2, 0, null, grayBrush);                

            // A 30-unit whitesmoke circle is drawn over a 32-unit dark gray one, leaving a 1-unit
            // dark border.
            g.FillEllipse(darkGrayBrush, x - 16, height / 2 - 16, 32, 32);
            g.FillEllipse(whiteSmokeBrush, x - 15, height / 2 - 15, 30, 30);
        }

        protected override void OnTouches(GGTouch[] touches)
        {
            // No touch leaves Value unchanged. Touches after the first are ignored.
            var touch = touches.FirstOrDefault();

            if (touch != null)
            {                
                // The touch mapping uses a 25-unit margin on each side. With width 300, a touch at
                // x = 150 gives 125 / 250 = 0.5, and a touch at x = 10 clamps to 0.
                Value = GGUtils.Clamp((touch.X - 25)/(Size.Width - 50), 0, 1);
            }
        }

    }
}
