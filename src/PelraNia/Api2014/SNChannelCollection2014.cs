/*
 * Keeps one zone's channel list in step with "me/channels", passing the zone id both as "zone" and
 * as "location". MergeCollection diffs the decoded JSON against the held channels by id string.
 * Unknown ids become new channels, missing ids are removed, and matching ones are refreshed in
 * place through Update, which also fires each channel's Observe stream.
 */
namespace PelraNia.Api2014
{
    using System.Collections.Generic;
    using PelraNia.Implementations;
    using PelraNia.Interfaces;
    using System.Linq;
        
    internal class SNChannelCollection2014 : SNCollection<ISNChannel>, ISNChannelCollection
    {
        SNZone2014 Zone;
        public SNChannelCollection2014(SNZone2014 zone, ISNRestApi rest) : base(rest, false)
        {
            this.Zone = zone;
        }

        protected override string GetUrl()
        {
            return "me/channels";
        }

        protected override string[][] GetParams()
        {
            return new string[][]
            {
                new []{"zone", Zone.Id},
                new []{"location", Zone.Id}
            };
        }

        protected override void MergeCollection(string json)
        {
            // Items are sorted by name, so new channels are added in name order. Ids are compared
            // as strings on both sides, and every item needs an "id" key and a "name" key.
            var items = AKJson.Decode<List<Dictionary<string, object>>>(json).OrderBy(it => it["name"].ToString()).ToList();
            var toAdd = items.Where(x => !_collection.Any(y => x["id"].ToString() == y.Id)).ToList();
            var toRemove = _collection.Where(y => !items.Any(x => x["id"].ToString() == y.Id)).ToList();
            var toUpdate = items.Join(_collection, x => x["id"].ToString(), y => y.Id, (x, y) => new {item = x, channel = y});
            
            foreach (var item in toAdd)
            {
                Add(new SNChannel2014(Zone, item, rest));
            }
            foreach (var channel in toRemove)
            {
                Remove(channel);
            }
            foreach (var item in toUpdate)
            {
                ((SNChannel2014)item.channel).Update(item.item);
            }
        }
    }
}
