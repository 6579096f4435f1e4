// A plain stand-in for the Android platform: the support library (permissions, file provider), push messaging, remote config, tasks and maps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Maps.Model;

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		/// <summary>Granted when the permission is in Host.GrantedPermissions.</summary>
		public static Permission CheckSelfPermission(Context context, string permission)
		{
			lock (Host.GrantedPermissions) return Host.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
		}
	}

	public class FileProvider : Java.Lang.Object
	{
		/// <summary>content:// URIs handed out, with the file each stands for.</summary>
		public static readonly Dictionary<string, string> Files = new Dictionary<string, string>();
		public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
		{
			// The path segment is the name of the file's parent folder, and any file is accepted.
			// The real FileProvider takes the segment from the provider's configured paths and
			// throws IllegalArgumentException for a file outside them.
			var uri = "content://" + authority + "/" + System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(file.AbsolutePath)) + "/" + System.IO.Path.GetFileName(file.AbsolutePath);
			lock (Files) Files[uri] = file.AbsolutePath;
			return Android.Net.Uri.Parse(uri);
		}
	}
}

namespace AndroidX.Core.App
{
	public static class ActivityCompat
	{
		/// <summary>Recorded in Host.PermissionRequests; answered at once when Host.AutoAnswerPermissions is set.</summary>
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
		{
			var request = new PermissionRequest(activity, permissions, requestCode);
			Host.PermissionRequests.Add(request);
			if (Host.AutoAnswerPermissions.HasValue) request.Answer(Host.AutoAnswerPermissions.Value);
		}
	}
}

namespace AndroidX.Core.Graphics.Drawable { internal static class NamespaceMarker { } }

namespace Firebase
{
	public sealed class FirebaseApp : Java.Lang.Object
	{
		public static FirebaseApp Instance { get; private set; }
		public static FirebaseApp InitializeApp(Context context) => Instance ??= new FirebaseApp();
	}
}

namespace Firebase.Messaging
{
	public class FirebaseMessagingService : Service
	{
		public virtual void OnNewToken(string token) { }
		public virtual void OnMessageReceived(RemoteMessage message) { }
	}

	/// <summary>A push message; the host builds it and hands it to the service's OnMessageReceived.</summary>
	public class RemoteMessage : Java.Lang.Object
	{
		public RemoteMessage(IDictionary<string, string> data, string collapseKey = null, string messageId = null)
		{
			Data = new Dictionary<string, string>(data);
			CollapseKey = collapseKey;
			MessageId = messageId ?? "0:" + DateTime.UtcNow.Ticks;
		}
		public IDictionary<string, string> Data { get; }
		public string CollapseKey { get; }
		public string MessageId { get; }

		/// <summary>An Intent whose extras are the data (and google.message_id), as the SDK builds it.</summary>
		public Intent ToIntent()
		{
			var intent = new Intent("com.google.android.c2dm.intent.RECEIVE");
			foreach (var kv in Data) intent.PutExtra(kv.Key, kv.Value);
			intent.PutExtra("google.message_id", MessageId);
			return intent;
		}
	}

	public sealed class FirebaseMessaging : Java.Lang.Object
	{
		public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();
		/// <summary>Completes with Host.PushToken.</summary>
		public Android.Gms.Tasks.Task GetToken() => new Android.Gms.Tasks.Task(new Java.Lang.Object(Host.PushToken));
	}
}

namespace Firebase.RemoteConfig
{
	public sealed class FirebaseRemoteConfig : Java.Lang.Object
	{
		public static FirebaseRemoteConfig Instance { get; } = new FirebaseRemoteConfig();
		public FirebaseRemoteConfigSettings Settings { get; private set; }
		public Android.Gms.Tasks.Task SetConfigSettingsAsync(FirebaseRemoteConfigSettings settings) { Settings = settings; return new Android.Gms.Tasks.Task(null); }
		/// <summary>
		/// Always completes with true and fetches nothing, since values come straight from
		/// Host.RemoteConfig. The real call completes with true only when newly fetched values were
		/// activated.
		/// </summary>
		public Android.Gms.Tasks.Task FetchAndActivate() => new Android.Gms.Tasks.Task(new Java.Lang.Object(true));
		/// <summary>From Host.RemoteConfig; "" when absent.</summary>
		public string GetString(string key) { lock (Host.RemoteConfig) return Host.RemoteConfig.TryGetValue(key, out var v) ? v : ""; }
	}

