/*
 * Mirrors the current user's subscriptions from s7/mobile/me/subscriptions, reconciling the list
 * by id in the same add-new and remove-missing way as the organization collection. Subscribe and
 * unsubscribe calls change the server first and then call UpdateAsync, so the local list only
 * reflects what the server returns.
 */
using System;
using System.Collections.Generic;
using static AKJson;
using System.Linq;
using PelraNia.Interfaces;
using System.Threading.Tasks;
using PelraNia.Implementations;

namespace PelraNia.Api2015
{
	internal class SNSubscriptionCollection2015 : SNCollection<ISNSubscription>, ISNSubscriptionCollection
	{
		private ISNServer Server;

		public SNSubscriptionCollection2015(
			ISNServer server, 
			ISNRestApi rest) : base(rest, false)
		{
			Server = server;
		}

		protected override string GetUrl()
		{
			return "s7/mobile/me/subscriptions";
		}

		protected override string[][] GetParams()
		{
			return new string[][] {};
		}

		protected override void MergeCollection(string json)
		{
			Merge (json);
		}

		private void Merge(string json)
		{
			// Unlike the organization merge, decode errors or items without "id" are not caught
			// here.
			var items = json.Decode<List<Dictionary<String,String>>> ();

			// Create subscriptions which appeared on server
			foreach(var item in items.Where(x => _collection.All(y => x["id"] != y.Id)).ToList())
				Add(new SNSubscription2015(Server, item));

			foreach(var s in _collection.Where(y => items.All(x => x["id"] != y.Id)).ToList())
				this.Remove(s);
		}

		public async Task SubscribeAsync(ISNZone zone)
		{
			await rest.PostRequestAsync ("s7/mobile/me/subscriptions",
			              new [] { "location_id", zone.Id }
			);
		    
            // After subscribing, the device's push notification id is sent to the server before
            // the list is refreshed.
            var id = await DefaultServices.Instance.GetDevicePushNotificationId();
            await rest.PutRequestAsync("s7/mobile/me", new[] { "device_notification_id", id });
            await UpdateAsync();
        }

		public async Task UnsubscribeAsync(ISNZone zone)
		{
			// Deletes every subscription for the zone, not just the first one. Each failed delete
			// is logged and the loop goes on. The collection is only refreshed after the loop, so
			// it is not changed while being enumerated.
			foreach (var it in _collection)
			{
				try {
					if(it.ZoneId == zone.Id)
						await rest.DeleteRequestAsync($"s7/mobile/me/subscriptions/{it.Id}");
				} catch (Exception ex) {
					ex.LogException();
				}
			}
            await UpdateAsync();
        }
	}
}
