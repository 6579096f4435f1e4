/*
 * Small, left-aligned footnote in light text under a section; its height comes from the text
 * wrapped at the given width, not from the initial 32.
 */
using TORVITRO;

namespace PelraNia
{
    internal class SNNewSectionFooter : GGTextView
    {
        public SNNewSectionFooter(string text) : base(text, 250, 32) {
            Margin = new GGThickness(16, 0, 16, 16);
            TextColor = Constants.ui_light_text_color;
            TextSize = 13;
            TextAlign = TORVITRO.TextAlign.Left;
        }

        public override float MeasureHeight(float width)
        {
            return GGTextView.MeasureStringHeight(Text, TextSize, width);
        }
    }
}
