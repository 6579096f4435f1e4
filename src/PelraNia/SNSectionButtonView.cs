/*
 * A 300x48 list row that acts as a button. It has a full-size transparent tap target underneath, a
 * left label and a right chevron. Tapping calls OnAction.
 */
namespace PelraNia {
    using System;
    using System.Drawing;
    using TORVITRO;

    public class SNSectionButtonView : GGView {
        public Action OnAction;

        readonly GGTextView textView;

        const float WIDTH = 300;
        const float HEIGHT = 48;

        /// <summary>
        /// TextColor, Text and IsTextBold only forward to the label. They have no getters.
        /// </summary>
        public Color TextColor {
            set {
                this.textView.TextColor = value;
            }
        }

        public string Text {
            set {
                this.textView.Text = value;
            }
        }

        public bool IsTextBold {
            set {
                this.textView.IsTextBold = value;
            }
        }

        public SNSectionButtonView(string text) : base(300, 48) {
            base.SubViews.AddRange(
                new GGButtonView("", WIDTH, HEIGHT, () => this.OnTapped()) {
                    AutoresizingMask = Autoresizing.WidthHeight,
                    Position = new PointF(0, 0)
                },
                this.textView = new GGTextView(text, 268, HEIGHT) {
                    AutoresizingMask = Autoresizing.WidthHeight,
                    Position = new PointF(16, 0),
                    TextAlign = TORVITRO.TextAlign.Left,
                    TextSize = Constants.ui_dark_text_size,
                    TextColor = Constants.ui_dark_text_color
                },
                new GGImageView(24, 24) {
                    Center = new PointF(276, 24),
                    AutoresizingMask = Autoresizing.LeftBottom,
                    TintColor = Constants.ui_dark_text_color,
                    ImageSource = Constants.ic_chevron_right_white_48dp
                }
            );
        }

        /// <summary>
        /// OnAction is called directly rather than through GGUtils.TryInvoke, so an exception it
        /// throws reaches the button's caller.
        /// </summary>
        private void OnTapped() {
            if (null != this.OnAction) {
                this.OnAction();
            }
        }
    }
}
