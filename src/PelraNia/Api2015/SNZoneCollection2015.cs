/*
 * Keeps an organization's zones in step with the s7/locations list. Each merge adds zones with new
 * ids through the factory, removes those no longer listed, then updates every matching zone with
 * its data.
 */
using System.Collections.Generic;
using System;
using TORVITRO;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System.Reactive.Linq;
using System.Reactive;
using System.Dynamic;
using System.Reactive.Disposables;
using System.Linq;

namespace PelraNia.Api2015
{
	class SNZoneCollection2015 : SNCollection<ISNZone>, ISNZoneCollection
	{
		public SNZoneCollection2015(ISNFactory factory, ISNOrganization organization, ISNRestApi rest)
			: base(rest, false)
		{
			this.factory = factory;
			Organization = organization;
			// The collection registers itself as the factory's default zone collection as soon as
			// it is built.
			factory.DefaultZoneCollection = this;
		}

		protected override string GetUrl()
		{
			return "s7/locations";
		}


		protected override string[][] GetParams()
		{
			return new[] { new[] { "organization", Organization.Id } };
		}

		protected override void MergeCollection(string json)
		{
			var items = AKJson.Decode<List<SNLocationData2015>>(json);

			foreach (var item in items.Where(x => !_collection.Any(y => x.id == y.Id)).ToList())
			{
				Add(factory.NewZone(item));
			}

			foreach (var item in _collection.Where(y => !items.Any(x => x.id == y.Id)).ToList())
			{
				Remove(item);
			}

			// Zones added above match here too and get updated; the cast requires each held zone
			// to be an SNZone2015.
			foreach (var item in (from x in items join y in _collection on x.id equals y.Id select Tuple.Create(x, y)))
			{
				((SNZone2015)item.Item2).Update(item.Item1);
			}
		}


		public ISNOrganization Organization;

		private readonly ISNFactory factory;
	}
}
