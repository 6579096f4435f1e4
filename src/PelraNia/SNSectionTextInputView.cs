/*
 * A 300x48 row holding one text input, inset 8 from the left and 292 wide. The hint and starting
 * value are passed to the input, and Text reads and writes the input's text directly.
 */
namespace PelraNia {
    using System.Drawing;
    using TORVITRO;
    using PelraNia.Interfaces;

    public class SNSectionTextInputView : GGView {

        readonly GGTextInputView textView;

        public string Text {
            set {
                this.textView.Text = value;
            } get {
                return this.textView.Text;
            }
        }

        public Color TextColor {
            set {
                this.textView.TextColor = value;
            }
        }

        public SNSectionTextInputView(string hint, string value) : base(300, 48) {
            const float width = 300;

            base.SubViews.AddRange(
                this.textView = new GGTextInputView(value, hint, width - 8, 48) {
                    TextAlign = TextAlign.Left,
                    AutoresizingMask = Autoresizing.WidthHeight,
                    Position = new PointF(8, 0)
                }
            );
        }
    }
}
