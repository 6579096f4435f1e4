/*
 * Keeps a channel's most recent events, up to count, leaving out motion-type topics. UpdateAsync
 * pages back through s7/events newest first, making at most five requests and filtering each page.
 * It then merges the result into the held list: new ids are wrapped and added, ids missing from
 * the result are dropped, and the list is sorted by start time, newest first. Add appends without
 * filtering, and its items last only until the next update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Reactive;
using TORVITRO;
using PelraNia.Api2015;
using PelraNia.Implementations;
using PelraNia.Interfaces;

namespace PelraNia
{
	class SNUngarbagedEventCollection2015 : ISNEventCollection
	{
		private static readonly string[] garbagedTopics = 
		{
			"MotionAlarm",
			"MovingObject",
			"FacelessMotion",
			"MotionWithoutPlate",
		};

		readonly SNChannel2015 channel;
		readonly int count;
		readonly ISNRestApi rest;
		readonly ISNDebugging logger;
		List<ISNEvent> collection = new List<ISNEvent>();
		List<ISNEvent> rawCollection = new List<ISNEvent>();

		public int Count => collection.Count;

		public SNUngarbagedEventCollection2015(SNChannel2015 channel, int count, ISNRestApi rest, ISNDebugging logger)
		{
			this.channel = channel;
			this.count = count;
			this.rest = rest;
			this.logger = logger;
		}

		public void Add(ISNEvent evnt) => collection.Add(evnt);
		public IEnumerator<ISNEvent> GetEnumerator() => collection.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => collection.GetEnumerator();
		public Task<bool> LoadNext(int count) { throw new NotImplementedException(); }
		public IObservable<Tuple<ISNEvent, bool>> Observe() { throw new NotImplementedException(); }

		public async Task UpdateAsync()
		{
			var until = DateTime.Now;
			var filtered = new List<SNEvent2015.EventData>();

			for (var i = 0; i < 5; i++)
			{
				var items = default(List<SNEvent2015.EventData>);
				// The two branches take the list either from the items member or from the whole
				// decoded value.
				AKJson.Decode(await rest.GetRequestAsync("s7/events",
					new[] { "camera_id", channel.Id },
					new[] { "count", this.count.ToString() },
					new[] { "filter_continuous", "true" },
					new[] { "order_type", "desc" },
					new[] { "until", until.ToUriString() }
					)).Match(
						it => items = AKJson.TransformObject<List<SNEvent2015.EventData>>(it["items"]),
						it => items = AKJson.TransformObject<List<SNEvent2015.EventData>>(it)
					);


				// With count 20 and 15 events already kept, at most 5 good items are taken from
				// this page.
				var shortfall = this.count - filtered.Count;
				filtered.AddRange(items.Where(IsGoodEvent).Take(shortfall));
				// A page shorter than count means nothing older is left. With count 20, a full
				// page of 20 holding 12 good events leads to another request.
				if (filtered.Count >= this.count || items.Count < this.count || items.Count == 0) break;

				// The next page ends at the earliest start time in this page; a time that cannot
				// be parsed counts as the current until.
				until = items.Min(it => it.start_time.ParseDatetime() ?? until);
			}

			// Only ids not already held are wrapped, so events already held keep their existing
			// objects.
			foreach (var item in filtered.Where(x => collection.All(y => x.id != y.Id)).ToList())
				SNUtils.SafeCall(() => collection.Add(new SNEvent2015(channel, item, rest,logger)));

			// This also drops events added through Add when their ids are not in this update's
			// result.
			foreach (var x in collection.Where(y => filtered.All(x => x.id != y.Id)).ToList())
				collection.Remove(x);

			// New events were appended after the held ones; the list is kept newest first.
			collection = collection.OrderByDescending(it => it.StartTime).ToList();
		}
		/// <summary>
		/// Exact, case-sensitive match against the topic list; a null topic passes.
		/// </summary>
		static bool IsGoodEvent(SNEvent2015.EventData data)
		{
			if (garbagedTopics.Contains(data.topic)) return false;
			return true;
		}
	}
}
