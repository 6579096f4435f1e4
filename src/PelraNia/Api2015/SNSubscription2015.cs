/*
 * Subscription built from a decoded server item. A missing "id" throws; the zone id is taken from
 * "location_id" first, then from "zone_id", and stays null if neither key is present.
 */
using System.Collections.Generic;
using static AKJson;
using PelraNia.Interfaces;
using TORVITRO;
using PelraNia.Implementations;

namespace PelraNia.Api2015
{
	internal class SNSubscription2015 : ISNSubscription
	{
		public ISNServer Server { get; private set; }
	    public string Id { get; private set; }
	    public string ZoneId { get; private set; }

	    public SNSubscription2015(
		    ISNServer server,
		    Dictionary<string, string> args)
		{
			Server = server;

	        Id = args ["id"];

	        if (args.ContainsKey ("location_id"))
	            ZoneId = args ["location_id"];
	        else if (args.ContainsKey("zone_id"))
	            ZoneId = args["zone_id"];
		}
	}
}
