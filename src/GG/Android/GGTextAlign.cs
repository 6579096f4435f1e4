// The text views' TextAlign is negative for left, 0 for centre, positive for right; their TextLineAlign
// is negative for bottom, 0 for centre, positive for top. These are the names the views use for them.

namespace GG.Android
{
	public static class GGTextAlign
	{
		public const int Leading = -1;
		public const int Center = 0;
		public const int Trailing = 1;
	}
}

namespace TORVITRO
{
	public static class TextAlign
	{
		public const int Left = -1;
		public const int Center = 0;
		public const int Right = 1;
	}

	public static class GGTextAlignment
	{
		public const int Left = -1;
		public const int Center = 0;
		public const int Right = 1;
	}

	public static class TextLineAlign
	{
		public const int Middle = 0;
		public const int Top = 1;
	}

	public static class HorizontalPosition
	{
		public const int Left = -1;
	}

	public static class VerticalPosition
	{
		public const int Middle = 0;
		public const int Top = 1;
	}
}
