using System;
using System.Collections.Generic;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// The query of an event search: what the server filters by and how many events a page holds
	/// </summary>
	public class SNEventFilter
	{
		public enum StatusTypes { None }
		public enum PriorityTypes { Critical, High, Middle, Low }
		public enum ObjectsTypes { Human, Vehicle, Unknown }

		private readonly ISNChannel[] channels;

		public SNEventFilter(int count, ISNZone zone = null, params ISNChannel[] channels)
		{
			Count = count;
			Zone = zone;
			this.channels = channels ?? new ISNChannel[0];
		}

		public int Count { get; set; }
		public ISNZone Zone { get; private set; }
		public ISNChannel Channel { get { return channels.Length > 0 ? channels[0] : null; } }
		public DateTime? Since { get; set; }
		public DateTime? Until { get; set; }
		public DateTime UntilOrNow { get { return Until ?? DateTime.Now; } }
		public bool? PassToFuture { get; set; }
		public bool PassToFutureOrFalse { get { return PassToFuture ?? false; } }
		/// <summary>
		/// Searching to the future lists the events from the oldest
		/// </summary>
		public bool IsAscOrder { get { return PassToFutureOrFalse; } }
		public StatusTypes Status { get; set; }
		public List<PriorityTypes> Priority { get; set; }
		public List<string> Topics { get; set; }
		public List<ObjectsTypes> Objects { get; set; }
		public List<string> FaceListIds { get; set; }
		public List<string> PlateListIds { get; set; }
		public string Text { get; set; }
		public float[][] TrajectoriesRegion { get; set; }
		public float[][] AbandonedRegion { get; set; }

		public SNEventFilter ShallowCopy()
		{
			return (SNEventFilter)MemberwiseClone();
		}
	}
}
