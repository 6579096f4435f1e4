/*
 * Represents one s7 server connection. It holds the address, the user, and an access token whose
 * changes are pushed to Observe subscribers. On construction it becomes the factory's default
 * server and REST client, and then creates the organization and subscription collections. Update
 * refreshes organizations, zones, channels and subscriptions in that order, reporting progress and
 * errors through behavior subjects. A websocket loop applies realtime "locations.updated" armed
 * states to matching zones.
 */
using System;
using System.Collections.Generic;
using static AKJson;
using System.Linq;
using PelraNia.Interfaces;
using TORVITRO;
using PelraNia.Implementations;
using System.Threading.Tasks;
using System.Threading;
using System.Reactive.Subjects;
using System.Reactive.Linq;

namespace PelraNia.Api2015
{
	public class SNServer2015 : ISNServer
	{
	    private string _accessToken;
	    private readonly ISNFactory factory;
	    private readonly ISNRestApi rest;

	    private CancellationTokenSource websocketCts;

	    public string ServerAddress { get; private set; }
	    public string ServerHost { get { return new Uri(ServerAddress).Host; } }
	    public string Username { get; private set; }
	    public string AccessToken
		{
			get
			{
			    return _accessToken;
			}
            // Only an actual change is published. Assigning the same token again does not notify
            // Observe subscribers.
            set
            {
                if (_accessToken != value)
                {
                    _accessToken = value;
                    _subject.OnNext(this);
                }
            }
		}
	    public string ServerId { get; private set; }
	    public ISNOrganizationCollection Organizations { get; private set; }
	    public ISNSubscriptionCollection Subscriptions { get; private set; }

	    /// <summary>
	    /// Behavior subjects replay their latest value, so a late subscriber immediately sees the
	    /// last organizations, error and updating flag. The organizations and error subjects start
	    /// at null, and the updating flag starts at false.
	    /// </summary>
	    private ISubject<ISNOrganization[]> _observableOrganizations = new BehaviorSubject<ISNOrganization[]>(null);
	    public IObservable<ISNOrganization[]> ObservableOrganizations { get { return _observableOrganizations; } }

        private ISubject<Exception> _observableError = new BehaviorSubject<Exception>(null);
        public IObservable<Exception> ObservableError { get { return _observableError; } }

	    private ISubject<bool> _observableIsUpdating = new BehaviorSubject<bool>(false);
	    public IObservable<bool> ObservableIsUpdating { get { return _observableIsUpdating; } }

	    public bool IsAutorized { get { return AccessToken != null; } }

	    private Subject<ISNServer> _subject = new Subject<ISNServer>();

	    public SNServer2015(
			ISNFactory factory, 
			string serverAddress, 
			string username, 
			string serverId, 
			string accessToken,
			ISNRestApi rest,
			ISNDebugging logger)
		{
			this.factory = factory;
			this.rest = rest;


			// The address is passed through CompleteUrl before it is stored, so ServerAddress and
			// ServerHost both use the completed form.
			serverAddress = this.rest.CompleteUrl(serverAddress);

			ServerAddress = serverAddress;
			Username = username;
			ServerId = serverId;

		    // Assigned through the property, but Observe cannot have been called yet at this
		    // point, so this first value reaches no subscriber.
		    AccessToken = accessToken;

            this.rest.SetServer(this);

            // The factory defaults are set before the two collections are created at the end of
            // the constructor.
            this.factory.DefaultServer = this;
            this.factory.DefaultRestClient = this.rest;
            Organizations = factory.NewOrganizationCollection();
            Subscriptions = factory.NewSubscriptionCollection();
		}

		/// <summary>
		/// Each flag enables one refresh stage. Channels are refreshed for the zones currently
		/// held, whether or not zones were refreshed first. Success clears ObservableError. Any
		/// exception, including the two "not found" messages, is logged and pushed there instead of
		/// being thrown to the caller.
		/// </summary>
		public async Task Update(bool organization, bool zones, bool channels, bool subscriptions)
		{
			try
			{
                _observableIsUpdating.OnNext(true);

				if (organization)
					await Organizations.UpdateAsync ();

				var organizations = Organizations.ToArray ();
				// Published before the empty check, so subscribers see an empty array as well as
				// the error.
				_observableOrganizations.OnNext (organizations);

				if (organizations.Length == 0)
					throw new SNMessageException (Localization.T ("Organizations not found"));

				if (zones)
					await GGUtils.WhenAll(organizations.Select(it => it.Zones.UpdateAsync()));

				var allZones = organizations.SelectMany (it => it.Zones).ToArray ();
				// An empty zone list only counts as an error when zones were requested. For
				// example, Update(false, true, false, false) with two organizations that both have
				// zero zones publishes "Places not found".
				if (zones && allZones.Length == 0)
					throw new SNMessageException (Localization.T ("Places not found"));

				if (channels)
					await GGUtils.WhenAll(allZones.Select(it => it.Channels.UpdateAsync()));

				if (subscriptions)
				    await Subscriptions.UpdateAsync();


                _observableError.OnNext(null);
			}
			catch (Exception ex)
			{
				ex.LogException ();
				_observableError.OnNext(ex);
			}
			finally
			{
				// Runs on every path, so the updating flag always returns to false.
				GGUtils.SafeCall(() => {_observableIsUpdating.OnNext(false); });
			}
		}

