/*
 * Wraps one event record read from JSON into an ISNEvent, with the nested EventData classes
 * mirroring the payload's keys. The four-argument constructor copies id, times and level, builds a
 * display name from the topic, and picks one snapshot whose path, SVG annotation and bounding box
 * drive every later image request. Miniature and snapshot bytes are first looked up in the shared
 * DefaultServices cache, downloaded through the injected ISNRestApi when absent, and stored back
 * under keys built from size and id. Snapshot bytes are then passed with AnnotationSvg through
 * AddAnnotation. The parameterless constructor leaves rest, Channel and the data unset.
 */
namespace PelraNia.Api2015
{
	using TORVITRO;
	using PelraNia.Implementations;
	using PelraNia.Interfaces;
	using static AKJson;
	using SerializableAttribute = AKJson.SerializableAttribute;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	public class SNEvent2015 : ISNEvent
	{
		/// <summary>
		/// Set to the same path as SnapshotUri; GetMiniatureAsync appends size and crop arguments
		/// to it rather than using a separate thumbnail address.
		/// </summary>
		public string MiniatureUri = null;

		public string SnapshotUri = null;

		public string AnnotationSvg = null;
		/// <summary>
		/// Crop region for miniatures, taken from the chosen snapshot or from params.object; when
		/// null, no crop arguments are added to the miniature URI.
		/// </summary>
		readonly EventData.BoundingBoxData bounding_box = null;

		readonly ISNRestApi rest;

		/// <summary>
		/// Field names match the JSON keys; the @ prefix lets keywords such as class, object,
		/// params and operator serve as names.
		/// </summary>
		[Serializable(SerializableModes.WhiteList)]
		public class EventData
		{

			[Serializable(SerializableModes.WhiteList)]
			public class BoundingBoxData
			{
				[Serializable(SerializableModes.WhiteList)]
				public double top = 0;
				[Serializable(SerializableModes.WhiteList)]
				public double left = 0;
				[Serializable(SerializableModes.WhiteList)]
				public double right = 0;
				[Serializable(SerializableModes.WhiteList)]
				public double bottom = 0;
			}

			[Serializable(SerializableModes.WhiteList)]
			public class ParamsData
			{
				[Serializable(SerializableModes.PublicProperties)]
				public class ObjectData
				{
					[Serializable(SerializableModes.PublicProperties)]
					public class ClassData
					{
						public string @class { get; set; }
						public double similarity { get; set; }
					}

					public BoundingBoxData bounding_box { get; set; }

					public List<ClassData> classes { get; set; }
				}

				[Serializable(SerializableModes.WhiteList)]
				public ObjectData @object = null;

				[Serializable(SerializableModes.WhiteList)]
				public class PlateData
				{
					[Serializable(SerializableModes.WhiteList)]
					public class ListData
					{
						[Serializable(SerializableModes.WhiteList)]
						public string name = null;
					}
					[Serializable(SerializableModes.WhiteList)]
					public string number = null;
					[Serializable(SerializableModes.WhiteList)]
					public string state = null;
					[Serializable(SerializableModes.WhiteList)]
					public ListData list = null;
				}

				[Serializable(SerializableModes.WhiteList)]
				public class IdentityData
				{
					[Serializable(SerializableModes.WhiteList)]
					public class FaceData
					{
						[Serializable(SerializableModes.WhiteList)]
						public string first_name = null;
						[Serializable(SerializableModes.WhiteList)]
						public string last_name = null;
					}
					[Serializable(SerializableModes.WhiteList)]
					public FaceData face = null;
					[Serializable(SerializableModes.WhiteList)]
					public class ListData
					{
						[Serializable(SerializableModes.WhiteList)]
						public string name = null;
					}
					[Serializable(SerializableModes.WhiteList)]
					public ListData list = null;
					[Serializable(SerializableModes.WhiteList)]
					public class PersonsData
					{
						[Serializable(SerializableModes.WhiteList)]
						public FaceData face = null;
						[Serializable(SerializableModes.WhiteList)]
						public ListData list = null;
						[Serializable(SerializableModes.WhiteList)]
						public double similarity = 0;
					}
					[Serializable(SerializableModes.WhiteList)]
					public List<PersonsData> persons = null;
					[Serializable(SerializableModes.WhiteList)]
					public class PlateData
					{
						[Serializable(SerializableModes.WhiteList)]
						public string number = null;
						[Serializable(SerializableModes.WhiteList)]
						public string owner = null;
						[Serializable(SerializableModes.WhiteList)]
						public string state = null;
						[Serializable(SerializableModes.WhiteList)]
						public string id = null;
					}
					[Serializable(SerializableModes.WhiteList)]
					public PlateData plate = null;
					[Serializable(SerializableModes.WhiteList)]
					public List<ListData> lists = null;
					[Serializable(SerializableModes.WhiteList)]
					public object status = null;
				}
				[Serializable(SerializableModes.WhiteList)]
				public double similarity = .0;
				/// <summary>
				/// Typed as object because the payload holds either a dictionary (read by
				/// GetIdentity2015) or a list (read by GetIdentity2017).
				/// </summary>
				[Serializable(SerializableModes.WhiteList)]
				public object identity = null;

				[Serializable(SerializableModes.WhiteList)]
				public PlateData plate = null;

				[Serializable(SerializableModes.WhiteList)]
				public string @operator = null;

				[Serializable(SerializableModes.WhiteList)]
				public string number = null;

				/// <summary>
				/// A list-shaped identity is not an IDictionary, so this returns null instead of
				/// transforming it, and the face branches then fall back to the plain topic name.
				/// </summary>
				internal IdentityData GetIdentity2015()
				{
					if (identity is IDictionary)
						return AKJson.TransformObject<IdentityData>(identity);
					else
						return null;
				}

				/// <summary>
				/// Has no shape check, so what a dictionary-shaped identity yields depends on
				/// TransformObject.
				/// </summary>
				internal List<IdentityData2017> GetIdentity2017()
				{
					return AKJson.TransformObject<List<IdentityData2017>>(identity);
				}

				[Serializable(SerializableModes.PublicProperties)]
				public class IdentityData2017
				{
					[Serializable(SerializableModes.PublicProperties)]
					public class FaceData
					{
						public string first_name { get; set; }
						public string last_name { get; set; }
						public double similarity { get; set; }
					}

					[Serializable(SerializableModes.PublicProperties)]
					public class ListData
					{
						public string name { get; set; }
					}

					public List<FaceData> faces { get; set; }

					public ListData list { get; set; }
				}
			}

			[Serializable(SerializableModes.WhiteList)]
			public class SnapshotData
			{
				[Serializable(SerializableModes.WhiteList)]
				public class MetadataData
				{
					[Serializable(SerializableModes.WhiteList)]
					public List<BoundingBoxData> bounding_boxes = null;
					[Serializable(SerializableModes.WhiteList)]
					public BoundingBoxData bounding_box = null;
				}
				[Serializable(SerializableModes.WhiteList)]
				public string path = null;

				[Serializable(SerializableModes.WhiteList)]
				public string tag = null;

				[Serializable(SerializableModes.WhiteList)]
				public string type = null;

				[Serializable(SerializableModes.WhiteList)]
				public string annotation = null;

				[Serializable(SerializableModes.WhiteList)]
				public MetadataData metadata = null;
			}

			[Serializable(SerializableModes.WhiteList)]
			public string camera_id = null;

			[Serializable(SerializableModes.WhiteList)]
			public string id = null;

			[Serializable(SerializableModes.WhiteList)]
			public string name = null;

			[Serializable(SerializableModes.WhiteList)]
			public string start_time = null;

			[Serializable(SerializableModes.WhiteList)]
			public string end_time = null;

			[Serializable(SerializableModes.WhiteList)]
			public int level = 0;

			[Serializable(SerializableModes.WhiteList)]
			public List<SnapshotData> snapshots = null;

			[Serializable(SerializableModes.WhiteList)]
			public ParamsData @params = null;

			[Serializable(SerializableModes.WhiteList)]
			public string topic = null;

			[Serializable(SerializableModes.WhiteList)]
			public string source = null;

			[Serializable(SerializableModes.WhiteList)]
			public string comment = null;
			
		}

		internal readonly EventData _data;

		public SNEvent2015()
		{ }

		public SNEvent2015(ISNChannel owner, EventData data, ISNRestApi rest, ISNDebugging debugging)
		{
			this.rest = rest;
			Channel = owner;
			_data = data;
			Id = data.id;
			// Missing or unparsable times become DateTime.MinValue; ToLocatizedInterval reads a
			// MinValue end as "no end time".
			StartTime = SNUtils.ParseDatetime(data.start_time, DateTime.MinValue);
			EndTime = SNUtils.ParseDatetime(data.end_time, DateTime.MinValue);

			Level = data.level;
			// Runs after Channel, StartTime and EndTime are assigned, because GetDisplayName reads
			// Channel.Zone and the SignalLoss text uses both times.
			Name = GetDisplayName(data);
			if (data.snapshots != null)
			{
				// Keeps only the highest-weighted snapshot; OrderByDescending is stable, so on a
				// tie the earlier snapshot in the list wins. With no snapshots, both URIs stay
				// null and GetMiniatureAsync returns null.
				foreach (var snapshot in data.snapshots
					.OrderByDescending(GetSnapshotWeight)
					.Take(1)
					.ToList())
				{
					SnapshotUri = snapshot.path;
					MiniatureUri = snapshot.path;
					AnnotationSvg = snapshot.annotation;
					bounding_box = GetBoundingBox(data, snapshot);
				}
			}
		}

		/// <summary>
		/// Type dominates tag. For example, FULLSCREEN with best_view scores 102, FULLSCREEN with
		/// initial scores 101, and THUMBNAIL with best_view scores 2. THUMBNAIL adds nothing, so it
		/// ties with an unknown type.
		/// </summary>
		private int GetSnapshotWeight(EventData.SnapshotData snapshot)
		{
			var weight = 0;
			if (snapshot.type == "FULLSCREEN")
				weight += 100;
			else if (snapshot.type == "THUMBNAIL")
				weight += 0;
			if (snapshot.tag == "best_view")
				weight += 2;
			else if (snapshot.tag == "initial")
				weight += 1;
			return weight;
		}

		/// <summary>
		/// Precedence is the snapshot's single bounding_box, then the first entry of
		/// bounding_boxes, then params.object.bounding_box reached through the ToMonad selector
		/// chain.
		/// </summary>
		private static EventData.BoundingBoxData GetBoundingBox(EventData data, EventData.SnapshotData snapshot)
		{
			if (snapshot.metadata != null)
			{
				var metadata = snapshot.metadata;
				if (metadata.bounding_box != null)
					return metadata.bounding_box;
				if (metadata.bounding_boxes != null)
				{
					var box = metadata.bounding_boxes.FirstOrDefault();
					if (box != null)
						return box;
				}
			}
			return data
				.ToMonad()
				.Select(it => it.@params)
				.Select(it => it.@object)
				.Select(it => it.bounding_box);
		}

		/// <summary>
		/// Each topic group builds its own text. Face branches that find no identity, unknown
		/// topics, and any exception raised while building the text all end at the final localized
		/// topic name. zone is read before the try, so a failure there is not caught.
		/// </summary>
		private string GetDisplayName(EventData @event)
		{
			var zone = Channel.Zone;
			try
			{
				var topic = @event.topic;
				if (new[] {
					"ObjectInside",
					"AbandonedItem",
					"Loitering",
					"LineCrossed",
					}.Contains(topic))
					return @event.source;
				else
				if (new[] {
					"BolidAccessGranted",
					"BolidAccessDenied",
					"BolidEnableRelay",
					"BolidDisableRelay",
					"BolidCodeBruteForce",
					"BolidPass",

					"NetpingActivated",

					"PacsPassAllowedByButton",
					"PacsAPConnected",
					"PacsAccessAllowed",
					"PacsPass",
					"PacsPassInUnlockedMode",
					"PacsAPModeChanged",
					"PacsAccessDeniedForbiddenTime",
					"PacsAccessDeniedUnknownAO",
					"PacsInbreak",
					"PacsAccessDenied",
					"PacsAccessDeniedNotAllowPass",
					"PacsAPHoldDown",
					"PacsAPNotConnected",
					"PacsAccessDeniedForbiddenAP",
					}.Contains(topic))
					return @event.source + ": " + zone.GetLocalizedTopicName(@event.topic);
				else
				if (new[] {
					"SignalLoss",
					}.Contains(topic))
					return zone.GetLocalizedTopicName(@event.topic) + ToLocatizedInterval(StartTime, EndTime);
				else
				if (new[] {
					"Custom",
					}.Contains(topic))
					return @event.source + ": " + @event.comment;
				else
				if (new[] {
					"FaceInList",
					}.Contains(topic))
				{
					// Null when identity is not a dictionary; the method then falls through to the
					// plain localized topic name.
					var person = @event.@params.GetIdentity2015();
					if (person != null)
					{
						// The "##" format drops the fraction and prints nothing for zero: a
						// similarity of 0.873 gives "87", while 0.0 gives an empty string.
						return person.face.first_name + " " + person.face.last_name + " " +
							(@event.@params.similarity * 100.0).ToString("##") + "%, \"" + person.list.name + "\"";
					}
				}
				else
				if (new[] { "FaceDetected", }.Contains(topic))
				{
					var person = @event.@params.GetIdentity2015();

					// Trim strips the leading or trailing spaces and colons, so an empty persons
					// list yields just the topic name instead of "Topic: ".
					return (zone.GetLocalizedTopicName(@event.topic) + ": " +
						string.Join(", ",
							person.persons.Select(it =>
								it.face.first_name + " " + it.face.last_name + " " +
									(it.similarity * 100.0).ToString("##") + "% \"" + it.list.name + "\"")))
						.Trim(new[] { ' ', ':' });
				}
				else
					if (new[] { "FaceMatched" }.Contains(topic))
				{
					// Picks the identity whose best face has the highest similarity, then that
					// identity's best face. For example, given faces {0.6} and {0.5, 0.9}, the
					// second identity and its 0.9 face are chosen.
					var identities = @event.@params.GetIdentity2017();
					if (identities != null)
					{
						var result = identities
							.Where(p => p.faces?.Count > 0)
							.OrderByDescending(p => p.faces.Max(f => f.similarity))
							.FirstOrDefault();
						if (result != null)
						{
							var first_face = result.faces.OrderByDescending(it => it.similarity).FirstOrDefault();
							return first_face.first_name + " " + first_face.last_name + " " +
								(first_face.similarity * 100.0).ToString("##") + "%, \"" + result.list.name + "\"";
						}
					}
				}
				else
				if (new[] { "PlateInList", "PlateDetected", "PlateNotIdentified", }.Contains(topic))
				{
					// Owner and list text are appended only when present. With number N1, state S,
					// owner O and list L, the result is "N1, S, O: Topic "L"". The list name comes
					// from the single list first, otherwise from the first entry of lists.
					var person = @event?.@params?.GetIdentity2015();

					var plate = @event?.@params?.plate;

					var owner = (string)person?.plate?.owner?.ToMonad(it => ", " + it);
					var list = (string)(person?.list ?? person?.lists?.FirstOrDefault())?.name?.ToMonad(it => $" \"{it}\"");

					return $@"{plate.number}, {plate.state}{owner}: {
							zone.GetLocalizedTopicName(@event.topic)}{list}";
				}
				else
					if (new[] { "BerlioSaleCheck", "BerlioReturnCheck", "BerlioCancelCheck", "BerlioTOCheck", "BerlioVRCheck", "BerlioLNRCheck" }.Contains(topic))
				{
					// Produces the form "source, operator: Topic #number".
					return @event.source + ", " + @event.@params.@operator + ": " + zone.GetLocalizedTopicName(@event.topic) + " #" + @event.@params.number;
				}
			}
			catch (Exception ex)
			{
				// The exception is logged and not rethrown, so the name falls back to the
				// localized topic name below.
				ex.LogException();
			}

			return zone.GetLocalizedTopicName(@event.topic);
		}

