/*
 * Represents one zone of an organization, built and refreshed from a decoded JSON dictionary, and
 * owns the zone's channel collection. Update reads the name, the security flag and the time-zone
 * offset. A change of the security flag pushes the zone to subscribers of Observe. Toggling
 * security calls the server and then reloads the organization's zones, whose merge feeds the new
 * state back through Update. Push-notification state is read from the server's subscription list.
 * GetEvents returns null, plans and incidents come back empty, and StartCamerasState does nothing.
 */
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Threading;

namespace PelraNia.Api2014
{
    public class SNZone2014 : ISNZone
    {
        private readonly SNOrganization2014 organization;

        public ISNOrganization Organization { get { return organization; } }

        public string Id { get; private set; }

        public string Name { get; private set; }

        private int timeZoneMinutes;

        /// <summary>
        /// Minutes from the server become a fixed offset, for example 180 gives three hours.
        /// </summary>
        TimeSpan timeZoneOffset { get { return TimeSpan.FromMinutes(timeZoneMinutes); } }

        private bool _securityEnabled;

        public bool SecurityChanging = false;

        Subject<SNZone2014> _subject = new Subject<SNZone2014>();

        private ISNRestApi rest;

        public bool SecurityEnabled
        {
            get { return _securityEnabled; }
            // Emits only on a real change, so repeated updates with the same value notify nobody.
            set
            {
                if (_securityEnabled != value)
                {
                    _securityEnabled = value;
                    _subject.OnNext(this);
                }
            }
        }

        public double Latitude { get; private set; }

        public double Longitude { get; private set; }

        public ISNChannelCollection Channels { get; private set; }

        public SNZone2014(SNOrganization2014 organization, Dictionary<string, object> args, ISNRestApi rest)
        {
            this.rest = rest;
            this.organization = organization;
            // Id is set before Update and never changed by it, since the collections match zones
            // by this id.
            Id = args["id"].ToString();
            Update(args);
            Channels = new SNChannelCollection2014(this, rest);
        }

        public string GetLocalizedTopicName(string topic)
        {
            return topic;
        }

        public void Update(Dictionary<string, object> args)
        {
            if (args.ContainsKey("kp_zone"))
            {
                // A nested "kp_zone" entry takes priority; if it is not a dictionary or has no
                // "name", Name keeps its previous value, which is null on first construction.
                var z = args["kp_zone"] as IDictionary;
                if (z != null)
                {
                    if (z.Contains("name"))
                        Name = z["name"].ToString();
                }
            }
            else if (args.ContainsKey("name"))
                Name = args["name"].ToString();
            else
                Name = "";


            // "security_enabled" is required; any value whose text is not "true" in any letter
            // case counts as off.
            SecurityEnabled = args["security_enabled"].ToString().ToLower() == "true";

            if (args.ContainsKey("time_zone_minutes"))
            {
                // A null value or unparsable text sets the offset to 0 through TryParse; an absent
                // key keeps the previous offset.
                int.TryParse(args["time_zone_minutes"]?.ToString() ?? "", out timeZoneMinutes);
            }
        }

        public IObservable<ISNZone> Observe()
        {
            // Emits the zone itself first, then the zone again on each later security change.
            return new[] { this }.ToObservable().Concat(_subject);
        }

        public async Task ToggleSecurityAsync()
        {
            // Accounts flagged with HasOldApi use the zones path, others the locations path.
            var path = organization.HasOldApi ? "me/zones/" : "me/locations/";

            // Requests the opposite of the current state, for example
            // "me/locations/42/security/on" while security is off.
            await rest.PutRequestAsync(path + Id + "/security/" + (SecurityEnabled ? "off" : "on"));
            await Organization.Zones.UpdateAsync();
        }

        public bool IsPushNotificationsEnabled
        {
            // Throws InvalidCastException if the subscription list holds any other implementation.
            get { return organization.Server.Subscriptions.Cast<SNSubscription2014>().Any(it => it.OrganizationId == Organization.Id && it.ZoneId == Id); }
        }



        public Task Subscribe()
        {
            return organization.Server.Subscriptions.SubscribeAsync(this);
        }
        public Task Unsubscribe()
        {
            return organization.Server.Subscriptions.UnsubscribeAsync(this);
        }




        public ISNEventCollection GetEvents(SNEventFilter filter)
        {
            return null;
        }

        public Task<ISNPlan[]> GetPlans()
        {
            return Task.FromResult(new ISNPlan[] { });
        }


        public void StartCamerasState(CancellationToken token)
        { }


        /// <summary>
        /// The date is not used: one fixed offset applies all year.
        /// </summary>
        public TimeSpan GetUtcOffset(DateTime utcDate)
        {
            return timeZoneOffset;
        }

        public Task<SNIncident[]> GetIncidentsAsync()
        {
            return Task.FromResult(new SNIncident[] { });
        }
    }
}
