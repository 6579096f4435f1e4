/*
 * Represents one channel built from server data: it holds its name, snapshot, trajectory and
 * abandoned-object URLs, its streams and a mute time, and pushes itself to observers when Update
 * or SetOnline changes it. Snapshots are read through a shared cache that is refreshed from the
 * network at most every two minutes. GetEvents returns one of three event collections, chosen by
 * the filter: trajectory region first, then abandoned region, otherwise a plain filtered
 * collection. The trajectory and abandoned collections are proxies: one callback fills them once
 * and the other extends them past the newest or oldest start time. Each abandoned result becomes
 * two synthetic events whose snapshots draw its bounding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia.Interfaces;
using PelraNia.Implementations;
using System.Reactive.Subjects;
using System.Reactive.Linq;

namespace PelraNia.Api2015
{
    public class SNChannel2015 : ISNChannel
    {
        /// <summary>
        /// Receives this instance after every Update and after each real change of Online. It keeps
        /// no current value, so Observe adds the current instance in front of it.
        /// </summary>
        Subject<SNChannel2015> _subject = new Subject<SNChannel2015>();

        public ISNZone Zone { get; private set; }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool Online { get; private set; }
        /// <summary>
        /// Set only in the constructor; Update does not change it, so GetPtz gives the same answer
        /// for the life of the object.
        /// </summary>
        private readonly bool HasPtz;

        private string SnapshotUri;
        public string TrajectoriesUrl;
        private string abandonedUrl;

        /// <summary>
        /// Starts at null and gets the parsed bypassed_until on each Update; new subscribers get
        /// the latest value at once. SetMuteUntilAsync does not push here, so a change shows only
        /// after the next Update.
        /// </summary>
        private readonly BehaviorSubject<DateTime?> muteUntil = new BehaviorSubject<DateTime?>(null);
        public IObservable<DateTime?> MuteUntil { get { return muteUntil; } }

        private ISNChannelStream[] streams;

        private readonly ISNFactory factory;
        private readonly ISNRestApi rest;
        private readonly ISNDebugging debugging;

        /// <summary>
        /// Time of the last network snapshot fetch. It is shared by all sizes, so a fetch at one
        /// size also delays the refresh at another size.
        /// </summary>
        private DateTime _lastDownloadSnapshot = DateTime.MinValue;
        
        public string[] Topics { get; private set; }
        public string[] Modules { get; private set; }
        public ISNEventCollection Events16 { get; private set; }


        /// <summary>
        /// Online starts true. Topics and Modules are read only here, so later Update calls leave
        /// them as they are. Update runs before Events16 exists, and Events16 is created last with
        /// this instance as its owner.
        /// </summary>
        public SNChannel2015(ISNFactory factory, ISNZone owner, SNChannelData2015 data, ISNRestApi rest, ISNDebugging logger)
        {
            this.factory = factory;
            this.rest = rest;
            this.debugging = logger;
            
            Zone = owner;
            Id = data.id;
            Online = true;

            HasPtz = data._ptz_bool;

            // Flattens the topics of every module into one array, falling back to an empty array
            // when there are no modules.
            Topics = data.ToMonad(it => it.modules).Select(mods => mods.SelectMany(mod => mod.topics)).Else(() => new string[0]).ToResult().ToArray();
            // Null data or a null module list gives an empty array; a null module gives a null
            // entry.
            Modules = data?.modules?.Select(it => it?.name).ToArray() ?? new string[0];

            this.Update(data);

            Events16 = new SNUngarbagedEventCollection2015(this, 16, rest, logger);
        }

        /// <summary>
        /// Builds new stream objects on each call, so an array returned earlier by GetStreams keeps
        /// the old objects. Observers are told last, after every field and the mute time have been
        /// replaced.
        /// </summary>
        public void Update(SNChannelData2015 data)
        {
            Name = data.name;
            SnapshotUri = data.snapshot;
            TrajectoriesUrl = data.trajectories;
            abandonedUrl = data.abandoned;
            streams = data.streams.Select(it => new SNChannelStream2015(factory, rest, this, it)).ToArray();
            
            muteUntil.OnNext(data.bypassed_until.ParseDatetime());

            _subject.OnNext(this);
        }

        public ISNPtz GetPtz()
        {
            // Each call makes a new PTZ object bound to this Id.
            if (HasPtz) return new SNPtz2015(rest, Id);
            else return null;
        }

        public ISNChannelStream[] GetStreams()
        {
            return streams;
        }


        /// <summary>
        /// Pushes only when the value really changes, so setting the same state again sends nothing
        /// to observers.
        /// </summary>
        internal void SetOnline(bool value)
        {
            if (Online != value)
            {
                Online = value;

                _subject.OnNext(this);
            }
        }

        /// <summary>
        /// Emits this instance once, then every later push from _subject. A subscriber always
        /// starts with the current state.
        /// </summary>
        public IObservable<ISNChannel> Observe()
        {
            return new SNChannel2015[] { this }
                .ToObservable()
                .Concat(_subject);
        }

        /// <summary>
        /// Reads only the cache, never the network. The cache key is the snapshot URI with the size
        /// argument, the same key DownloadSnapshotAsync stores under for positive sizes.
        /// </summary>
        public byte[] TryGetSnapshot(int width, int height)
        {
            var uri = SnapshotUri.AppendUriArgFormat("size={0}x{1}", width, height);
            return DefaultServices.Instance.GetFromCache(uri);
        }

        /// <summary>
        /// Uses the cached bytes unless there are none or more than two minutes have passed since
        /// the last fetch. Example: fetch at 10:00, call at 10:01 with cached data returns the
        /// cache, and a call at 10:03 fetches again.
        /// </summary>
        public async Task<byte[]> DownloadSnapshotAsync(int width, int height)
        {
            byte[] ret = TryGetSnapshot(width, height);
            if (ret == null || _lastDownloadSnapshot.AddMinutes(2) < DateTime.Now)
            {
                // Set before the await, so a second call made while this download runs sees a
                // fresh timestamp and takes the cached value instead of fetching too.
                _lastDownloadSnapshot = DateTime.Now;
                // A zero or negative width or height asks for the snapshot without a size
                // argument.
                var uri = width > 0 && height > 0 ? SnapshotUri.AppendUriArgFormat("size={0}x{1}", width, height) : SnapshotUri;
                ret = await rest.DownloadAsync(uri);
                DefaultServices.Instance.PutToCache(uri, ret);
            }

            return ret;
        }


        public async Task<ISNEvent> GetEventAsync(string eventId)
        {
            var response = await rest.GetRequestAsync("s7/events/" + eventId);
            var data = AKJson.DecodeOrNull<SNEvent2015.EventData>(response);
            var ret = new SNEvent2015(this, data, rest, debugging);
            // Adding the event to Events16 puts every event fetched by id into that collection as
            // well.
            Events16.Add(ret);
            return ret;
        }


        [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
        public class TimelineData
        {
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public string since;
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public string until;
        }

        /// <summary>
        /// One time range in a trajectory response, which is a list of lists; only the first item
        /// of each inner list is read.
        /// </summary>
        [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
        public class TimesData
        {
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public string start_time;
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public string end_time;
        }

        /// <summary>
        /// One polygon vertex, encoded by AKJson in the count/until and since/until abandoned
        /// queries.
        /// </summary>
        [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
        public class XYData
        {
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public float x;
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public float y;
        }
        

        /// <summary>
        /// The filter is copied so that later changes by the caller do not reach the collection. A
        /// trajectory region takes precedence over an abandoned region when both are set.
        /// </summary>
        public ISNEventCollection GetEvents(SNEventFilter filter)
        {
            filter = filter.ShallowCopy();

            debugging.Assert(filter.Channel == this);

            if (filter.TrajectoriesRegion != null) return CreateEventsFromTrajectories(filter);
            if (filter.AbandonedRegion != null) return CreateEventsFromAbandoned(filter);
            return new SNEventFilteredCollection2015(filter, rest, debugging);
        }

        /// <summary>
        /// The first callback loads once, guarded by updated. It searches forward from Since,
        /// defaulting to one month back, and sorts ascending, or backward from UntilOrNow and sorts
        /// descending. The second callback fetches the next batch in the same direction.
        /// </summary>
        private ISNEventCollection CreateEventsFromTrajectories(SNEventFilter filterSource)
        {
            bool updated = false;
            var filter = filterSource.ShallowCopy();
            return new SNProxyEventCollection(async self =>
            {
                if (!updated)
                {
                    updated = true;

                    if (filter.PassToFutureOrFalse)
                    {
                        var since = filter.Since ?? DateTime.Now.AddMonths(-1);
                        var snTimelines = await GetTrajectoriesAsync(since, filter.Count, filter.TrajectoriesRegion);
                        // Two region points mean a line, so events are named as line crossings;
                        // any other count is treated as a closed area, which matches the
                        // line/polygon choice in the URL-based query.
                        self.collection.AddRange(snTimelines.Select(it => new SNFakeEvent
                        {
                            Channel = this,
                            EndTime = it.End,
                            StartTime = it.Start,
                            Level = 3,
                            Name = filter.TrajectoriesRegion.Length == 2 ? Zone.GetLocalizedTopicName("LineCrossed") : Zone.GetLocalizedTopicName("ObjectInside")
                        }));
                        self.collection.SortBy(it => it.StartTime);
                    }
                    else
                    {
                        var trajectories = await GetTrajectoriesAsync(filter.Count, filter.UntilOrNow, filter.TrajectoriesRegion);
                        self.collection.AddRange(trajectories.Select(it => new SNFakeEvent
                        {
                            Channel = this,
                            EndTime = it.End,
                            StartTime = it.Start,
                            Level = 3,
                            Name = filter.TrajectoriesRegion.Length == 2 ? Zone.GetLocalizedTopicName("LineCrossed") : Zone.GetLocalizedTopicName("ObjectInside")
                        }));
                        self.collection.SortByDescending(it => it.StartTime);
                    }
                }
            },
            async (self, count) =>
            {
                // Max and Min below need at least one event, so the first callback must have found
                // something before more is requested.
                GGDebug.Assert(self.collection.Count != 0);

                SNTimeline[] trajectories;
                if (filter.PassToFutureOrFalse)
                {
                    // One second after the newest start keeps that event out of the next query; a
                    // newest start of 12:00:00 gives since 12:00:01.
                    var since = self.collection.Select(it => it.StartTime).Max().AddSeconds(1);
                    trajectories = await GetTrajectoriesAsync(since, count, filter.TrajectoriesRegion);
                }
                else
                {
                    // One second before the oldest start, for the same reason in the backward
                    // direction.
                    var until = self.collection.Select(it => it.StartTime).Min().AddSeconds(-1);
                    trajectories = await GetTrajectoriesAsync(count, until, filter.TrajectoriesRegion);
                }

                self.collection.AddRange(trajectories.Select(it => new SNFakeEvent
                {
                    Channel = this,
                    EndTime = it.End,
                    StartTime = it.Start,
                    Level = 3
                }));

                if (filter.PassToFutureOrFalse) self.collection.SortBy(it => it.StartTime);
                else self.collection.SortByDescending(it => it.StartTime);

                // False tells the proxy that no more events were found.
                return trajectories.Length != 0;
            });
        }

        /// <summary>
        /// Queries one closed time window.
        /// </summary>
        private async Task<SNTimeline[]> GetTrajectoriesAsync(DateTime since, DateTime until, float[][] xyxy)
        {
            var url = TrajectoriesUrl
                .AppendUriArgFormat("since={0}", since.ToUriString())
                .AppendUriArgFormat("until={0}", until.ToUriString());
            return await GetTrajectoriesAsync(url, xyxy);
        }

        /// <summary>
        /// Walks forward in windows that start at one hour. The step doubles whenever a window
        /// returns fewer items than are still needed. The walk stops once count is reached, or when
        /// the step passes two days; then one open-ended query from the last since follows.
        /// Example: with short results the windows are 1, 2, 4, 8, 16 and 32 hours, then the step
        /// becomes 64 hours, the loop ends after 63 hours and the open query runs. The result can
        /// hold more than count items.
        /// </summary>
        private async Task<SNTimeline[]> GetTrajectoriesAsync(DateTime since, int count, float[][] xyxy)
        {
            var ret = new List<SNTimeline>();
            var step = TimeSpan.FromHours(1);
            bool end = false;

            do
            {
                var until = since.Add(step);
                var arr = await GetTrajectoriesAsync(since, until, xyxy);
                since = until;
                ret.AddRange(arr);

                // ret already includes arr here, so this compares the window against what is still
                // missing after it.
                if (arr.Length < count - ret.Count)
                    step += step;

                if (ret.Count >= count)
                    break;

                end = step.TotalDays > 2;
            }
            while (!end);

            if (end)
            {
                var url = TrajectoriesUrl
                    .AppendUriArgFormat("since={0}", since.ToUriString());
                var arr = await GetTrajectoriesAsync(url, xyxy);
                ret.AddRange(arr);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// The mirror of the forward walk: windows grow backward from until, and the final open
        /// query asks for everything before the last window.
        /// </summary>
        private async Task<SNTimeline[]> GetTrajectoriesAsync(int count, DateTime until, float[][] xyxy)
        {
            var ret = new List<SNTimeline>();
            var step = TimeSpan.FromHours(1);
            bool end = false;

            do
            {
                var since = until.Add(-step);
                var arr = await GetTrajectoriesAsync(since, until, xyxy);
                until = since;
                ret.AddRange(arr);

                if (arr.Length < count - ret.Count)
                    step += step;

                if (ret.Count >= count)
                    break;

                end = step.TotalDays > 2;
            }
            while (!end);

            if (end)
            {
                var url = TrajectoriesUrl
                    .AppendUriArgFormat("until={0}", until.ToUriString());
                var arr = await GetTrajectoriesAsync(url, xyxy);
                ret.AddRange(arr);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Points are formatted with two decimals in invariant culture. With two points the list
        /// goes out as a line argument. Otherwise the first point is appended again to close the
        /// ring, so points a, b, c are sent as a, b, c, a in a polygon argument. Single quotes
        /// become double quotes to form JSON.
        /// </summary>
        private async Task<SNTimeline[]> GetTrajectoriesAsync(string url, float[][] xyxy)
        {
            if (xyxy.Length == 2)
            {
                var polygon = @"{'points':[" + xyxy.Select(it => @"{'x':" + it[0].ToInvariantString("0.00") + @",'y':" + it[1].ToInvariantString("0.00") + @"}").JoinStrings(",") + "]}";
                polygon = polygon.Replace('\'', '\"');
                url = url.AppendUriArgFormat("line={0}", System.Uri.EscapeUriString(polygon));
            }
            else
            {
                var polygon = @"{'points':[" + xyxy.Concat(xyxy.First().WrapInList()).Select(it => @"{'x':" + it[0].ToInvariantString("0.00") + @",'y':" + it[1].ToInvariantString("0.00") + @"}").JoinStrings(",") + "]}";
                polygon = polygon.Replace('\'', '\"');
                url = url.AppendUriArgFormat("polygon={0}", System.Uri.EscapeUriString(polygon));
            }
            
            var response = await rest.DownloadStringAsync(url);
            var data = AKJson.DecodeOrNull<List<List<TimesData>>>(response);

            // Empty inner lists are dropped and only the first range of each is kept. Ranges whose
            // start does not parse become MinValue and are removed; an end that does not parse
            // stays MinValue.
            return data
                .Where(it => it.Count > 0)
                .Select(it => new SNTimeline(
                    it.First().start_time.ParseDatetime(DateTime.MinValue), 
                    it.First().end_time.ParseDatetime(DateTime.MinValue)))
                .Where(it=>it.Start != DateTime.MinValue)
                .ToList()
                .ToArray();
        }
        

        /// <summary>
        /// Works like the trajectory collection, but each result becomes two events through
        /// AddRange, so sorting and the since/until bounds work on absence and detection times
        /// together.
        /// </summary>
        private ISNEventCollection CreateEventsFromAbandoned(SNEventFilter filterSource)
        {
            var filter = filterSource.ShallowCopy();
            bool updated = false;
            return new SNProxyEventCollection(async self =>
            {
                if (!updated)
                {
                    updated = true;

                    SNAbandoned[] items;
                    if (filter.PassToFutureOrFalse)
                    {
                        var since = filter.Since ?? DateTime.Now.AddMonths(-1);
                        items = await GetAbandonedAsync(since, filter.Count, filter.AbandonedRegion);
                    }
                    else
                    {
                        items = await GetAbandonedAsync(filter.Count, filter.UntilOrNow, filter.AbandonedRegion);
                    }

                    AddRange(self.collection, items);

                    if (filter.PassToFutureOrFalse) self.collection.SortBy(it => it.StartTime);
                    else self.collection.SortByDescending(it => it.StartTime);
                }
            },
            async (self, count) =>
            {
                GGDebug.Assert(self.collection.Count != 0);

                SNAbandoned[] arr;
                if (filter.PassToFutureOrFalse)
                {
                    // The newest start can be a detection time, so the next query begins one
                    // second after it.
                    var since = self.collection.Select(it => it.StartTime).Max().AddSeconds(1);
                    arr = await GetAbandonedAsync(since, count, filter.AbandonedRegion);
                }
                else
                {
                    var until = self.collection.Select(it => it.StartTime).Min().AddSeconds(-1);
                    arr = await GetAbandonedAsync(count, until, filter.AbandonedRegion);
                }

                AddRange(self.collection, arr);

                if (filter.PassToFutureOrFalse) self.collection.SortBy(it => it.StartTime);
                else self.collection.SortByDescending(it => it.StartTime);

                return arr.Length != 0;
            });
        }

        /// <summary>
        /// Each abandoned item gives two zero-length events: absence at level 1 and detection at
        /// level 2. Three items add six events. Both carry a miniature action that crops the stream
        /// image to the box and a snapshot action that outlines the box.
        /// </summary>
        private void AddRange(List<ISNEvent> collection, IEnumerable<SNAbandoned> items)
        {
            collection.AddRange(items
                .SelectMany(it => new SNFakeEvent[] {
                    new SNFakeEvent()
                    {
                      Channel = this,
                      EndTime = it.Absence,
                      StartTime = it.Absence,
                      Level = 1,
                      Name = Localization.T("Absence"),
                      GetMiniatureAction = async (w, h, stream) => { return await stream.GetSnapshotAsync((it.Absence), w, h, it.Left, it.Top, it.Rigth, it.Bottom); },
                      GetSnapshotAction = stream => OnGetSnapshot(stream, it, it.Absence),
                    },

                    new SNFakeEvent()
                    {
                      Channel = this,
                      EndTime = it.Detection,
                      StartTime = it.Detection,
                      Level = 2,
                      Name = Localization.T("Detection"),
                      GetMiniatureAction = async (w, h, stream) => { return await stream.GetSnapshotAsync((it.Detection), w, h, it.Left, it.Top, it.Rigth, it.Bottom); },
                      GetSnapshotAction = stream => OnGetSnapshot(stream, it, it.Detection),
                    } 
                }));
        }

        /// <summary>
        /// Fetches a frame at the stream's full size for the event time, then traces the box
        /// clockwise from left-top using fractional coordinates. The color is written as six
        /// lowercase hex digits.
        /// </summary>
        private async Task<byte[]> OnGetSnapshot(ISNChannelStream stream, SNAbandoned item, DateTime time)
        {
            var jpeg = await stream.GetSnapshotAsync(time, stream.Width, stream.Height);
            var points = item.Left.ToInvariantString() + "," + item.Top.ToInvariantString() + " " +
                item.Rigth.ToInvariantString() + "," + item.Top.ToInvariantString() + " " +
                item.Rigth.ToInvariantString() + "," + item.Bottom.ToInvariantString() + " " +
                item.Left.ToInvariantString() + "," + item.Bottom.ToInvariantString() + " ";
            var color = 0xffa500.ToString("x6");

            // A viewBox of 0 0 1 1 lets the box coordinates be used as fractions of the image. The
            // stroke is one pixel of the image, not one viewBox unit, and the box is not filled.
            string svg = @"<svg viewBox='0 0 1 1'><polygon points='" + points + @"' stroke='#" + color + @"' stroke-width='1' fill='none' vector-effect='non-scaling-stroke'/></svg>";
            svg = svg.Replace('\'', '\"');
            var ret = DefaultServices.Instance.RenderSvg(jpeg, svg);
            return ret;
        }

        /// <summary>
        /// The points are encoded by AKJson from XYData, keep the encoder's number format and are
        /// not closed with a repeat of the first point.
        /// </summary>
        public async Task<SNAbandoned[]> GetAbandonedAsync(int count, DateTime until, float[][] xyxy)
        {
            var polygon = AKJson.Encode(new Dictionary<string, object>
            {
                { "points", xyxy.Select(it=>new XYData { x = it[0], y = it[1] }).ToList() }
            });

            var url = abandonedUrl
                .AppendUriArgFormat("count={0}", count)
                .AppendUriArgFormat("until={0}", until.ToUriString())
                .AppendUriArgFormat("polygon={0}", System.Uri.EscapeUriString(polygon));
            return await GetAbandonedAsync(url, xyxy);
        }

        public async Task<SNAbandoned[]> GetAbandonedAsync(DateTime since, int count, float[][] xyxy)
        {
            // Built by hand like the trajectory polygon: two-decimal points with the first point
            // repeated to close the ring.
            var polygon = @"{'points':[" + xyxy.Concat(xyxy.First().WrapInList()).Select(it => @"{'x':" + it[0].ToInvariantString("0.00") + @",'y':" + it[1].ToInvariantString("0.00") + @"}").JoinStrings(",") + "]}";
            polygon = polygon.Replace('\'', '\"');

            var url = abandonedUrl
                .AppendUriArgFormat("since={0}", since.ToUriString())
                .AppendUriArgFormat("count={0}", count)
                .AppendUriArgFormat("polygon={0}", System.Uri.EscapeUriString(polygon));
            return await GetAbandonedAsync(url, xyxy);
        }

        /// <summary>
        /// Same encoding as the count/until overload, but bounded on both ends and without a count.
        /// </summary>
        public async Task<SNAbandoned[]> GetAbandonedAsync(DateTime since, DateTime until, float[][] xyxy)
        {
            var polygon = AKJson.Encode(new Dictionary<string, object>
            {
                { "points", xyxy.Select(it=>new XYData { x = it[0], y = it[1] }).ToList() }
            });

            var url = abandonedUrl
                .AppendUriArgFormat("since={0}", since.ToUriString())
                .AppendUriArgFormat("until={0}", until.ToUriString())
                .AppendUriArgFormat("polygon={0}", System.Uri.EscapeUriString(polygon));
            return await GetAbandonedAsync(url, xyxy);
        }

        /// <summary>
        /// Entries without a box or without either time are dropped, and box edges are narrowed
        /// from double to float. An absence time that does not parse removes the entry, while an
        /// unparsable detection time stays MinValue.
        /// </summary>
        public async Task<SNAbandoned[]> GetAbandonedAsync(string url, float[][] xyxy)
        {
            var response = await rest.DownloadStringAsync(url);
            var data = AKJson.DecodeOrNull<List<AbandonedData>>(response);

            var ret = data
                .Where(it => it.bounding_box != null && it.absence_time != null && it.detection_time != null)
                .Select(it => new SNAbandoned(
                    it.absence_time.ParseDatetime(DateTime.MinValue),
                    it.detection_time.ParseDatetime(DateTime.MinValue),
                    (float)it.bounding_box.left,
                    (float)it.bounding_box.top,
                    (float)it.bounding_box.right,
                    (float)it.bounding_box.bottom))
                .Where(it => it.Absence != DateTime.MinValue)
                .ToArray();
            return ret;
        }

        [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
        public class AbandonedData
        {
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public BoundingBoxData bounding_box;
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public string detection_time;
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public string absence_time;

            /// <summary>
            /// Edges are fractions of the image, as the SVG viewBox of 0 to 1 shows. Right and
            /// bottom start at 1 and top and left at 0, so an edge that the decoder leaves unset
            /// reaches the frame border.
            /// </summary>
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public class BoundingBoxData
            {
                [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
                public double top;
                [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
                public double left;
                [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
                public double right = 1;
                [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
                public double bottom = 1;
            }
        }


        [AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
        public class ContextEventData
        {
            public string camera_id {get; set;}
            public string timestamp { get; set; }
        }

        /// <summary>
        /// Asks the server which channels relate to this one at the given time. Each returned
        /// camera_id is looked up among the channels of the same Zone, and results keep the
        /// server's order. Unknown ids fail the debug assertion and are skipped.
        /// </summary>
        public async Task<List<System.Tuple<ISNChannel, DateTime>>> GetContextCamerasAsync(DateTime time)
        {
            var response = await rest.GetRequestAsync("s7/events/context", new string[][] { new string[] { "camera_id", Id }, new string[] { "timestamp", time.ToUriString() } });
            var cameras = Zone.Channels.ToList();
            var list = AKJson.Decode<List<ContextEventData>>(response);
            var ret = new List<System.Tuple<ISNChannel, DateTime>>();
            foreach (var item in list)
            {
                var camera = cameras.FirstOrDefault(it => it.Id == item.camera_id);
                debugging.Assert(camera != null);
                if (camera != null)
                {
                    var itTime = time;
                    // TryParse overwrites itTime with the default value on failure, so the
                    // requested time has to be restored. Parsing follows the current culture.
                    if (!DateTime.TryParse(item.timestamp, out itTime))
                        itTime = time;
                    ret.Add(System.Tuple.Create(camera, itTime));
                }
            }

            return ret;
        }

        public async Task SetMuteUntilAsync(DateTime? until)
        {
            // A null until sends a null value for the until argument. The local muteUntil stream
            // changes only at the next Update.
            await rest.PutRequestAsync("s7/cameras/" + Id + "/bypass", new string[][] { new string[] { "until", until.HasValue ? until.Value.ToUriString() : null } });
        }
    }
}
