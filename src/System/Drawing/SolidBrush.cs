/*
 * Brush with one settable colour, which Brush.GetColor returns instead of its default.
 */
using System.Drawing;

namespace System.Drawing
{
	public class SolidBrush : Brush
	{
		public Color Color { get; set; }

		public SolidBrush(Color color)
		{
			Color = color;
		}
	}
}
