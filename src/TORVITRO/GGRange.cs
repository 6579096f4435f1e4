/*
 * Holds a half-open integer interval [Start, EndExclusive) as an immutable value; a Length of 0
 * contains no values.
 */
using System;

namespace TORVITRO
{ 
	/// <summary>
	/// Similar to Range, but for exclusive end: [Start..End)
	/// </summary>
	public sealed class GGRange
	{
		public static readonly GGRange Empty = new GGRange(0,0);

		public readonly int Start;
		public readonly int Length;
		public readonly int EndExclusive;

		public GGRange(int start, int length)
		{
			this.Start = start;
			this.Length = length;
			this.EndExclusive = start + length;
		}

		public override string ToString ()
		{
			return $"{{Start={Start}, Length={Length}, EndExclusive={EndExclusive}}}";
		}

		public bool Contains(int value)
		{
			return Start <= value && value < EndExclusive;
		}

		/// <summary>
		/// Example with Start 3, Length 5 (end 8): TrimEnd(6) gives Start 3, Length 3; TrimEnd(10)
		/// returns this; TrimEnd(2) gives the empty range at 0.
		/// </summary>
		public GGRange TrimEnd(int newEndExclusive)
		{
			if (newEndExclusive < Start)
				return new GGRange (0, 0);
			if (EndExclusive <= newEndExclusive)
				return this;
			return new GGRange(Start, newEndExclusive - Start);
		}
	}

}
