/*
 * Plain data carriers for camera results: SNAbandoned is set only through its constructor, and the
 * others are open property bags filled by whoever builds them.
 */
using System;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// An object left in or taken from a camera's view
	/// </summary>
	public class SNAbandoned
	{
		/// <summary>
		/// Arguments go in the order absence, detection, then the left, top, rigth and bottom
		/// edges.
		/// </summary>
		public SNAbandoned(DateTime absence, DateTime detection, float left, float top, float rigth, float bottom)
		{
			Absence = absence;
			Detection = detection;
			Left = left;
			Top = top;
			Rigth = rigth;
			Bottom = bottom;
		}

		public DateTime Absence { get; private set; }
		public DateTime Detection { get; private set; }
		public float Left { get; private set; }
		public float Top { get; private set; }
		public float Rigth { get; private set; }
		public float Bottom { get; private set; }
	}

	public class SNIncident
	{
		public DateTime Date { get; set; }
		public bool IsLocationArmedType { get; set; }
		public bool IsLocationDisarmedType { get; set; }
	}

	/// <summary>
	/// Pairs a channel with a position X, Y and an Angle.
	/// </summary>
	public class SNPlanItem
	{
		public float X { get; set; }
		public float Y { get; set; }
		public float Angle { get; set; }
		public ISNChannel Channel { get; set; }
	}

	public class SNTopicInfo
	{
		public string TopicName { get; set; }
		public string TopicLocalizedName { get; set; }
		public string GroupName { get; set; }
		public string GroupLocalizedName { get; set; }
	}

	/// <summary>
	/// SNFaceListInfo and SNPlateListInfo carry the same Id, Name and Enabled fields but are
	/// separate types.
	/// </summary>
	public class SNFaceListInfo
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public bool Enabled { get; set; }
	}

	public class SNPlateListInfo
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public bool Enabled { get; set; }
	}
}
