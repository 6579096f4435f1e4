namespace TORVITRO
{
	/// <summary>
	/// The length of a grid row or column: fixed, or relative (a share, by weight, of what the fixed ones leave)
	/// </summary>
	public class GGGridLength
	{
		public float Length { get; }
		public bool HasStar { get; }

		public GGGridLength(float length, bool isRelative)
		{
			Length = length;
			HasStar = isRelative;
		}

		public GGGridLength(float length) : this(length, false)
		{
		}

		public static implicit operator GGGridLength(float length) => new GGGridLength(length);

		public static GGGridLength Star => new GGGridLength(1, true);

		/// <summary>
		/// Takes what the other rows or columns leave, as Star does
		/// </summary>
		public static GGGridLength Auto => Star;
	}
}
