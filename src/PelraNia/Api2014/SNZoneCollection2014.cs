/*
 * Keeps an organization's zones in step with the server, requesting "me/zones" or "me/locations"
 * filtered by the organization id. Unlike the organization and subscription collections, merging
 * here also refreshes zones that are already held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelraNia.Implementations;
using PelraNia.Interfaces;

namespace PelraNia.Api2014
{
    class SNZoneCollection2014 : SNCollection<ISNZone>, ISNZoneCollection
    {
        public SNOrganization2014 Organization;

        public SNZoneCollection2014(SNOrganization2014 organization, ISNRestApi rest) : base(rest) { Organization = organization; }

        protected override string GetUrl()
        {
            return Organization.HasOldApi ? "me/zones" : "me/locations";
        }

        protected override string[][] GetParams()
        {
            // One parameter pair: the name "organization" and the organization's id as value.
            return new string[][] { new string[] { "organization", Organization.Id } };
        }

        protected override void MergeCollection(string json)
        {
            var items = AKJson.Decode<List<Dictionary<string, object>>>(json);
            foreach (var item in items.Where(x => !_collection.Any(y => x["id"].ToString() == y.Id)).ToList())
                Add(new SNZone2014(Organization, item, rest));
            foreach (var item in _collection.Where(y => !items.Any(x => x["id"].ToString() == y.Id)).ToList())
                Remove(item);
            // Runs after the add and remove passes, so a zone added just above is updated a second
            // time with the same data and removed zones are no longer matched; a duplicate id in
            // the JSON updates its zone twice.
            foreach (var item in items.Join(_collection, x => x["id"].ToString(), y => y.Id, (x, y) => Tuple.Create(x, y)))
                ((SNZone2014)item.Item2).Update(item.Item1);
        }
    }
}
