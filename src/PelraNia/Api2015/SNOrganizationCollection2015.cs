/*
 * Keeps the server's organization list in sync with the s7/organizations endpoint. The base
 * collection performs the request built from GetUrl and GetParams, and MergeCollection reconciles
 * the result by id. It adds organizations that are new on the server through the factory and
 * removes those that have disappeared. Organizations already present are left untouched, so a
 * renamed organization keeps its old name.
 */
using System;
using System.Collections.Generic;
using static AKJson;
using System.Linq;
using PelraNia.Interfaces;
using TORVITRO;
using PelraNia.Implementations;

namespace PelraNia.Api2015
{
	internal class SNOrganizationCollection2015 : SNCollection<ISNOrganization>, ISNOrganizationCollection
	{
	    private readonly ISNFactory factory;
	    private readonly ISNDebugging logger;

	    public SNServer2015 Server { get; private set; }

		public SNOrganizationCollection2015(
			ISNFactory factory,
			ISNServer server, 
			ISNRestApi rest) : base(rest, false)
		{
		    this.factory = factory;
            // Registers itself as the factory's default collection. The cast of server to
            // SNServer2015 below throws for any other ISNServer implementation.
            this.factory.DefaultOrganizationCollection = this;
            this.logger = factory.ResolveLogger();
			this.Server = (SNServer2015)server;
		}

		protected override string GetUrl()
		{
			return "s7/organizations";
		}

		protected override string[][] GetParams()
		{
			return new string[][] {};
		}

		protected override void MergeCollection(string json)
		{
		    try
		    {
		        logger.Trace(json);

                // Each item must have an "id" key. A missing key or a decode error lands in the
                // catch, where it is only logged and the collection keeps whatever was added or
                // removed before the failure.
                var items = json.Decode<List<Dictionary<String, String>>>();

                // Create organizations which appeared on server
                foreach(var item in items.Where(x => !_collection.Any(y => x["id"] == y.Id)).ToList())
					Add(factory.NewOrganization(item));

                // Delete organizations which were removed on server
                foreach (var item in _collection.Where(y => !items.Any(x => x["id"] == y.Id)).ToList())
					Remove(item);
			}
            catch (Exception ex)
		    {
                ex.LogException();
		    }
		}
	}
}
