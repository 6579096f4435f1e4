/*
 * Holds one signed-in session against a server for one user. The constructor normalizes the
 * address, binds the REST client to this server and builds the organization and subscription
 * collections through the factory. Update refreshes those collections in a fixed order:
 * organizations, then their zones, then the zones' channels, then subscriptions. It reports
 * progress, the organization snapshot and any error through behavior subjects. Sign-in state lives
 * in AccessToken: RegisterAsync sets it from the server's reply, Unregister clears it, and each
 * change reaches Observe subscribers.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using TORVITRO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;

namespace PelraNia.Api2014
{
    /// <summary>
    /// A server connection for one address and user, signed in while AccessToken is non-null.
    /// </summary>
    public class SNServer2014 : ISNServer
    {
        public bool IsAutorized { get { return AccessToken != null; } }

        public string ServerAddress { get; private set; }

        /// <summary>
        /// Parses ServerAddress on each read; the scheme that the constructor adds is what lets Uri
        /// accept an address given as a bare host.
        /// </summary>
        public string ServerHost { get { return new Uri(ServerAddress).Host; } }

        public string Username { get; private set; }

        private string _accessToken;
        public string AccessToken
        {
            get { return _accessToken; }
            set
            {
                // Observers are notified only when the token really changes, so setting the same
                // value twice stays silent.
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

        Subject<SNServer2014> _subject = new Subject<SNServer2014>();

        /// <summary>
        /// Behavior subjects hand their latest value to each new subscriber. A null error means
        /// either that no update has run yet or that the last one succeeded.
        /// </summary>
        private ISubject<ISNOrganization[]> _observableOrganizations = new BehaviorSubject<ISNOrganization[]>(null);
        private ISubject<Exception> _observableError = new BehaviorSubject<Exception>(null);
        private ISubject<bool> _observableIsUpdating = new BehaviorSubject<bool>(false);

        public IObservable<ISNOrganization[]> ObservableOrganizations { get { return _observableOrganizations; } }
        public IObservable<Exception> ObservableError { get { return _observableError; } }
        public IObservable<bool> ObservableIsUpdating { get { return _observableIsUpdating; } }

        internal readonly ISNRestApi rest;

        public SNServer2014(ISNFactory factory, string serverAddress, string username, string serverId, string accessToken, ISNRestApi rest)
        {
            if (!serverAddress.Contains("://"))
                serverAddress = "https://" + serverAddress;

            serverAddress = serverAddress.TrimEnd('/') + "/";
            ServerAddress = serverAddress;
            Username = username;
            ServerId = serverId;
            // This goes through the setter, but nothing can have subscribed yet, so its
            // notification reaches no one; Observe's first emission covers the starting token.
            AccessToken = accessToken;
            this.rest = rest;
            this.rest.SetServer(this);

            // The factory defaults must be set before the collections are built, because
            // NewOrganizationCollection and NewSubscriptionCollection read them.
            factory.DefaultServer = this;
            factory.DefaultRestClient = rest;
            Organizations = factory.NewOrganizationCollection();
            Subscriptions = factory.NewSubscriptionCollection();
        }

        public async Task Update(bool organization, bool zones, bool channels, bool subscriptions)
        {
            try
            {
                _observableIsUpdating.OnNext(true);
                if (organization)
                    await Organizations.UpdateAsync();
                // The snapshot is taken and published even when organizations are not refetched,
                // so subscribers get the list again on every Update. Zones are refreshed only for
                // the organizations in this snapshot.
                var organizations = Organizations.ToArray();
                _observableOrganizations.OnNext(organizations);
                if (zones)
                    await GGUtils.WhenAll(organizations.Select(it => it.Zones.UpdateAsync()));
                if (channels)
                    await GGUtils.WhenAll(organizations.SelectMany(it => it.Zones).Select(it => it.Channels.UpdateAsync()));
                if (subscriptions)
                    await Subscriptions.UpdateAsync();
                // The error is cleared only once every requested step has succeeded. A failure
                // skips the remaining steps and publishes the exception instead of rethrowing it,
                // so awaiting Update completes normally.
                _observableError.OnNext(null);
            }
            catch (Exception ex)
            {
                ex.LogException();
                _observableError.OnNext(ex);
            }
            finally
            {
                // Runs on both success and failure, so the updating flag never stays true.
                _observableIsUpdating.OnNext(false);
            }
        }


        /// <summary>
        /// Normalizes the address the same way as the constructor and compares it and the username
        /// case-insensitively.
        /// </summary>
        public bool IsEqualsTo(string serverAddress, string username)
        {
            if (!serverAddress.Contains("://"))
                serverAddress = "https://" + serverAddress;
            serverAddress = serverAddress.TrimEnd('/') + "/";
            return ServerAddress.ToLower() == serverAddress.ToLower() && Username.ToLower() == username.ToLower();
        }

        public IObservable<ISNServer> Observe()
        {
            // Emits this server right away, then again on each token change.
            return new[] { this }.ToObservable().Concat(_subject);
        }

        public async Task RegisterAsync(string password)
        {
            var response = await rest.PostFormRequestAsync("devices/register",
                 new string[][] { 
                    new string[]{"email", Username},
                    new string[]{"password", password},
                    new string[]{"device_id", DefaultServices.Instance.GetDeviceId() },
                    new string[]{"device_name", DefaultServices.Instance.GetDeviceModelName() },
                    new string[]{"source_notification_id", ServerId }
                 });

            // The reply must decode as a flat object of string values.
            var data = AKJson.Decode<Dictionary<string, string>>(response);
            // Throws KeyNotFoundException if the response has no "access_token".
            AccessToken = data["access_token"];
        }

        public async Task Unregister()
        {
            // A failed unlink is only logged, so signing out locally always goes ahead.
            try
            {
                await rest.DeleteRequestAsync("me/unlink");
            }
            catch (Exception ex) { ex.LogException(); }
            // Notifies even when the token was already null, which the setter alone would not do.
            if (AccessToken == null)
                _subject.OnNext(this);
            AccessToken = null;
        }


        public void StartLocationsState(CancellationToken token)
        { }


        public void LogEvent(string json)
        { }


        public Task<string> GetUserRoleAsync()
        {
            // Resolves at once to a fixed role, with no request.
            return Task.FromResult("admin");
        }
    }
}