		/// <summary>
		/// Returns " to HH:mm, dd MMM" for the end time, or an empty string when the end is
		/// unknown. The time is shifted into the zone's clock by converting to UTC and adding the
		/// zone's offset at that moment. The "ru" language selects the Russian connecting word.
		/// </summary>
		private string ToLocatizedInterval(DateTime start, DateTime end)
		{
			if (end == DateTime.MinValue)
				return "";
			var ofs = Channel.Zone.GetUtcOffset(end);
			start = start.ToUniversalTime().Add(ofs);
			end = end.ToUniversalTime().Add(ofs);
			return (Localization.Language == "ru" ? " до " : " to ") + end.ToString("HH:mm, dd MMM");
		}

		/// <summary>
		/// The cache key joins the size with SNUtils.GetId, so each requested size is cached
		/// separately. An empty cached array counts as a miss.
		/// </summary>
		public byte[] TryGetMiniature(int width, int height)
		{
			var bytes = DefaultServices.Instance.GetFromCache(
				"Miniature_" + width + "_" + height + SNUtils.GetId(this));

			if (bytes == null || bytes.Length == 0)
				return null;

			return bytes;
		}

		/// <summary>
		/// Tries the cache first and downloads only on a miss, then stores the download under the
		/// same key TryGetMiniature reads.
		/// </summary>
		public async Task<byte[]> GetMiniatureAsync(int width, int height)
		{
			if (string.IsNullOrEmpty(MiniatureUri))
				return null;

			var bytes = TryGetMiniature(width, height);
			GGDebug.Assert(bytes == null || bytes.Length > 50, "bytes array too small");
			if (bytes != null && bytes.Length > 0)
				return bytes;

			// Replace turns any comma decimal separators into dots, since string.Format uses the
			// current culture for the doubles.
			var uri = SNUtils.AppendUriArgFormat(MiniatureUri, "size={0}x{1}", width, height);
			if (bounding_box != null)
				uri += string.Format("&left={0}&top={1}&right={2}&bottom={3}",
					bounding_box.left, bounding_box.top, bounding_box.right, bounding_box.bottom)
					.Replace(',', '.');

			try
			{
				// A failed download is logged and rethrown, so nothing is written to the cache in
				// that case.
				bytes = await rest.DownloadAsync(uri);
				GGDebug.Assert(bytes == null || bytes.Length > 50, "bytes array too small");
			}
			catch (Exception ex)
			{
				ex.LogException();
				throw;
			}

			DefaultServices.Instance.PutToCache(
				"Miniature_" + width + "_" + height + SNUtils.GetId(this), bytes);

			return bytes;
		}