	public sealed class FirebaseRemoteConfigSettings : Java.Lang.Object
	{
		public long MinimumFetchIntervalInSeconds { get; private set; }
		public class Builder
		{
			long interval;
			public Builder SetMinimumFetchIntervalInSeconds(long seconds) { interval = seconds; return this; }
			public FirebaseRemoteConfigSettings Build() => new FirebaseRemoteConfigSettings { MinimumFetchIntervalInSeconds = interval };
		}
	}
}

namespace Android.Gms.Tasks
{
	/// <summary>A task that has completed with its result.</summary>
	public class Task : Java.Lang.Object
	{
		internal readonly System.Threading.Tasks.Task<Java.Lang.Object> Inner;
		/// <summary>
		/// Every task here is already complete with its result, so awaiting never waits or fails,
		/// unlike a real Play services task, which may still be pending or end with an exception.
		/// </summary>
		internal Task(Java.Lang.Object result) { Inner = System.Threading.Tasks.Task.FromResult(result); }
	}
}

namespace Android.Gms.Extensions
{
	public static class TasksExtensions
	{
		public static TaskAwaiter<Java.Lang.Object> GetAwaiter(this Android.Gms.Tasks.Task task) => task.Inner.GetAwaiter();
	}
}

namespace Android.Gms.Common { internal static class NamespaceMarker { } }

namespace Android.Gms.Maps
{
	public interface IOnMapReadyCallback { void OnMapReady(GoogleMap googleMap); }

	/// <summary>Hands its map to the ready callback on the UI thread.</summary>
	public class MapView : Android.Widget.FrameLayout
	{
		public MapView(Context context) : base(context) { }
		public GoogleMap Map { get; } = new GoogleMap();
		public void GetMapAsync(IOnMapReadyCallback callback) => Host.PostUi(() => callback.OnMapReady(Map));
		/// <summary>
		/// OnCreate, OnResume and OnPause do nothing here, while the real MapView needs them
		/// forwarded from the activity to create and show its map.
		/// </summary>
		public void OnCreate(Android.OS.Bundle savedInstanceState) { }
		public void OnResume() { }
		public void OnPause() { }
	}

	/// <summary>Keeps markers and the camera; the host raises clicks with the Click* methods.</summary>
	public sealed class GoogleMap : Java.Lang.Object
	{
		readonly List<Marker> markers = new List<Marker>();
		public IReadOnlyList<Marker> Markers => markers;
		public CameraUpdate Camera { get; private set; }
		public bool MyLocationEnabled { get; set; }
		public UiSettings UiSettings { get; } = new UiSettings();
		public event EventHandler<MarkerClickEventArgs> MarkerClick;
		public event EventHandler<MapClickEventArgs> MapClick;
		public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;
		public event EventHandler<MyLocationChangeEventArgs> MyLocationChange;
		public void Clear() => markers.Clear();
		public Marker AddMarker(MarkerOptions options) { var m = new Marker("m" + markers.Count, options); markers.Add(m); return m; }
		public void AnimateCamera(CameraUpdate update) => Camera = update;

		public void ClickMarker(Marker marker) => Host.OnUi(() => MarkerClick?.Invoke(this, new MarkerClickEventArgs(marker)));
		public void ClickInfoWindow(Marker marker) => Host.OnUi(() => InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs(marker)));
		public void ClickMap(LatLng point) => Host.OnUi(() => MapClick?.Invoke(this, new MapClickEventArgs(point)));
		public void ChangeMyLocation(Android.Locations.Location location) => Host.OnUi(() => MyLocationChange?.Invoke(this, new MyLocationChangeEventArgs(location)));

