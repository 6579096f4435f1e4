/*
 * Holds the client glue for a security app: localized UI strings, device identity for push
 * registration, opening a pushed event, location enter/exit logging, and the saved list of
 * servers. SNServerCollection is a lazily created shared instance; it loads servers from settings
 * and re-saves them whenever an Add or Remove publishes a new snapshot. Each saved server is an
 * SNServerWrapper, which defers picking the versioned server implementation until its first real
 * call. SNPushNotification uses that collection to find the server, zone and channel named in a
 * notification payload before loading the event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using Android.Provider;
using Android.OS;
using Android.Content.PM;

namespace PelraNia
{
	/// <summary>
	/// Every property calls Localization.T on each read, so the text follows the language in effect
	/// at that moment; ArmedAt and DisarmedAt keep a {0} slot for the caller to fill.
	/// </summary>
	class L
	{
		public static string Settings{get{return Localization.T("Settings");}}
		public static string AreYouSureYouWantToSignOut => Localization.T("Are you sure you want to sign out");

    public static string SignIn => Localization.T("Sign in");
    public static string SignOut => Localization.T("Sign out");
    public static string SignOutOf => Localization.T("Sign out of");
    public static string ArmedAt => Localization.T("Armed at {0}");
    public static string DisarmedAt => Localization.T("Disarmed at {0}");
    public static string Cancel => Localization.T("Cancel");
    public static string Disable => Localization.T("Disable");
    public static string OperationFailed => Localization.T("Operation failed");
    public static string OperationComplete => Localization.T("Operation complete");
    public static string DoNotDisturbEnabledTo => Localization.T("\'Do Not Disturb\' enabled to");
    public static string DoNotDisturbDisabled => Localization.T("\'Do Not Disturb\' disabled");
    public static string DoNotDisturb => Localization.T("Do Not Disturb");
    public static string FifteenMinutes => Localization.T("15 minutes");
    public static string OneHour => Localization.T("1 hour");
    public static string TwoHours => Localization.T("2 hours");
    public static string NoDataAvailable => Localization.T("No data available yet.\nAdd a server and log in to start working.");
    public static string AddServer => Localization.T("Add Server");

    public static class Filter
    {
      /// <summary>
      /// Passed as the second argument of every lookup here, so these keys are resolved within the
      /// "filter" context rather than the top-level one.
      /// </summary>
      const string context = "filter";
      public static string Reset => Localization.T("Reset", context);
      public static string Apply => Localization.T("Apply", context);
      public static string Search => Localization.T("Search", context);
      public static string StartTime => Localization.T("Start time", context);
      public static string EndTime => Localization.T("End time", context);
      public static string h => Localization.T("h", context);
      public static string min => Localization.T("min", context);
      public static string sec => Localization.T("sec", context);
      public static string EventFilter => Localization.T("Event filter", context);
      public static string TimeInterval => Localization.T("Time interval", context);
      public static string EntireArchive => Localization.T("Entire archive", context);
      public static string LastWeek => Localization.T("Last week", context);
      public static string Last24Hours => Localization.T("Last 24 hours", context);
      public static string SearchType => Localization.T("Search type", context);
      public static string AccessTypes => Localization.T("Access types", context);
      public static string AudioDetectorTypes => Localization.T("Audio detector types", context);
      public static string VideoDetectorTypes => Localization.T("Video detector types", context);
      public static string ObjectTypes => Localization.T("Object types", context);
      public static string TamperingTypes => Localization.T("Tampering types", context);
      public static string ExternalSensorTypes => Localization.T("External sensor types", context);
      public static string Similarity => Localization.T("Similarity", context);
      public static string Countries => Localization.T("Countries", context);
      public static string AllTypes => Localization.T("All types", context);
      public static string Motion => Localization.T("Motion", context);
      public static string PaymentSystem => Localization.T("Payment system", context);
      public static string AccessControl => Localization.T("Access control", context);
      public static string Faces => Localization.T("Faces", context);
      public static string LicensePlates => Localization.T("License plates", context);
      public static string VideoDetectors => Localization.T("Video detectors", context);
      public static string AudioDetectors => Localization.T("Audio detectors", context);
      public static string Tampering => Localization.T("Tampering", context);
      public static string ExternalSensors => Localization.T("External sensors", context);
      public static string SearchInRegion => Localization.T("Search in region", context);
      public static string Photo => Localization.T("Photo", context);
      public static string Lists => Localization.T("Lists", context);
      public static string Features => Localization.T("Features", context);
      public static string NoFaceDetected => Localization.T("No face detected", context);
      public static string NoPlateDetected => Localization.T("No plate detected", context);
      public static string AllTypes_footer_message => Localization.T("AllTypes_footer_message", context);
      public static string Faces_footer_message => Localization.T("Faces_footer_message", context);
      public static string Sorting => Localization.T("Sorting", context);
      public static string ByDescendingSimilarity => Localization.T("By similarity in descending order", context);
      public static string ByDescendingTime => Localization.T("By time in descending order", context);
      public static string ByAscendingTime => Localization.T("By time in ascending order", context);
      public static string Priority => Localization.T("Priority", context);
      public static string Critical => Localization.T("Critical", context);
      public static string High => Localization.T("High", context);
      public static string Elevated => Localization.T("Elevated", context);
      public static string Normal => Localization.T("Normal", context);
      public static string Human => Localization.T("Human", context);
      public static string Vehicle => Localization.T("Vehicle", context);
      public static string Unknown => Localization.T("Unknown", context);
      public static string UserEvents => Localization.T("User events", context);
      public static string Calendar => Localization.T("Calendar", context);
      public static string Types => Localization.T("Types", context);
    }
  }
	

	class SNMobileDevice
	{
		/// <summary>
		/// Returns null unchanged when no push id is available; otherwise the raw id is given a
		/// fixed scheme prefix so it reads as a URL-like identifier.
		/// </summary>
		public static async Task<string> DevicePushNotificationId()
		{
			var pushNotifactionId = await GGDirector.Instance.GetPushNotificationId();
			return pushNotifactionId is null ? pushNotifactionId : "firebase_e1e0f://"+pushNotifactionId;
		}

		/// <summary>
		/// Reads the Android secure AndroidId through the current activity's content resolver, so
		/// it needs GGDirector.Instance.Activity to be set.
		/// </summary>
		public static string DeviceId => Settings.Secure.GetString(GGDirector.Instance.Activity.ContentResolver, Settings.Secure.AndroidId);

		/// <summary>
		/// Avoids repeating the maker when the model already begins with it, e.g. manufacturer
		/// "Google", model "Google Pixel" gives "Google Pixel", while "samsung" with "SM-G991B"
		/// gives "Samsung SM-G991B".
		/// </summary>
		public static String DeviceModelName
    {
			get
      {
				var manufacturer = Build.Manufacturer;
				var model = Build.Model;
				if (model.StartsWith(manufacturer)) return Capitalize(model);
				return Capitalize(manufacturer) + " " + model;
			}
		}

		/// <summary>
		/// Uppercases only the first character and leaves the rest as is; null or empty input gives
		/// "" rather than throwing.
		/// </summary>
		static string Capitalize(string s)
    {
			if (s is null || s.Length == 0) return "";
			var first = s[0];
			if (Char.IsUpper(first)) return s;
			return Char.ToUpper(first) + s.Substring(1);
		}

		public static string AppVersion
    {
			get
      {
				// The package lookup runs inside GGUtils.SafeCall with "" as the fallback
				// argument, so the result is "VA Mobile" followed by " v." and the version name,
				// or just "VA Mobile" when that lookup does not produce a value.
				return "VA Mobile" + GGUtils.SafeCall(() => " v." + GGDirector.Instance.Activity.PackageManager.GetPackageInfo(GGDirector.Instance.Activity.PackageName, 0).VersionName, "");
			}
		}
	}

	class SNPushNotification
	{
		public static async Task<ISNEvent> LoadNotificationAsync(Dictionary<string,string> data)
		{
			GGDebug.Trace();
			// Any missing key becomes "", which then simply matches no server, zone or channel in
			// the lookups below.
			var source_notification_id = data.TryGetValue("source_notification_id",out string id1) ? id1.ToString() : "";
			var zone_id = data.TryGetValue("location_id",out string id2) ? id2.ToString() : "";
			var channel_id = data.TryGetValue("channel_id",out string id3) ? id3.ToString() : "";
			var event_id = data.TryGetValue("event_id",out string id4) ? id4.ToString() : "";
			var unsubscribe_url = data.TryGetValue("unsubscribe_url",out string id5) ? id5.ToString() : "";

			var all = await SNServerCollection.GetAll();
			// The notification's source_notification_id is compared against each saved server's
			// ServerId.
			var servers = all.Where(it=> it.ServerId == source_notification_id).ToList();
			// Refreshes organizations and zones but not channels or subscriptions; DoNotThrow
			// keeps one failing server from aborting the whole wait.
			await GGUtils.WhenAll(servers.Select(it=>GGUtils.DoNotThrow(it.Update(true,true,false,false))));
			var zones = servers.SelectMany(it=>it.GetZones()).Where(it=>it.Id == zone_id).ToList();
			// Channels are refreshed only for zones whose id equals location_id, so the channel
			// search below sees current data.
			await GGUtils.WhenAll(zones.Select(it=>it.Channels.UpdateAsync()));
			var channel = zones.SelectMany(it=>it.Channels).FirstOrDefault(it=>it.Id == channel_id);
			if( channel != null)
			{
				return await channel.GetEventAsync(event_id);
			}

			// The unsubscribe request is sent only when no zone matched at all; a matching zone
			// with no matching channel shows the alert but leaves the subscription in place.
			if( zones.Count == 0)
				await GGUtils.DoNotThrow(new SNRestApi().DeleteRequestAsync(unsubscribe_url));

			await new GGAlert{ Title = Localization.T("Event loading failed"), NegativeButton = "OK" }.GetResult();
			return null;
		}
	}

  public static class SNRemoteLogger
  {
    /// <summary>
    /// Remembers the last location entered per server id, so the paired exit can report it and a
    /// repeated enter is dropped.
    /// </summary>
    private static Dictionary<string, string> serverId_locationId = new Dictionary<string, string>();

    /// <summary>
    /// Does nothing if this zone is already the recorded location for its server; otherwise records
    /// it and logs an enter_location event with the zone id.
    /// </summary>
    public static void SendLocationEnter(this ISNZone self)
    {
			var server = self.Organization.Server;
			if( serverId_locationId.ContainsKey(server.ServerId) && serverId_locationId[server.ServerId] == self.Id) return;
			serverId_locationId[server.ServerId] = self.Id;
			server.LogEvent($"{{\"event\": \"enter_location\", \"data\": {{\"location_id\": {self.Id} }} }}");
    }

    /// <summary>
    /// Logs exit_location only when an enter was recorded for this server, then clears the record
    /// so a second exit is ignored.
    /// </summary>
    public static void SendLocationExit(this ISNServer self)
    {
			if( serverId_locationId.ContainsKey(self.ServerId))
			{
				self.LogEvent($"{{\"event\": \"exit_location\", \"data\": {{\"location_id\": {serverId_locationId[self.ServerId]} }} }}");
				serverId_locationId.Remove(self.ServerId);
			}
    }
  }

  public class SNServerCollection : IEnumerable<ISNServer>
  {
    /// <summary>
    /// One lock shared by every collection instance; it guards both the list and snapshot
    /// publishing, and Save takes it too.
    /// </summary>
    private static readonly object _sync = new object();
    private static readonly GGSettings _settings = new GGSettings("SNServerCollection");
    private static Task<SNServerCollection> _all = null;

    /// <summary>
    /// Hands the _all field and a factory to GGUtils.CreateSingleton; the factory builds the
    /// collection synchronously, loading it from settings.
    /// </summary>
    public static Task<SNServerCollection> GetAll()
    {
      return GGUtils.CreateSingleton(ref _all, () => Task.FromResult(new SNServerCollection()));
    }

    protected readonly List<ISNServer> _collection = new List<ISNServer>();
    /// <summary>
    /// Starts with an empty array and then receives a fresh array copy after each change, so
    /// subscribers never share the mutable list.
    /// </summary>
    private readonly System.Reactive.Subjects.BehaviorSubject<ISNServer[]> _subject = new System.Reactive.Subjects.BehaviorSubject<ISNServer[]>( new ISNServer[0]);

    public int Count => _collection.Count;
    public IObservable<ISNServer[]> AsObservable => _subject;

    private SNServerCollection()
    {
      try
      {
        // Reads the "All" key; a missing or undecodable value becomes an empty list instead of
        // failing.
        var json = _settings.GetString("All", null);
			  List<ServerData> list = AKJson.DecodeOrNull<List<ServerData>>(json)??new List<ServerData>();
			  // Entries without an address or username are dropped; the rest are wrapped without
			  // contacting the server yet.
			  foreach( var it in list.Where(it => it.ServerAddress != null && it.Username != null))
				  Add(new SNServerWrapper(it.ServerAddress, it.Username, it.ServerId, it.AccessToken));
			  // Skip(1) ignores the value the subject replays at subscription, so loading does not
			  // write back immediately; each later Add or Remove triggers a Save.
			  AsObservable.Skip(1).Subscribe(it => Save());
        SNAnalytics.LogEvent("INFO", "ServerCollection.Load()", null, this.Count);
      }
      catch(System.Exception ex)
      {
        GGDebug.LogException(ex);
      }
    }

    public void Add(ISNServer item)
    {
      GGDebug.Trace(_collection.Count);
      lock(_sync)
      {
			  _collection.Add(item);
        // Publishing inside the lock keeps snapshots in the same order as changes, and through the
        // subscription it also persists the list.
        _subject.OnNext(_collection.ToArray());
      }
    }

    public void Remove(ISNServer item)
    {
      GGDebug.Trace(_collection.Count);
      lock(_sync)
      {
			  _collection.Remove(item);
        _subject.OnNext(_collection.ToArray());
      }
    }

    public void Save()
    {
      try
      {
        lock(_sync)
        {
          GGDebug.Trace(_collection.Count);
          // Only address, id, username and access token are persisted, which is exactly what the
          // constructor needs to rebuild each wrapper.
          var json = AKJson.Encode(_collection.Select(it=> new ServerData{ ServerAddress = it.ServerAddress, ServerId = it.ServerId, Username = it.Username, AccessToken = it.AccessToken}).ToList());
          _settings.PutString("All", json);
        }
      }
      catch(System.Exception ex)
      {
        GGDebug.LogException(ex);
      }
    }

    IEnumerator IEnumerable.GetEnumerator() => _collection.GetEnumerator();

    public IEnumerator<ISNServer> GetEnumerator() => _collection.GetEnumerator();

    /// <summary>
    /// Builds a wrapper with no id or token and registers it with the password; it joins the
    /// collection only if registration leaves it authorized, otherwise null is returned and nothing
    /// is saved.
    /// </summary>
    internal static async Task<ISNServer> CreateServer2(string server, string username, string password)
    {
      var newServer = new SNServerWrapper(server, username, null, null);
      await newServer.RegisterAsync(password);
      if( newServer.IsAutorized)
      {
			  var all = await GetAll();
			  all.Add(newServer);
			  return newServer;
		  }
      return null;
    }

		public static async Task<bool> DeleteCurrentServer()
		{
			// Looks up the server whose id equals SNServerScreen.LastServerId; when none matches,
			// it returns false without prompting.
			var server = (await GetAll()).FirstOrDefault(it=> it.ServerId == SNServerScreen.LastServerId);
			if( server is not null && await DeleteServer(server))
			{
				var firstServer = (await GetAll()).FirstOrDefault();
				// After a deletion the current server becomes the first remaining one, or null
				// when the list is now empty.
				SNServerScreen.LastServerId = firstServer is null ? null : firstServer.ServerId;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns false if the user cancels the confirmation. On confirm the server leaves the
		/// collection first, which also persists the list, and only then is it unregistered with
		/// errors swallowed, so a failed unregister still counts as a sign-out.
		/// </summary>
		public static async Task<bool> DeleteServer(ISNServer server)
		{
			var alert = new GGAlert
			{
				Icon = Constants.red_ic_delete_white_48dp,
			  Title = L.SignOut,
				Message = L.AreYouSureYouWantToSignOut+"?\n\n"+server.ServerAddress+"\n\n"+server.Username,
			  PositiveButton = L.SignOut,
			  NegativeButton = L.Cancel,
			};
			if(await alert.GetResult())
			{
				var all = await GetAll();
				all.Remove(server);
				await GGUtils.DoNotThrow(server.Unregister());
				return true;
			}
			return false;
		}

		/// <summary>
		/// Plain JSON shape for one saved server under the settings key "All".
		/// </summary>
		[AKJson.Serializable(AKJson.SerializableModes.Public)]
		class ServerData
		{
			public string ServerAddress {get;set;}
			public string Username {get;set;}
			public string ServerId {get;set;}
			public string AccessToken {get;set;}
		}
  }

  class SNServerWrapper: ISNServer
  {
    /// <summary>
    /// Constructor values, served by the properties until the real server object exists.
    /// </summary>
    private readonly string _serverAddress;
    private readonly string _username;
    private readonly string _serverId;
    private readonly string _accessToken;

    /// <summary>
    /// These subjects outlive the inner server and later forward its streams, so observers can
    /// subscribe before initialization and still receive its values.
    /// </summary>
    private readonly System.Reactive.Subjects.ISubject<Exception> _observableError = new System.Reactive.Subjects.BehaviorSubject<Exception>(null);
    /// <summary>
    /// Starts as true so observers see a loading state until the inner server reports or
    /// initialization fails.
    /// </summary>
    private readonly System.Reactive.Subjects.ISubject<bool> _observableIsUpdating = new System.Reactive.Subjects.BehaviorSubject<bool>(true);
    private readonly System.Reactive.Subjects.ISubject<ISNOrganization[]> _observableOrganizations = new System.Reactive.Subjects.BehaviorSubject<ISNOrganization[]>(null);

    private readonly Func<Task> initFunc;
    private ISNServer server = null;
    private Task initTask = null;

    /// <summary>
    /// Each getter falls back to the stored constructor value while the inner server has not been
    /// created yet.
    /// </summary>
    public string AccessToken{ get => server == null ? _accessToken : server.AccessToken; set => server.AccessToken = value; }
    public string ServerAddress => server == null ? _serverAddress : server.ServerAddress;
    public string ServerHost => server == null ? new Uri(ServerAddress).Host : server.ServerHost;
    public string ServerId => server == null ? _serverId : server.ServerId;
    public string Username => server == null ? _username : server.Username;

    public bool IsAutorized => server.IsAutorized;
    public IObservable<Exception> ObservableError => _observableError;
    public IObservable<bool> ObservableIsUpdating => _observableIsUpdating;
    public IObservable<ISNOrganization[]> ObservableOrganizations => _observableOrganizations;
    public ISNOrganizationCollection Organizations => server == null ? null : server.Organizations;
    public ISNSubscriptionCollection Subscriptions => server.Subscriptions; 

    internal SNServerWrapper(string serverAddress, string username, string serverId, string accessToken)
    {
      _serverAddress = serverAddress;
      _username = username;
      _serverId = serverId;
      _accessToken = accessToken;

      // Only captured here; nothing runs until Init is first called. A server of version V2014
      // gets SNFactory2014 and every other version SNFactory2015. A null id is replaced by a new
      // Guid before the inner server is created.
      initFunc = async () =>
      {
        var version = await SNRestApi.GetVersion(serverAddress);
        GGDebug.Assert(version != SNRestApi.Versions.None);
        if( serverId == null) serverId = Guid.NewGuid().ToString();
        ISNFactory factory;
				     if( version == SNRestApi.Versions.V2014) factory = new SNFactory2014();
				else factory = new SNFactory2015();
        server = factory.NewServer(serverAddress, username, serverId, accessToken);
        server.ObservableOrganizations.Subscribe(_observableOrganizations);
        server.ObservableIsUpdating.Subscribe(_observableIsUpdating);
        server.ObservableError.Subscribe(_observableError);
      };
    }

    /// <summary>
    /// On success initTask is replaced with a completed task, so later calls pass straight through.
    /// On failure it is reset to null so the next call retries, and the error and an updating=false
    /// value are pushed to observers before rethrowing.
    /// </summary>
    private Task Init()
    {
      return GGUtils.CreateSingleton(ref initTask, async () =>
      {
        try
        {
          _observableIsUpdating.OnNext(true);
          await initFunc();
          initTask = Task.FromResult(0);
        }
        catch(Exception ex)
        {
          GGDebug.LogException(ex);
          initTask = null;
          _observableError.OnNext(ex);
          _observableIsUpdating.OnNext(false);
          throw;
        }
      });
    }

    /// <summary>
    /// Fire-and-forget: the event is sent once initialization has finished, and the caller is not
    /// told about failures.
    /// </summary>
    public void LogEvent(string json)
    {
      GGUtils.AsyncVoid(async () =>
      {
        await Init();
        server.LogEvent(json);
      });
    }

    /// <summary>
    /// Initialization starts when the result is subscribed to, not when Observe is called; the
    /// inner server's stream follows.
    /// </summary>
    public IObservable<ISNServer> Observe()
    {
      return Observable.FromAsync(() => Init()).SelectMany(_ => server.Observe());
    }

    /// <summary>
    /// Every forwarding method below awaits Init first, so the inner server is never used before it
    /// exists; an Init failure reaches the caller as an exception.
    /// </summary>
    public async Task RegisterAsync(string password)
    {
      await Init();
      await server.RegisterAsync(password);
    }

    /// <summary>
    /// Like LogEvent, this returns at once and starts location tracking after initialization with
    /// the caller's token.
    /// </summary>
    public void StartLocationsState(System.Threading.CancellationToken token)
    {
      GGUtils.AsyncVoid(async () =>
      {
        await Init();
        server.StartLocationsState(token);
      });
    }

    public async Task Unregister()
    {
      await Init();
      await server.Unregister();
    }

    public async Task Update(bool organization, bool zones, bool channels, bool subscriptions)
    {
      await Init();
      await server.Update(organization, zones, channels, subscriptions);
    }

    public async Task<string> GetUserRoleAsync()
    {
      await Init();
      return await server.GetUserRoleAsync();
    }
  }
}