		/// <summary>
		/// Keyed by Id alone, because only one snapshot size is kept.
		/// </summary>
		public byte[] TryGetSnapshot()
		{
			var bytes = DefaultServices.Instance.GetFromCache(
				"Snapshot_" + Id);

			return AddAnnotation(bytes);
		}

		/// <summary>
		/// Never consults the cache; it always downloads and overwrites the cached entry.
		/// </summary>
		public async Task<byte[]> GetSnapshotAsync()
		{
			var bytes = await rest.DownloadAsync(SnapshotUri);

			DefaultServices.Instance.PutToCache(
				"Snapshot_" + Id, bytes);

			return AddAnnotation(bytes);
		}

		/// <summary>
		/// When rendering fails, the error is logged and the unannotated bytes are returned. Null
		/// input is passed through unchanged.
		/// </summary>
		private byte[] AddAnnotation(byte[] bytes)
		{
			if (bytes != null)
			{
				try
				{
					bytes = DefaultServices.Instance.RenderSvg(bytes, AnnotationSvg);
				}
				catch (Exception ex)
				{
					ex.LogException();
				}
			}
			return bytes;
		}
		/// <summary>
		/// All of these are assigned only in the four-argument constructor; the parameterless
		/// constructor leaves them at their defaults.
		/// </summary>
		public DateTime StartTime { get; private set; }
		public DateTime EndTime { get; private set; }
		public int Level { get; private set; }
		public ISNChannel Channel { get; private set; }
		public string Id { get; private set; }
		public string Name { get; private set; }
	}
}