		public class MarkerClickEventArgs : EventArgs
		{
			public MarkerClickEventArgs(Marker marker) { Marker = marker; }
			public Marker Marker { get; }
			public bool Handled { get; set; }
		}
		public class InfoWindowClickEventArgs : EventArgs
		{
			public InfoWindowClickEventArgs(Marker marker) { Marker = marker; }
			public Marker Marker { get; }
		}
		public class MapClickEventArgs : EventArgs
		{
			public MapClickEventArgs(LatLng point) { Point = point; }
			public LatLng Point { get; }
		}
		public class MyLocationChangeEventArgs : EventArgs
		{
			public MyLocationChangeEventArgs(Android.Locations.Location location) { Location = location; }
			public Android.Locations.Location Location { get; }
		}
	}

	public sealed class UiSettings : Java.Lang.Object
	{
		public bool MyLocationButtonEnabled { get; set; }
	}

	public sealed class CameraUpdate : Java.Lang.Object
	{
		internal CameraUpdate(LatLng target, LatLngBounds bounds) { Target = target; Bounds = bounds; }
		public LatLng Target { get; }
		public LatLngBounds Bounds { get; }
	}

	public static class CameraUpdateFactory
	{
		public static CameraUpdate NewLatLng(LatLng latLng) => new CameraUpdate(latLng, null);
		/// <summary>
		/// The padding is ignored and only the bounds are kept, whereas the real update leaves that
		/// many pixels between the bounds and the map's edges.
		/// </summary>
		public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding) => new CameraUpdate(null, bounds);
	}
}

namespace Android.Gms.Maps.Model
{
	public sealed class LatLng : Java.Lang.Object
	{
		public LatLng(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
		public double Latitude { get; }
		public double Longitude { get; }
	}

	public sealed class LatLngBounds : Java.Lang.Object
	{
		public LatLngBounds(LatLng southwest, LatLng northeast) { Southwest = southwest; Northeast = northeast; }
		public LatLng Southwest { get; }
		public LatLng Northeast { get; }
		/// <summary>
		/// Plain min/max on longitude here, so bounds never wrap across the 180° meridian. The real
		/// Including extends east or west, whichever gives the smaller box.
		/// </summary>
		public LatLngBounds Including(LatLng point) => new LatLngBounds(
			new LatLng(Math.Min(Southwest.Latitude, point.Latitude), Math.Min(Southwest.Longitude, point.Longitude)),
			new LatLng(Math.Max(Northeast.Latitude, point.Latitude), Math.Max(Northeast.Longitude, point.Longitude)));
	}

	public sealed class BitmapDescriptor : Java.Lang.Object
	{
		internal BitmapDescriptor(Android.Graphics.Bitmap bitmap) { Bitmap = bitmap; }
		public Android.Graphics.Bitmap Bitmap { get; }
	}

	public static class BitmapDescriptorFactory
	{
		public static BitmapDescriptor FromBitmap(Android.Graphics.Bitmap image) => new BitmapDescriptor(image);
	}

	public sealed class MarkerOptions : Java.Lang.Object
	{
		public string Title { get; private set; }
		public string Snippet { get; private set; }
		public LatLng Position { get; private set; }
		public BitmapDescriptor Icon { get; private set; }
		public MarkerOptions SetTitle(string title) { Title = title; return this; }
		public MarkerOptions SetSnippet(string snippet) { Snippet = snippet; return this; }
		public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
		public MarkerOptions SetIcon(BitmapDescriptor icon) { Icon = icon; return this; }
		/// <summary>
		/// The anchor is ignored, whereas the real MarkerOptions stores it as the point of the icon
		/// placed at the position.
		/// </summary>
		public MarkerOptions Anchor(float u, float v) => this;
	}

	public sealed class Marker : Java.Lang.Object
	{
		internal Marker(string id, MarkerOptions options) { Id = id; Options = options; }
		public string Id { get; }
		public MarkerOptions Options { get; }
	}
}
