/*
 * Represents one location (zone) built from server location data: the constructor registers it as
 * the factory's default zone, copies id and coordinates, then calls Update, which can be called
 * again with fresh data to refresh name, arming state and time zone. Changes to the arming state
 * are pushed through a subject, and Observe replays the current instance ahead of them. Server
 * work goes through the REST object: arming or disarming followed by a zone refresh, loading plans
 * after refreshing channels, listing arm and disarm incidents, and building filtered event
 * collections. A websocket loop reports camera online states into matching channels. Nested
 * classes describe the JSON shapes that are decoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORVITRO;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using PelraNia.Interfaces;
using PelraNia.Implementations;


namespace PelraNia.Api2015
{
	public class SNZone2015 : ISNZone
	{
		#region Fields

		private readonly ISNOrganization organization;
		private bool _securityEnabled;
		private readonly ISNRestApi rest;
		private readonly ISNFactory factory;		
		private readonly ISNDebugging debugging;
		private TimeZoneInfo timeZone;
		/// <summary>
		/// Emits this zone each time SecurityEnabled actually changes value; Observe appends it
		/// after the current instance.
		/// </summary>
		private Subject<SNZone2015> _subject = new Subject<SNZone2015> ();
		/// <summary>
		/// Topic texts keyed by topic key, filled by the constructor from every module; a key
		/// repeated across modules keeps the last value, because the indexer overwrites instead of
		/// throwing.
		/// </summary>
		internal readonly Dictionary<string, SNLocationData2015.ModuleData.TopicData> topics = new Dictionary<string, SNLocationData2015.ModuleData.TopicData>();
		/// <summary>
		/// Fixed offset used by GetUtcOffset only when no TimeZoneInfo was resolved.
		/// </summary>
		TimeSpan utcOffset = TimeSpan.Zero;

		#endregion

		#region Ctor

		/// <summary>
		/// Leaves Id, Name, Channels and the injected services unset; only the subject and the
		/// topic dictionary are created.
		/// </summary>
		public SNZone2015()
		{
		}

		#endregion

		#region ISNZone

		public ISNOrganization Organization
		{
			get
			{
				return organization;
			}
		}

		public string Id { get; private set; }

		public string Name { get; private set; }

		public bool SecurityEnabled
		{
			get
			{
				return _securityEnabled;
			}
			// Notifies only on a real change, so an Update that carries the same armed value emits
			// nothing.
			internal set
			{
				if (_securityEnabled != value) {
					_securityEnabled = value;
					_subject.OnNext(this);
				}
			}
		}

		public double Latitude { get; private set; }

		public double Longitude { get; private set; }

		public ISNChannelCollection Channels { get; private set; }

		#endregion

		#region ISNZone2015

		public SNZone2015 (ISNFactory factory, ISNOrganization organization, SNLocationData2015 data, ISNRestApi rest)
		{
			this.factory = factory;
			this.rest = rest;
			this.organization = organization;
			this.debugging = factory.ResolveLogger();
			// Registered before Update runs and before Channels exists, so Channels is still null
			// while Update executes.
			factory.DefaultZone = this;

			Id = data.id;
			Latitude = data.latitude;
			Longitude = data.longitude;

			Update (data);

			// Flattens the topics of all modules into one lookup.
			foreach (var t in data.modules.SelectMany(it => it.Value.topics)) {
				topics [t.Key] = t.Value;
			}


			Channels = factory.NewChannelCollection ();
		}

		/// <summary>
		/// Returns the Russian text when the language string contains "ru", for example "ru-RU",
		/// and otherwise the English one; an unknown key is returned unchanged.
		/// </summary>
		public string GetLocalizedTopicName(string topic)
		{
			if (topics.ContainsKey(topic)) {
				if (Localization.Language.Contains("ru")) {
					return topics[topic].ru;
				}
				return topics[topic].en;
			}
			return topic;
		}

		public void Update(SNLocationData2015 data)
		{
			// Name precedence is kp_zone, then name, then empty. When kp_zone exists but has no
			// "name" key, Name keeps its previous value instead of being cleared.
			if (data.kp_zone != null)
			{
				if (data.kp_zone.ContainsKey("name"))
				{
					Name = data.kp_zone["name"];
				}
			}
			else if(data.name != null)
			{
				Name = data.name;
			}
			else
			{
				Name = "";
			}
			// Compared case-insensitively, so "True" arms the zone, while null or any other text
			// means disarmed.
			SecurityEnabled = (data.armed ?? "").ToLower() == "true";
		    // When this lookup leaves timeZone null, GetUtcOffset falls back to utcOffset.
		    SNUtils.SafeCall(() =>
		    {
                timeZone = factory.FindSystemTimeZoneById((data.timezone));
		    });

			// time_zone_minutes wins unless it is zero. For example, 0 and a tz_offset of 180 give
			// a three-hour offset, so a real zero in time_zone_minutes also defers to tz_offset.
			utcOffset = TimeSpan.FromMinutes(data.time_zone_minutes != 0 ? data.time_zone_minutes : data.tz_offset);
		}

		public IObservable<ISNZone> Observe()
		{
			// Subscribers get the current zone first; Concat subscribes to the subject only after
			// that single item completes, then passes on each later change.
			return new SNZone2015[]{ this }.ToObservable().Concat (_subject.AsObservable());
		}

		public async Task ToggleSecurityAsync()
		{
			// The action is the opposite of the current state: an armed zone with Id "42" posts to
			// "s7/locations/42/disarm". The zones are then reloaded rather than SecurityEnabled
			// being flipped locally.
			await rest.PostRequestAsync("s7/locations/" + Id + "/" + (SecurityEnabled ? "disarm" : "arm"));
			await Organization.Zones.UpdateAsync ();
		}

		public bool IsPushNotificationsEnabled
		{
			get
			{
				// True when any server subscription refers to this zone's Id.
				return organization.Server.Subscriptions.Any(it => it.ZoneId == Id);
			}
		}

		public async Task Subscribe()
		{
			await organization.Server.Subscriptions.SubscribeAsync(this);
		}

		public async Task Unsubscribe()
		{
			await organization.Server.Subscriptions.UnsubscribeAsync(this);
		}

		public ISNEventCollection GetEvents(SNEventFilter filter)
		{
			// The filter is copied so the returned collection does not share the caller's
			// instance. The assertion expects the filter to target this zone.
			filter = filter.ShallowCopy();
			debugging.Assert(filter.Zone == this);
			return new SNEventFilteredCollection2015(filter, rest, debugging);
		}

		public async Task<ISNPlan[]> GetPlans()
		{
			// Refreshed first because GetPlanItems matches plan entries to Channels by id.
			await Channels.UpdateAsync();

			var json = await rest.GetRequestAsync("s7/plans", new []{ new [] { "location_id", Id } });
			return AKJson.Decode<List<PlanData>>(json).Select(it => new SNPlan2015(rest, it.id, it.name, it.image, GetPlanItems(it))).ToArray();
		}

		/// <summary>
		/// A plan with positions is read from positions even if it also has extensions. Position
		/// entries of type "CHANNEL" without a matching channel are dropped.
		/// </summary>
		private SNPlanItem[] GetPlanItems(PlanData plan)
		{
			if (plan.positions != null)
			{
				return plan.positions.Where(it => it.type == "CHANNEL")
					.Select(it => new SNPlanItem
					{
						X = it.x,
						Y = it.y,
						Angle = it.@params.ToMonad().SelectValue(p => p.angle),
						Channel = Channels.FirstOrDefault(ch => ch.Id == it.item_id),
					})
					.Where(it => it.Channel != null)
					.ToList()
					.ToArray();
			}
			else if (plan.extensions != null)
			{
				// Camera extensions map entity coordinates rotated: X takes y and Y takes 1 - x,
				// so x=0.2, y=0.7 becomes X=0.7, Y=0.8. Null extensions, entities and params are
				// skipped, but an entity with no matching channel is kept with Channel null.
				return plan.extensions.Where(ext => ext?.type == "camera")
					.SelectMany(ext => ext.entities,
						(ext, entity) => new {ext, entity})
					.Where(a => a.entity != null)
					.Where(a => a.entity.@params != null)
					.Select(a => new {a, a.entity.@params})
					.Select(a => new SNPlanItem
					{
						X = a.@params.y,
						Y = 1 - a.@params.x,
						Angle = a.@params.angle,
						Channel = Channels.FirstOrDefault(ch => ch.Id == a.a.entity.id)
					})
					.ToArray();
			}
			else
			{
				// A plan with neither list yields an empty array.
				return new SNPlanItem[0];
			}
		}

		/// <summary>
		/// Runs in the background and returns immediately. One socket and one message subscription
		/// are created, and Start is awaited again in a loop until the token is cancelled, so every
		/// reconnect reuses the same socket and handler.
		/// </summary>
		public void StartCamerasState (CancellationToken token)
		{
			GGUtils.AsyncVoid (async () =>
			{
				ISNWebSocket web = factory.NewWebSocket("/s7/ws/cameras_monitor?location_id=" + Id);
				web.ObserveMessages().Subscribe(OnRealtimeMessage);

				while (!token.IsCancellationRequested)
				{
					await web.Start(token);
				}
			});
		}

		/// <summary>
		/// A "state" message carries one camera; a "syncpoint" message carries a list. Each camera
		/// sets online when its flag equals "true" in any case, and entries without a matching
		/// SNChannel2015 are ignored. Any exception is logged and swallowed, so one bad message
		/// does not end the socket loop.
		/// </summary>
		private void OnRealtimeMessage(string json)
		{
			try
			{
				var msg = AKJson.DecodeOrNull<RealtimeMessage>(json);
				if (msg.@event == "state")
				{
					var data = AKJson.TransformObject<RealtimeMessage.CamerasStateData>(msg.data);
                    var ch = Channels.OfType<SNChannel2015>().FirstOrDefault(it => it.Id == data.camera_id);
					if (ch != null)
					{
						ch.SetOnline(data.online.ToLower() == "true");
					}
				}
				else if (msg.@event == "syncpoint")
				{
					var datas = AKJson.TransformObject<List<RealtimeMessage.CamerasStateData>>(msg.data);
					foreach (var data in datas)
					{
                        var ch = Channels.OfType<SNChannel2015>().FirstOrDefault(it => it.Id == data.camera_id);
                        if (ch != null)
                        {
                            ch.SetOnline(data.online.ToLower() == "true");
                        }
					}
				}
			}
			catch (Exception ex)
			{
				ex.LogException();
			}
		}

        /// <summary>
        /// With a resolved time zone, the offset is computed for the given date, including daylight
        /// saving; otherwise the fixed utcOffset is returned.
        /// </summary>
        public TimeSpan GetUtcOffset (DateTime utcDate)
        {
            if (timeZone != null)
            {
                return timeZone.GetUtcOffset(utcDate);
            }
            return utcOffset;
        }

        #endregion

		public async Task<SNIncident[]> GetIncidentsAsync()
		{
		    // Requests only arm and disarm incidents for this location, newest first.
		    var json = await rest.GetRequestAsync("s7/incidents",
		        new[]
		        {
                    new []{"type", "LOCATION_ARMED,LOCATION_DISARMED"},
                    new []{"location_id", Id},
                    new [] {"order_type", "desc" }
		        });

		    // A failed decode gives an empty array. Entries whose created_at does not parse, or
		    // whose type is neither of the two requested, are dropped, and server order is kept.
		    return (AKJson.DecodeOrNull<List<IncidentDto>>(json) ?? new List<IncidentDto>())
                .Select(it => new {it, date = it.created_at.ParseDatetime()})
                .Where(it => it.date.HasValue)
                .Select(it => new {it, isArmed = it.it.type == "LOCATION_ARMED"})
                .Select(it => new {it, isDisarmed = it.it.it.type == "LOCATION_DISARMED"})
                .Where(it => it.it.isArmed || it.isDisarmed)
                .Select(it => new SNIncident
                {
                    Date = it.it.it.date.Value,
                    IsLocationArmedType = it.it.isArmed,
                    IsLocationDisarmedType = it.isDisarmed
                })
                .ToArray();
		}

        /// <summary>
        /// The event name decides how data is converted later: one CamerasStateData for "state", a
        /// list for "syncpoint".
        /// </summary>
        [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public class RealtimeMessage
		{
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string @event;

			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public object data;

      [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
      public class CamerasStateData
			{
				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public string camera_id;

				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public string online;

				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public class State
				{
					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public string storage_not_available;

					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public string frame_rate_too_low;

					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public string too_dark;

					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public string too_bright;

					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public string too_blurry;

					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public string camera_shifted;

					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public string too_blockiness;
				}
			}

		  [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		  public class LocationsUpdatedData
		  {
		    [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		    public string armed;

		    [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		    public string online;

		    [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		    public string id;
		  }
    }

		#region PlanData

		/// <summary>
		/// GetPlanItems reads positions when they are present and extensions otherwise.
		/// </summary>
		[AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
		public class PlanData
		{
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string id { get; set; }

			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string name { get; set; }

			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string image { get; set; }

			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public List<PlanItemData> positions { get; set; }

			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public List<ExtensionData> extensions { get; set; }

			[AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
			public class PlanItemData
			{
				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public string type { get; set; }

				/// <summary>
				/// x and y stay at -1 unless the decoded JSON sets them.
				/// </summary>
				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public float x { get; set; } = -1;

				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public float y { get; set; } = -1;

				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public string item_id { get; set; }

				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public ParamsData @params { get; set; }

				[AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
				public class ParamsData
				{
					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public float angle { get; set; }
				}
			}

			[AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
			public class ExtensionData
			{
				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public List<EntityData> entities { get; set; }

				[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
				public string type { get; set; }

				[AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
				public class EntityData
				{
					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public string name { get; set; }

					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public string id { get; set; }

					[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
					public ParamsData @params { get; set; }

					[AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
					public class ParamsData
					{
						[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
						public float angle { get; set; }

						/// <summary>
						/// These coordinates are rotated by GetPlanItems before they become an
						/// SNPlanItem.
						/// </summary>
						[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
						public float x { get; set; }

						[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
						public float y { get; set; }
					}
				}
			}
		}
		#endregion


        /// <summary>
        /// created_at is parsed with ParseDatetime, and type is matched against LOCATION_ARMED and
        /// LOCATION_DISARMED.
        /// </summary>
        [AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
        public class IncidentDto
        {
            public string created_at { get; set; }
            public string type { get; set; }
        }
	}
}
