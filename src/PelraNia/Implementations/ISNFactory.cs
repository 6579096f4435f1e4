/*
 * Declares a factory contract for the client's domain objects. Each New method builds one object,
 * either from a dictionary of named arguments or from a data record of the Api2015 namespace.
 * Paired Default properties hold shared instances that callers can both read and replace. Separate
 * members give access to a copy of the factory, a logger and a time-zone lookup.
 */
using System;
using System.Collections.Generic;
using PelraNia.Api2015;
using PelraNia.Interfaces;


namespace PelraNia.Implementations
{
    public interface ISNFactory
    {
        ISNFactory CreateCopy();

        ISNServer NewServer(string serverAddress, string username, string serverId, string accessToken);

        ISNSubscriptionCollection NewSubscriptionCollection();

        /// <summary>
        /// Subscriptions and organizations take string-to-string dictionaries, while zones,
        /// channels and events take string-to-object dictionaries whose values need not be text.
        /// </summary>
        ISNSubscription NewSubscription(Dictionary<string, string> args);

        ISNOrganizationCollection NewOrganizationCollection();

        ISNOrganization NewOrganization(Dictionary<string, string> args);

        ISNZoneCollection NewZoneCollection();

        ISNZone NewZone(Dictionary<string, object> args);

        /// <summary>
        /// A zone can also be built from a typed location record rather than a loosely keyed
        /// dictionary.
        /// </summary>
        ISNZone NewZone(SNLocationData2015 args);

        ISNChannelCollection NewChannelCollection();

        ISNChannel NewChannel(SNChannelData2015 args);

        ISNChannel NewChannel(Dictionary<string, object> args);

        ISNEvent NewEvent(Dictionary<string, object> args);

        ISNWebSocket NewWebSocket(string relativeUri);

        ISNRestApi NewRestClient();

        ISNDebugging ResolveLogger();

        TimeZoneInfo FindSystemTimeZoneById(string timezoneId);

        ISNServer DefaultServer { get; set; }

        ISNSubscriptionCollection DefaultSubscriptionCollection { get; set; }

        ISNOrganizationCollection DefaultOrganizationCollection { get; set; }

        ISNOrganization DefaultOrganization { get; set; }

        ISNZoneCollection DefaultZoneCollection { get; set; }

        ISNZone DefaultZone { get; set; }

        ISNChannelCollection DefaultChannelCollection { get; set; }

        ISNChannel DefaultChannel { get; set; }

        ISNEventCollection DefaultEventCollection { get; set; }

        ISNRestApi DefaultRestClient { get; set; }
    }
}
