/*
 * Models push-notification subscriptions that link the user to one zone of an organization, and
 * keeps a collection of them in step with "me/subscriptions". Subscribing posts a subscription,
 * then stores the device's push id on the user, then reloads the list. Unsubscribing deletes each
 * matching entry and then reloads. Merging compares ids only: it adds new entries and drops
 * vanished ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelraNia.Implementations;
using PelraNia.Interfaces;

namespace PelraNia.Api2014
{
    class SNSubscription2014 : ISNSubscription
    {
        public SNServer2014 Server { get; private set; }
        public string Id { get; private set; }
        public string OrganizationId { get; private set; }
        public string ZoneId { get; private set; }

        /// <summary>
        /// "id" and "organization_id" must be present or the indexer throws KeyNotFoundException;
        /// the zone is taken from "location_id" first, then "zone_id", and stays null if neither
        /// key exists.
        /// </summary>
        public SNSubscription2014(SNServer2014 server, Dictionary<string, string> args)
        {
            Server = server;
            Id = args["id"];
            OrganizationId = args["organization_id"];
            if (args.ContainsKey("location_id"))
                ZoneId = args["location_id"];
            else if (args.ContainsKey("zone_id"))
                ZoneId = args["zone_id"];
        }
    }

    class SNSubscriptionCollection2014 : SNCollection<ISNSubscription>, ISNSubscriptionCollection
    {
        SNServer2014 Server;

        public SNSubscriptionCollection2014(SNServer2014 server, ISNRestApi rest) : base(rest) { Server = server; }

        protected override string GetUrl()
        {
            return "me/subscriptions";
        }

        protected override string[][] GetParams()
        {
            return new string[][] { };
        }

        protected override void MergeCollection(string json)
        {
            Merge(json);
        }

        private void Merge(string json)
        {
            var items = AKJson.Decode<List<Dictionary<string, string>>>(json);
            // Subscriptions already held are kept as they are, even if their fields changed on the
            // server.
            foreach (var item in items.Where(x => !_collection.Any(y => x["id"].ToString() == y.Id)).ToList())
                Add(new SNSubscription2014(Server, item));
            foreach (var item in _collection.Where(y => !items.Any(x => x["id"].ToString() == y.Id)).ToList())
                Remove(item);
        }

        public async Task SubscribeAsync(ISNZone zone)
        {
            // The zone id is sent under both the zone_id and the location_id key, the same two
            // names the constructor reads back.
            await rest.PostFormRequestAsync("me/subscriptions", new string[][]{
                new string[]{ "subscription[organization_id]", zone.Organization.Id },
                new string[]{ "subscription[zone_id]", zone.Id },
                new string[]{ "subscription[location_id]", zone.Id }});
            // These steps run in order: if the post throws, the device id is not sent and the list
            // is not reloaded.
            var cloudMessagingId = await DefaultServices.Instance.GetDevicePushNotificationId();
            await rest.PutFormRequestAsync("me", new[] { new[] { "device_notification_id", cloudMessagingId } });

            await UpdateAsync();
        }

        public async Task UnsubscribeAsync(ISNZone zone)
        {
            // Each delete is wrapped on its own, so a failed call is logged and the remaining
            // matches are still attempted before the reload.
            foreach (var sub in _collection)
            {
                try
                {
                    if (((SNSubscription2014)sub).OrganizationId == zone.Organization.Id && sub.ZoneId == zone.Id)
                        await Server.rest.DeleteRequestAsync("me/subscriptions/" + sub.Id);
                }
                catch (Exception e)
                {
                    e.LogException();
                }
            }
            await UpdateAsync();
        }
    }
}
