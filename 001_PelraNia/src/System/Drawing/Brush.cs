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
	}
}
