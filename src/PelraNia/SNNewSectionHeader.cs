/*
 * A left-aligned section heading label that shows its text in upper case at size 13 in the light
 * text color, with a fixed margin. A null text throws from ToUpper.
 */
namespace PelraNia {
    using System;
    using TORVITRO;

    class SNNewSectionHeader : GGTextView {
        public SNNewSectionHeader(string text) : base(text.ToUpper(), 250, 32) {
            this.Margin = new GGThickness(16, 24, 16, 0);
            this.TextColor = Constants.ui_light_text_color;
            this.TextSize = 13;
            this.TextAlign = TORVITRO.TextAlign.Left;
        }
    }
}
