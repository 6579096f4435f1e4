/*
 * Holds events for one channel from "me/events", requested by channel id and count, with optional
 * since and until bounds. MergeCollection adds events whose ids are unseen and, while removeOld
 * holds, drops held events absent from the response. LoadNext pages backward from the oldest
 * loaded start time and turns removeOld off for good, so later merges only add.
 */
namespace PelraNia.Api2014
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using PelraNia.Implementations;
    using PelraNia.Interfaces;
    using System.Linq;

    internal class SNEventCollection2014 : SNCollection<ISNEvent>, ISNEventCollection
    {
        public SNChannel2014 Channel { get; private set; }

        public DateTime? Since { get; private set; }

        public DateTime? Until { get; private set; }

        /// <summary>
        /// Once LoadNext has run this stays false. That way a refresh returning just the newest
        /// page does not discard the older pages already loaded.
        /// </summary>
        bool removeOld = true; 
        int _requestCount;
        /// <summary>
        /// Only filter.Count is taken from the filter.
        /// </summary>
        public SNEventCollection2014(SNChannel2014 channel, SNEventFilter filter, ISNRestApi rest) : base(rest, true)
        {
            this.Channel = channel;
            this._requestCount = filter.Count;
        }

        public SNEventCollection2014(SNChannel2014 channel, int requestCount, ISNRestApi rest) : base(rest, true)
        {
            this.Channel = channel;
            this._requestCount = requestCount;
        }

        public SNEventCollection2014(SNChannel2014 channel, DateTime until, int requestCount, ISNRestApi rest) : base(rest, true)
        {
            this.Channel = channel;
            this._requestCount = requestCount;
            this.Until = until;
        }


        protected override string GetUrl()
        {
            return "me/events";
        }

        protected override string[][] GetParams()
        {
            var ret = new List<string[]> { new[] { "channel", Channel.Id }, new[] { "count", _requestCount.ToString() } };
            if (Since.HasValue)
            {
                ret.Add(new[] { "since", Since.Value.ToUriString() });
            }
            if (Until.HasValue)
            {
                ret.Add(new[] { "until", Until.Value.ToUriString() });
            }
            return ret.ToArray();
        }

        /// <summary>
        /// The page ends at the earliest StartTime held, or at the current time when the collection
        /// is empty. Example: with events starting at 10:05 and 10:20, the next request asks for
        /// count events until 10:05.
        /// </summary>
        string[][] GetNextParams(int count)
        {
            var ret = new List<string[]> { new[] { "channel", Channel.Id }, new[] { "count", count.ToString() } };
            
            var until = Count > 0 ? this.Min(it => it.StartTime) : DateTime.Now;
            ret.Add(new[] { "until", until.ToUriString() });
            return ret.ToArray();
        }

        /// <summary>
        /// Returns false only when the response text is exactly "[]", letting callers stop paging.
        /// Events repeated at the boundary time are skipped by the id check in MergeCollection.
        /// </summary>
        public async Task<bool> LoadNext(int count)
        {
            removeOld = false;
            var json = await rest.GetRequestAsync(GetUrl(), GetNextParams(count));
            if (json == "[]") return false;
            MergeCollection(json);
            return true;
        }

        protected override void MergeCollection(string json)
        {
            var items = AKJson.Decode<List<Dictionary<string, object>>>(json);

            var toAdd = items.Where(x => !_collection.Any(y => x["id"].ToString() == y.Id)).ToList();
            foreach (var item in toAdd)
            {
                SNUtils.SafeCall(() => Add(new SNEvent2014(Channel, item, rest)));
            }
            // Computed after the adds, but new items appear in the response, so they are never
            // selected for removal.
            var toRemove = _collection.Where(y => !items.Any(x => x["id"].ToString() == y.Id)).ToList();
            if (removeOld)
            {
                foreach (var z in toRemove)
                {
                    Remove(z);
                }
            }
        }


    }
}
