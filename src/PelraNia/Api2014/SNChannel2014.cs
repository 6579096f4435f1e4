/*
 * Wraps one camera channel decoded from a REST API JSON dictionary, holding its stream URIs,
 * online state and two event lists. The constructor seeds a fixed 1280x720 size and an empty topic
 * list, then runs Update, which the channel collection also calls later with fresh dictionaries.
 * Every Update pushes the channel into an internal subject, so Observe subscribers see the
 * instance first and then each refresh. Stream objects and snapshot requests are built from the
 * URIs that Update stores, and snapshot bytes pass through the shared cache under the sized URI.
 */
namespace PelraNia.Api2014
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using PelraNia.Implementations;
    using PelraNia.Interfaces;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;

    public class SNChannel2014 : ISNChannel
    {
        public string RtmpLiveUri;

        public string RtmpArchiveUri;

        public string SnapshotUri;

        public ISNZone Zone { get; private set; }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public bool Online { get; private set; }

        public int StreamWidth { get; private set; }

        public int StreamHeight { get; private set; }

        public string[] Topics { get; private set; }

        /// <summary>
        /// Feeds Observe. Update signals it after every refresh, including the one inside the
        /// constructor, which runs before anyone can subscribe.
        /// </summary>
        Subject<SNChannel2014> _subject = new Subject<SNChannel2014>();

        public ISNEventCollection Events {
            get;
            private set;
        }

        public ISNEventCollection Events16 {
            get;
            private set;
        }


        readonly ISNRestApi rest;

        readonly BehaviorSubject<DateTime?> muteUntil = new BehaviorSubject<DateTime?>(null);
        public IObservable<DateTime?> MuteUntil {
            get {
                return muteUntil;
            }
        }

        /// <summary>
        /// args must hold "id", and Update also indexes "name" and "snapshot_uri" directly, so a
        /// dictionary missing any of them throws KeyNotFoundException. Events (60 requested) and
        /// Events16 (8 requested) are built after Update, so they see the channel's final Id and
        /// URIs.
        /// </summary>
        public SNChannel2014(SNZone2014 owner, Dictionary<string, object> args, ISNRestApi rest)
        {
            this.rest = rest;
            this.Zone = owner;
            this.Id = args["id"].ToString();
            this.StreamWidth = 1280;
            this.StreamHeight = 720;
            this.Topics = new string[0];
            this.Update(args);
            this.Events = new SNEventCollection2014(this, 60, rest);
            this.Events16 = new SNEventCollection2014(this, 8, rest);
        }

        /// <summary>
        /// "rtmp_uri" is read after "rtmp_live", so it wins when both are present. Likewise a
        /// top-level "online" overrides the nested state.online. Optional keys that are absent
        /// leave the previous value in place rather than clearing it. Online becomes true only when
        /// the value's lowercased text is "true", so a boxed boolean true, whose text is "True",
        /// also counts.
        /// </summary>
        public void Update(Dictionary<string, object> args)
        {
            this.Name = args["name"].ToString();
            if (args.ContainsKey ("rtmp_live")) {
                this.RtmpLiveUri = args ["rtmp_live"].ToString ();
            }
            if (args.ContainsKey("rtmp_uri"))
            {
                this.RtmpLiveUri = args["rtmp_uri"].ToString();
            }
            if (args.ContainsKey("rtmp_archive"))
            {
                this.RtmpArchiveUri = args["rtmp_archive"].ToString();
            }
            this.SnapshotUri = args["snapshot_uri"].ToString();
            if(args.ContainsKey("state"))
            {
                // Precondition: "state" must hold an IDictionary with an "online" key, otherwise
                // the indexer or the ToString call throws.
                this.Online = (args["state"] as IDictionary)["online"].ToString().ToLower() == "true";
            }
            if(args.ContainsKey("online"))
            {
                this.Online = args["online"].ToString().ToLower() == "true";
            }
            _subject.OnNext(this);
        }

        public ISNPtz GetPtz()
        {
            return null;
        }

        /// <summary>
        /// Yields a single stream from the current URIs. The live URI doubles as the pseudo-live
        /// URI, and no timeline URI is given.
        /// </summary>
        public ISNChannelStream[] GetStreams()
        {
            return new ISNChannelStream[]
            {
                new SNChannelStream2014(this, rest)
                {
                    ArchiveUri = RtmpArchiveUri,
                    LiveUri = RtmpLiveUri,
                    PseudoLiveUri = RtmpLiveUri,
                    SnapshotUri = SnapshotUri,
                    TimelineUri = null,
                    Width = StreamWidth,
                    Height = StreamHeight
                }
            };
        }

        /// <summary>
        /// The one-item array completes synchronously on subscription, so Concat emits this channel
        /// first and then every later Update.
        /// </summary>
        public IObservable<ISNChannel> Observe()
        {
            return (new[] { this }).ToObservable().Concat(_subject);
        }

        /// <summary>
        /// Reads only the cache, keyed by the snapshot URI with a size argument appended, e.g.
        /// size=320x240. It returns whatever the cache holds for that key.
        /// </summary>
        public byte[] TryGetSnapshot(int width, int height)
        {
            var uri = SNUtils.AppendUriArgFormat(SnapshotUri, "size={0}x{1}", width, height);
            return DefaultServices.Instance.GetFromCache(uri);
        }
        DateTime _lastDownloadSnapshot = DateTime.MinValue;
        /// <summary>
        /// The two-minute timestamp is shared across all sizes. Example: a 320x240 call at 10:00
        /// downloads and stamps the time. A cached 640x480 call at 10:01 then returns the cached
        /// bytes, since the stamp is only one minute old. Any call made after 10:02 downloads again
        /// and overwrites the cache entry.
        /// </summary>
        public async Task<byte[]> DownloadSnapshotAsync(int width, int height)
        {
            var res = TryGetSnapshot(width, height);
            if(res == null || _lastDownloadSnapshot < DateTime.Now.AddMinutes(-2))
            {
                _lastDownloadSnapshot = DateTime.Now;
                var uri = SNUtils.AppendUriArgFormat(SnapshotUri, "size={0}x{1}", width, height);
                res = await rest.DownloadAsync(uri);
                DefaultServices.Instance.PutToCache(uri, res);
            }
            return res;
        }

        public byte[] GetSnapshot(DateTime time, int width, int height)
        {
            return null;
        }

        /// <summary>
        /// The fetched event is added to both Events and Events16, so both lists hold it whatever
        /// their request counts.
        /// </summary>
        public async Task<ISNEvent> GetEventAsync(string eventId)
        {
            var json = await rest.GetRequestAsync("me/events/" + eventId, new string[0][]);
            var dict = AKJson.DecodeOrNull<Dictionary<string, object>>(json);
            var res = new SNEvent2014(this, dict, rest);
            Events.Add(res);
            Events16.Add(res);
            return res;
        }

        /// <summary>
        /// Each call builds a new, independent collection. It is not Events or Events16.
        /// </summary>
        public ISNEventCollection GetEventsUntil(DateTime until, int count)
        {
            return new SNEventCollection2014(this, until, count, rest);
        }

        public ISNEventCollection GetEvents(SNEventFilter filter)
        {
            return new SNEventCollection2014(this, filter, rest);
        }


        [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
        public class TimelineData
        {
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public string since;
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public string until;
        }

        public Task<SNTimeline[]> GetTrajectoriesAsync(DateTime since, DateTime until, float[][] xyxy)
        {
            return Task.FromResult(new SNTimeline[] { });
        }

        public Task<SNAbandoned[]> GetAbandonedAsync(DateTime since, DateTime until, float[][] xyxy)
        {
            return Task.FromResult(new SNAbandoned[] { });
        }

        public Task<List<Tuple<ISNChannel, DateTime>>> GetContextCamerasAsync(DateTime time)
        {
            return Task.FromResult(new List<Tuple<ISNChannel, DateTime>>());
        }

        public Task SetMuteUntilAsync(DateTime? until)
        {
            return Task.FromResult(0);
        }
    }
}