	    public IObservable<ISNServer> Observe()
	    {
	        return new [] {this}.ToObservable().Concat(_subject);
	    }

	    public async Task RegisterAsync(string password)
	    {
	        var json = await rest.PostRequestAsync ("/s7/mobile/devices",
	            new [] { "username", Username },
				new [] { "password", password },
				new [] { "device_id", DefaultServices.Instance.GetDeviceId () },
				new [] { "device_name", DefaultServices.Instance.GetDeviceModelName () },
				new [] { "source_notification_id", ServerId }
	            );
	        
	        // A reply without "access_token" throws KeyNotFoundException here, before the token or
	        // the error state changes. A valid token notifies Observe subscribers.
	        var data = json.Decode<Dictionary<String, String>>();
	        AccessToken = data ["access_token"];

	        _observableError.OnNext(null);
        }

	    public async Task Unregister()
	    {
	        // The delete call is wrapped in DoNotThrow, and the local token is then cleared and
	        // the websocket token source passed to DeleteCts.
	        await rest.DeleteRequestAsync("s7/mobile/me").DoNotThrow();
	        AccessToken = null;
	        GGUtils.DeleteCts(ref websocketCts);
	    }

        public void StartLocationsState(CancellationToken token)
		{
            // Does nothing until the user has registered and holds a token.
            if (AccessToken == null)
                return;

			GGUtils.AsyncVoid(async () =>
			{
                // The token comes from the source stored in websocketCts, built with the caller's
                // token, which lets Unregister end the reconnect loop below.
                CancellationToken t = GGUtils.NewCts(ref websocketCts, token).Token;

			    var web = factory.NewWebSocket("/s7/ws/main");
                web.ObserveMessages().Subscribe(OnRealtimeMessage);
				while (!t.IsCancellationRequested)
				    await web.Start(t);
			});
		}

        /// <summary>
        /// Only "locations.updated" events are applied. The zone is searched across all
        /// organizations and must be an SNZone2015. armed is compared case-insensitively to "true",
        /// so a null or any other value disarms. Failures, including an undecodable message, are
        /// logged and the message is dropped.
        /// </summary>
        private void OnRealtimeMessage(string json)
        {
            try
            {
                var data = json.DecodeOrNull<SNZone2015.RealtimeMessage>();
                if (data.@event == "locations.updated")
                {
                    var state = data.data.TransformObject<SNZone2015.RealtimeMessage.LocationsUpdatedData>();
                    var zone = Organizations.SelectMany(it => it.Zones).FirstOrDefault(it => it.Id == state.id) as SNZone2015;
                    if (zone != null)
                        zone.SecurityEnabled = (state.armed ?? "").ToLower() == "true";
                }
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }

	    public void LogEvent(string json)
	    {
	        // Fire-and-forget: the caller does not wait for the post and receives no result from
	        // it.
	        GGUtils.AsyncVoid(
	            async () =>
	            {
	                await rest.PostJsonAsync(
	                    "/s7/mobile/me/events",
	                    json);
	                 }
	            );	
	    }

	    private string _userRole;
	    public async Task<string> GetUserRoleAsync()
	    {
	        // A successful role is kept for the instance. After a failure the role stays null, so
	        // the next call asks the server again.
	        if (_userRole == null)
	        {
	            try
	            {
	                var json = await rest.GetRequestAsync("/s7/users/me");
	                var data = json.Decode<Dictionary<string, object>>();
	                _userRole = data["role"].ToString();
	            }
                catch (Exception ex)
	            {
                    ex.LogException();
		            _userRole = null;
	            }
	        }
	        return _userRole;
	    }
	}
}
