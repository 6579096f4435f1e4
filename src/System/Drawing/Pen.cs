/*
 * Immutable stroke colour and width, read by the Graphics implementations for lines and paths.
 */
namespace System.Drawing
{
	public class Pen
	{
		public Color Color { get; }
		public float Width { get; }

		public Pen(Color color, float width)
		{
			Color = color;
			Width = width;
		}
	}
}
