/*
 * One-pixel divider in the UI line color; width and height can be overridden.
 */
using TORVITRO;

namespace PelraNia
{
    internal class SNNewSectionLine : GGView
    {
        public SNNewSectionLine(float width = 250, float height = 1) : base(width, height)
        {
            BackgroundColor = Constants.ui_line_color;
        }
    }
}
