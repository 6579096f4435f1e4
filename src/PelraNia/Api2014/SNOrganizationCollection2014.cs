/*
 * Keeps the user's organization list in step with "me/organizations", fetched with no query
 * parameters by the base collection's update.
 */
using System.Linq;
using System.Collections.Generic;
using PelraNia.Implementations;
using PelraNia.Interfaces;

namespace PelraNia.Api2014
{
    class SNOrganizationCollection2014 : SNCollection<ISNOrganization>, ISNOrganizationCollection
    {
        public SNServer2014 Server { get; private set; }

        public SNOrganizationCollection2014(ISNFactory factory, ISNServer server, ISNRestApi rest)
            : base(rest)
        {
            // Throws InvalidCastException unless the server passed in is an SNServer2014.
            Server = (SNServer2014)server;
        }

        protected override string GetUrl()
        {
            return "me/organizations";
        }

        protected override string[][] GetParams()
        {
            return new string[][] { };
        }

        protected override void MergeCollection(string json)
        {
            var items = AKJson.Decode<List<Dictionary<string, string>>>(json);
            // Adds organizations whose id is new and removes those no longer returned; existing
            // ones are not refreshed. ToList takes a copy so Add and Remove do not change the list
            // being enumerated.
            foreach (var item in items.Where(x => !_collection.Any(y => x["id"] == y.Id)).ToList())
                Add(new SNOrganization2014(Server, item, rest));
            foreach (var item in _collection.Where(y => !items.Any(x => x["id"] == y.Id)).ToList())
                Remove(item);
        }
    }
}
