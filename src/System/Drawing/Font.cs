namespace System.Drawing
{
	/// <summary>
	/// Text is drawn in the default typeface, so only the size is kept
	/// </summary>
	public class Font
	{
		public float Size { get; }

		public Font(string familyName, float emSize)
		{
			Size = emSize;
		}
	}
}
