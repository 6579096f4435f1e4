/*
 * Keeps this zone's channel objects in step with the camera list the REST API returns for it.
 * UpdateCollectionAsync fetches the list page by page and collects each id once. It then adds
 * channels not yet held, built through the factory, and removes held channels that are no longer
 * listed. Channels that are still listed get updated in place from the fetched data.
 * MergeCollection runs the same add, remove and update steps on a single JSON payload.
 */
using TORVITRO;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelraNia.Api2015
{
	class SNChannelCollection2015 : SNCollection<ISNChannel>, ISNChannelCollection
	{
		readonly ISNZone Zone;
		readonly ISNFactory factory;
		readonly ISNDebugging logger;

		public SNChannelCollection2015(ISNFactory factory, ISNZone zone, ISNRestApi rest)
			: base(rest, false)
		{
			this.factory = factory;
			this.logger = factory.ResolveLogger();
			Zone = zone;
		}

		protected override String GetUrl()
		{
			return "s7/cameras";
		}

		protected override String[][] GetParams()
		{
			return new String[][]
			{
				new String[] { "location_id", Zone.Id },
				new String[] { "include_player_links", "true" },
				new String[] { "limit", "256" }
			};
		}

		protected override async Task UpdateCollectionAsync()
		{
			var channels = new List<SNChannelData2015>();
			var ids = new HashSet<String>();
			{
				var offset = 0;
				var limit = 32;
				// Paging stops at the first page that brings no unseen id, so an empty page or one
				// repeating earlier items ends it; with limit 32 the offsets run 0, 32, 64 and so
				// on.
				while (true)
				{
					var response = await this.rest.GetRequestAsync(GetUrl(), new String[][] {
						new String[] { "location_id",Zone.Id },
						new String[] { "include_player_links", "true" },
						new String[] { "offset", offset.ToString() },
						new String[] { "limit", limit.ToString() }
					});

					var dataList = AKJson.Decode<List<SNChannelData2015>>(response);
					// Checking against ids keeps an item that appears on several pages from
					// entering channels twice.
					var nonDuplicatedItems = dataList.Where(it => !ids.Contains(it.id)).ToList();
					var hasNewItems = false;
					foreach (var item in nonDuplicatedItems)
					{
						hasNewItems = true;
						channels.Add(item);
						ids.Add(item.id);
					}
					if (!hasNewItems) { break; }

					offset += limit;
				}
			}

			// ToList snapshots the matches first, so Add and Remove don't change _collection while
			// it is being enumerated.
			foreach (var source in channels.Where(x => _collection.All(y => x.id != y.Id)).ToList())
			{
				Add(factory.NewChannel(source));
			}
			foreach (var target in _collection.Where(y => channels.All(x => x.id != y.Id)).ToList())
			{
				Remove(target);
			}
			// Join pairs fetched data with held channels by id, and the cast needs every paired
			// channel to be an SNChannel2015.
			foreach (var pair in channels.Join(_collection, x => x.id, y => y.Id, (x, y) => Tuple.Create(x, y)))
			{
				((SNChannel2015)pair.Item2).Update(pair.Item1);
			}
		}

		protected override void MergeCollection(String json)
		{
			GGDebug.Assert(false, "This method should never called");

			// Sorting by name makes new channels get added in name order.
			var items = AKJson.Decode<List<SNChannelData2015>>(json).
				OrderBy(it => it.name).ToList();

			foreach (var source in items.Where(x => _collection.All(y => x.id != y.Id)).ToList())
			{
				Add(factory.NewChannel(source));
			}
			foreach (var target in _collection.Where(y => items.All(x => x.id != y.Id)).ToList())
			{
				Remove(target);
			}
			foreach (var pair in items.Join(_collection, x => x.id, y => y.Id, (x, y) => Tuple.Create(x, y)))
			{
				((SNChannel2015)pair.Item2).Update(pair.Item1);
			}
		}
	}
}
