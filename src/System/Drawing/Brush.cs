namespace System.Drawing
{
	/// <summary>
	/// Base type for fills; holds no state of its own.
	/// </summary>
	public abstract class Brush
	{
		public Brush()
		{
		}

		/// <summary>
		/// The colour of a solid brush; the default for any other
		/// </summary>
		public Color GetColor(Color defaultColor)
		{
			var solid = this as SolidBrush;
			return solid != null ? solid.Color : defaultColor;
		}
	}
}
