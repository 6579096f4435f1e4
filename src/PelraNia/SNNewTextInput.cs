/*
 * Text field with a rounded frame: an outer view in the line color, a white panel inset by one
 * point on each side, and the input on top. Text and TryHideKeyboard pass straight through to the
 * inner input view.
 */
using System.Drawing;
using TORVITRO;

namespace PelraNia
{
    internal class SNNewTextInput : GGView
    {
        private readonly GGTextInputView textView;

        public string Text { 
            get => textView.Text; 
            set => textView.Text = value;
        }

        public SNNewTextInput(string hint) : base(250, 50)
        {
            Margin = new GGThickness(16, 16, 16, 16);
            CornerRadius = 6;
            BackgroundColor = Constants.ui_line_color;
            SubViews.AddRange(new TORVITRO.GGView[] {
                new GGView(248, 48) {
                    // The one-point inset, with radius 4 inside the outer radius 6, leaves a
                    // one-point line-colored border showing all round.
                    Position = new PointF(1, 1),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    CornerRadius = 4,
                    BackgroundColor = Color.White
                },
                textView = new GGTextInputView("", hint, 224, 48) {
                    Position = new PointF(13, 1),
                    AutoresizingMask = Autoresizing.WidthHeight
                },
            });
        }

        /// <summary>
        /// Passes through to the inner input view.
        /// </summary>
        public void TryHideKeyboard()
        {
            textView.TryHideKeyboard();
        }
    }
}
