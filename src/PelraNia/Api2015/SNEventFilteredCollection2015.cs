/*
 * Pages through server events for one zone or one channel. GetParams turns the stored filter into
 * query pairs for s7/events, and MergeCollection adds decoded events not yet held, matched by id.
 * A plain load also drops held events missing from the reply. Once LoadNext runs, that removal
 * stops, and each call moves Since or Until past the held events to fetch the next page in either
 * direction.
 */
using TORVITRO;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System.Threading.Tasks;
using System.Linq;
using System;
using System.Collections.Generic;

namespace PelraNia.Api2015
{
	class SNEventFilteredCollection2015 : SNCollection<ISNEvent>, ISNEventCollection
	{
		public SNEventFilteredCollection2015(SNEventFilter filter, ISNRestApi rest, ISNDebugging debugging)
			: base(rest, false)
		{
			// A channel or a zone is required, because GetParams scopes the query with one and
			// FindChannel attaches each event through it.
			debugging.Assert(filter.Channel != null || filter.Zone != null);
			this.debugging = debugging;
			this.filter = filter.ShallowCopy();
		}

		protected override string GetUrl()
		{
			return "s7/events";
		}


		protected override string[][] GetParams()
		{
			var parameters = new List<string[]>();
			// A count below 1 is sent as 1; e.g. 0 or -5 becomes count=1.
			parameters.Add(new[] { "count", Math.Max(1, filter.Count).ToString() });
			parameters.Add(new[] { "filter_continuous", "true" });
			parameters.Add(new[] { "order_type", filter.IsAscOrder ? "asc" : "desc" });

			// A zone takes precedence: when both are set, camera_id is not sent.
			if (filter.Zone != null)
				parameters.Add(new[] { "location_id", filter.Zone.Id });
			else if (filter.Channel != null)
				parameters.Add(new[] { "camera_id", filter.Channel.Id });

			if (filter.Status != SNEventFilter.StatusTypes.None)
				parameters.Add(new[] { "status", filter.Status.ToString() });

			if (filter.Priority != null && filter.Priority.Count > 0)
				parameters.Add(new[] { "priority", string.Join(",", filter.Priority.Select(it => it.ToString())) });

			if (filter.Topics != null && filter.Topics.Count > 0)
				parameters.Add(new[] { "topics", string.Join(",", filter.Topics) });

			if (filter.Objects != null && filter.Objects.Count > 0)
				parameters.Add(new[] { "objects", string.Join(",", filter.Objects.Select(it => it.ToString())) });

			if (filter.FaceListIds != null && filter.FaceListIds.Count > 0)
				parameters.Add(new[] { "facelist_id", string.Join(",", filter.FaceListIds) });

			if (filter.PlateListIds != null && filter.PlateListIds.Count > 0)
				parameters.Add(new[] { "platelist_id", string.Join(",", filter.PlateListIds) });

			if (filter.Since != null)
				parameters.Add(new[] { "since", SNUtils.ToUriString(filter.Since.Value) });

			if (filter.Until != null)
				parameters.Add(new[] { "until", SNUtils.ToUriString(filter.Until.Value) });

			if (!string.IsNullOrEmpty(filter.Text))
				parameters.Add(new[] { "text", filter.Text });

			return parameters.ToArray();
		}

		public async Task<bool> LoadNext(int count)
		{
			// Paging must keep earlier pages, so removing events absent from the reply stays off
			// for this and all later merges.
			removeOld = false;
			filter.Count = count;
			if (filter.PassToFutureOrFalse)
			{
				debugging.Assert(_collection.Count > 0);
				// One second of overlap with the newest held event; e.g. newest at 10:00:05 gives
				// since 10:00:04, and the repeated event is then skipped by id.
				filter.Since = _collection.Max(it => it.StartTime).AddSeconds(-1);
			}
			else
			{
				debugging.Assert(_collection.Count > 0);
				filter.Until = _collection.Min(it => it.StartTime).AddSeconds(1);
			}

			var parameters = GetParams();
			var json = await rest.GetRequestAsync(GetUrl(), parameters);

			// The exact text "[]", or a page whose events are all held already (the overlap
			// alone, or an empty "items" list), counts as no more data.
			if (json == "[]")
				return false;

			var held = _collection.Count;
			MergeCollection(json);
			// True only when at least one new event was added.
			return _collection.Count > held;
		}

		private ISNChannel FindChannel(string cameraId)
		{
			if (filter.Zone != null)
				return filter.Zone.Channels.FirstOrDefault(it => it.Id == cameraId);

			if (filter.Channel != null && filter.Channel.Id == cameraId)
				return filter.Channel;

			return null;
		}

		protected override void MergeCollection(string json)
		{
			List<SNEvent2015.EventData> items = null;
			// One branch reads the list from the value's items field, the other takes the decoded
			// value itself as the list.
			AKJson.Decode(json).Match(
				it => { items = AKJson.TransformObject<List<SNEvent2015.EventData>>(it["items"]); },
				it => { items = AKJson.TransformObject<List<SNEvent2015.EventData>>(it); }
			);

			int count = 0;
			foreach (var item in items.Where(x => _collection.All(y => x.id != y.Id)).ToList())
			{
				// Events whose camera is not in the filter's zone, and is not the filter's
				// channel, are skipped.
				var channel = FindChannel(item.camera_id);
				debugging.Assert(channel != null);
				if (channel != null)
				{
					SNUtils.SafeCall(() => Add(new SNEvent2015(channel, item, rest, debugging)));
					++count;
				}
			}

			if (removeOld)
			{
				foreach (var item in _collection.Where(y => items.All(x => x.id != y.Id)).ToList())
				{
					Remove(item);
				}
			}
		}



		private readonly SNEventFilter filter;
		private readonly ISNDebugging debugging;
		private bool removeOld = true;
	}
}
