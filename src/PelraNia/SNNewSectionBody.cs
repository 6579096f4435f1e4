/*
 * Vertical white stack for a settings section, whose first child is a one-pixel divider line in
 * the UI line color.
 */
using System.Drawing;
using TORVITRO;

namespace PelraNia
{
    internal class SNNewSectionBody : GGStackView
    {
        public SNNewSectionBody() : base(GGOrientation.Vertical, 250, 1)
        {
            BackgroundColor = Color.White;
            SubViews.Add(new GGView(250, 1) { BackgroundColor = Constants.ui_line_color });
        }
    }
}
