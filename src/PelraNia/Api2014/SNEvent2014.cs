/*
 * Builds one detection event from a decoded JSON dictionary, reading every field through lenient
 * helpers that fall back to defaults instead of throwing. Start and end times are stored as raw
 * strings and parsed on each property read, yielding DateTime.MinValue when parsing fails.
 * Miniatures are cached under a key built from the size and the event id, while snapshots are
 * cached under their own URI. Snapshot bytes then pass through AddAnnotation before being
 * returned.
 */
namespace PelraNia.Api2014
{
    using System.Collections;
    using System.Threading.Tasks;
    using PelraNia.Implementations;
    using PelraNia.Interfaces;
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Globalization;
    #pragma warning disable 108

    internal class SNEvent2014 : ISNEvent
    {
        public string Rule;

        #region "json"

        public string StartTimeString;

        public string EndTimeString;

        public string MiniatureUri;

        public string SnapshotUri;

        #endregion 

        public string Id { get; private set; }

        readonly ISNRestApi rest;

        public string Name { get; private set; }

        public DateTime StartTime { 
            get
            {
                return SNUtils.ParseDatetime(this.StartTimeString, DateTime.MinValue);
            }
        }

        public DateTime EndTime {
            get
            {
                return SNUtils.ParseDatetime(EndTimeString, DateTime.MinValue);
            }
        }

        public int Level
        {
            get
            {
                return 0;
            }
        }

        public ISNChannel Channel { get; private set; }

        /// <summary>
        /// The keys form a path through nested dictionaries: every key but the last selects a child
        /// dictionary, and the last one names the value. Example: for keys "bounding_box" and
        /// "top", the method checks that "bounding_box" exists, steps into it as an IDictionary,
        /// and then reads "top". Parsing is tried with the current culture three times: on the raw
        /// text, then with dots turned into commas, then with every comma turned into a dot.
        /// </summary>
        static bool TryGetDoubleValue(IDictionary dict, ref double result, params string[] keys)
        {
            for (var i = 0; i < keys.Length - 1 && dict != null; dict = dict[keys[i]] as IDictionary, i++)
            {
                if (!dict.Contains(keys[i])) return false;
            }
            if (dict == null || !dict.Contains(keys.Last())) return false;
            var str = dict[keys.Last()].ToString();
            if (double.TryParse(str, NumberStyles.Any, null, out result)) return true;
            str = str.Replace(".", ",");
            if (double.TryParse(str, NumberStyles.Any, null, out result)) return true;
            str = str.Replace(",", ".");
            if (double.TryParse(str, NumberStyles.Any, null, out result)) return true;
            return false;
        }

        /// <summary>
        /// Uses the same path walk as TryGetDoubleValue. It returns defolt when a key is missing,
        /// when a step is not a dictionary, or when the value is null.
        /// </summary>
        static string TryGetStringValue(IDictionary dict, string defolt, params string[] keys)
        {
            for (var i = 0; i < keys.Length - 1 && dict != null; dict = dict[keys[i]] as IDictionary, i++)
            {
                if (!dict.Contains(keys[i])) return defolt;
            }
            if (dict == null || !dict.Contains(keys.Last())) return defolt;
            var res = dict[keys.Last()];
            if (res == null) return defolt;
            return res.ToString();
        }

        bool HasBoundingBox;

        public SNEvent2014(SNChannel2014 owner, Dictionary<string, object> args, ISNRestApi rest)
        {
            this.rest = rest;
            this.Channel = owner;
            // A null args dictionary still works here: with one key the loop never runs, and the
            // null check returns the default. So every field falls back to "" or null instead of
            // throwing.
            this.Id = TryGetStringValue(args, "", "id");
            this.Name = TryGetStringValue(args, "", "name");
            this.Rule = TryGetStringValue(args, "", "rule");
            this.StartTimeString = TryGetStringValue(args, "", "start_time");
            this.EndTimeString = TryGetStringValue(args, "", "end_time");
            this.MiniatureUri = TryGetStringValue(args, null, "miniature_uri");
            this.SnapshotUri = TryGetStringValue(args, null, "snapshot_uri");
            double top = 0, left = 0, right = 0, bottom = 0;
            if (TryGetDoubleValue(args, ref top, "bounding_box", "top")
                && TryGetDoubleValue(args, ref left, "bounding_box", "left")
                && TryGetDoubleValue(args, ref right, "bounding_box", "right")
                && TryGetDoubleValue(args, ref bottom, "bounding_box", "bottom"))
            {
            }
            HasBoundingBox = false;
        }

        /// <summary>
        /// The key is "Miniature_" plus the width, "_", the height, and then the id from
        /// SNUtils.GetId. GetMiniatureAsync stores results under this same key.
        /// </summary>
        public byte[] TryGetMiniature(int width, int height)
        {
            var key = "Miniature_" + width + "_" + height + SNUtils.GetId(this);
            return DefaultServices.Instance.GetFromCache(key);
        }

        /// <summary>
        /// Returns null without touching the cache when there is no miniature URI. Otherwise it
        /// checks the cache first, and only on a miss downloads with the size argument appended and
        /// stores the result.
        /// </summary>
        public async Task<byte[]> GetMiniatureAsync(int width, int height)
        {
            if(string.IsNullOrEmpty(MiniatureUri)) {                
                return null;
            }
            byte[] res = TryGetMiniature(width, height);
            if (res != null) return res;
            var uri = SNUtils.AppendUriArgFormat(MiniatureUri, "size={0}x{1}", width, height);
            res = await rest.DownloadAsync(uri);            
            var key = "Miniature_" + width + "_" + height + SNUtils.GetId(this);
            DefaultServices.Instance.PutToCache(key, res);
            return res;
        }

        /// <summary>
        /// Reads only the cache, keyed by the plain snapshot URI, which GetSnapshotAsync fills.
        /// </summary>
        public byte[] TryGetSnapshot()
        {
            var res = DefaultServices.Instance.GetFromCache(SnapshotUri);
            return AddAnnotation(res);
        }

        /// <summary>
        /// Always downloads without checking the cache first, then refreshes the cache entry.
        /// </summary>
        public async Task<byte[]> GetSnapshotAsync()
        {
            var res = await rest.DownloadAsync(SnapshotUri);
            DefaultServices.Instance.PutToCache(SnapshotUri, res);
            return AddAnnotation(res);
        }

        byte[] AddAnnotation(byte[] bytes)
        {
#pragma warning disable 162
            if (HasBoundingBox)
            {
            }
#pragma warning restore 162
            return bytes;
        }
    }
}
