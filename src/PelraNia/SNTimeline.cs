using System;

namespace PelraNia
{
	/// <summary>
	/// A recorded period of a stream
	/// </summary>
	public class SNTimeline
	{
		public SNTimeline(DateTime start, DateTime end)
		{
			Start = start;
			End = end;
		}

		public DateTime Start { get; private set; }
		public DateTime End { get; private set; }
	}

	/// <summary>
	/// The region drawn on a frame for a search in recorded video
	/// </summary>
	public class SNPostFactumResult
	{
		public float[][] Points { get; set; }
		public bool IsAbandoned { get; set; }
		public int DefaultFrameWidth { get; set; }
		public int DefaultFrameHeight { get; set; }
	}
}
