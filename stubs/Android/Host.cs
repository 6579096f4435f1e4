// A plain stand-in for the Android platform: the host program's side (folders, screen, and the records it answers).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.App
{
	/// <summary>
	/// What the system would decide or show: the host program sets the folders and the screen,
	/// reads what the app started, showed, asked or posted, and answers it.
	/// </summary>
	public static class Host
	{
		static readonly string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "android-host-" + System.Environment.ProcessId);
		public static string AssetsDir { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets");
		public static string PrefsDir { get; set; } = System.IO.Path.Combine(root, "shared_prefs");
		public static string CacheDir { get; set; } = System.IO.Path.Combine(root, "cache");
		public static string FilesDir { get; set; } = System.IO.Path.Combine(root, "files");
		public static string ExternalDir { get; set; } = System.IO.Path.Combine(root, "external");

		public static string PackageName { get; set; } = "com.example.app";
		public static string VersionName { get; set; } = "1.0.0";
		public static string AndroidId { get; set; } = "0123456789abcdef";

		/// <summary>Screen in pixels (Display.GetSize), density, status bar in pixels.</summary>
		public static int ScreenWidth { get; set; } = 720;
		public static int ScreenHeight { get; set; } = 1280;
		public static float Density { get; set; } = 2f;
		public static int StatusBarHeight { get; set; } = 48;

		/// <summary>Permissions that CheckSelfPermission answers Granted; a granted request adds to it.</summary>
		public static readonly HashSet<string> GrantedPermissions = new HashSet<string>();
		/// <summary>When set, permission requests are answered at once with it; null leaves them to the host.</summary>
		public static bool? AutoAnswerPermissions { get; set; }

		public static readonly Records<StartedActivity> StartedActivities = new Records<StartedActivity>();
		public static readonly Records<AlertDialog> Dialogs = new Records<AlertDialog>();
		public static readonly Records<PermissionRequest> PermissionRequests = new Records<PermissionRequest>();
		public static readonly Records<Notification> Notifications = new Records<Notification>();
		/// <summary>Activities created and not finished, oldest first.</summary>
		public static readonly Records<Activity> Activities = new Records<Activity>();

		/// <summary>Remote-config values (the remote config's GetString), the push token, and the contacts (id → phone numbers).</summary>
		public static readonly Dictionary<string, string> RemoteConfig = new Dictionary<string, string>();
		public static string PushToken { get; set; } = "stand-in-push-token";
		public static readonly Dictionary<string, List<string>> Contacts = new Dictionary<string, List<string>>();

		public static AlertDialog OpenDialog => Dialogs.ToArray().LastOrDefault(d => d.IsShowing);
		public static Activity CurrentActivity => Activities.ToArray().LastOrDefault();

		internal static Java.IO.File Dir(string path) { System.IO.Directory.CreateDirectory(path); return new Java.IO.File(path); }

		/// <summary>Runs on the UI thread and waits (inline when there is no main looper or already on it).</summary>
		public static void OnUi(Action action) { if (Looper.MainLooper != null) Looper.MainLooper.Send(action); else action(); }
		internal static void PostUi(Action action) { if (Looper.MainLooper != null) Looper.MainLooper.Post(action); else action(); }

		/// <summary>
		/// Delivers an Intent aimed at an activity as the system would: to the running instance of
		/// its class (OnNewIntent), or to a new one (OnCreate, OnResume). Implicit intents are
		/// resolved against the activities' [IntentFilter]s. Returns false when nothing handles it.
		/// </summary>
		public static bool Launch(Intent intent)
		{
			var type = intent.ComponentType ?? Resolve(intent);
			if (type == null || !typeof(Activity).IsAssignableFrom(type)) return false;
			PostUi(() =>
			{
				var running = Activities.ToArray().LastOrDefault(a => a.GetType() == type);
				if (running != null) running.PerformNewIntent(intent);
				else
				{
					var activity = (Activity)Activator.CreateInstance(type);
					activity.Intent = intent;
					activity.PerformCreate(null);
					if (!activity.IsFinishing) activity.PerformResume();
				}
			});
			return true;
		}

		/// <summary>Opens a link as a VIEW intent, like a tap on it in another app.</summary>
		public static bool OpenUri(string uri) => Launch(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri)));

		static Type Resolve(Intent intent)
		{
			var uri = intent.Data == null ? null : new System.Uri(intent.Data.ToString(), UriKind.RelativeOrAbsolute);
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
				foreach (var t in types.Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract))
					foreach (IntentFilterAttribute f in t.GetCustomAttributes(typeof(IntentFilterAttribute), false))
						if (f.Actions.Contains(intent.Action) && (f.DataScheme == null || (uri != null && uri.IsAbsoluteUri && uri.Scheme == f.DataScheme))
						    && (f.DataHost == null || (uri != null && uri.IsAbsoluteUri && uri.Host == f.DataHost)))
							return t;
			}
			return null;
		}

		internal static void Started(Context from, Intent intent, int requestCode)
		{
			StartedActivities.Add(new StartedActivity(from, intent, requestCode));
			if (requestCode < 0 && intent.ComponentType != null) Launch(intent);
		}
	}

	/// <summary>A thread-safe, ordered record the host reads.</summary>
	public sealed class Records<T>
	{
		readonly List<T> items = new List<T>();
		public event Action<T> Added;
		internal void Add(T item) { lock (items) items.Add(item); Added?.Invoke(item); }
		internal void Remove(T item) { lock (items) items.Remove(item); }
		public T[] ToArray() { lock (items) return items.ToArray(); }
		public int Count { get { lock (items) return items.Count; } }
		public void Clear() { lock (items) items.Clear(); }
	}

	/// <summary>An Intent the app started; answer a for-result one with <see cref="Answer"/>.</summary>
	public sealed class StartedActivity
	{
		internal StartedActivity(Context from, Intent intent, int requestCode) { From = from; Intent = intent; RequestCode = requestCode; }
		public Context From { get; }
		public Intent Intent { get; }
		/// <summary>-1 unless started for a result.</summary>
		public int RequestCode { get; }
		public void Answer(Result result, Intent data)
		{
			if (From is Activity a) Host.PostUi(() => a.PerformActivityResult(RequestCode, result, data));
		}
	}

	/// <summary>A runtime permission request the app awaits.</summary>
	public sealed class PermissionRequest
	{
		internal PermissionRequest(Activity activity, string[] permissions, int requestCode) { Activity = activity; Permissions = permissions; RequestCode = requestCode; }
		public Activity Activity { get; }
		public string[] Permissions { get; }
		public int RequestCode { get; }
		public bool Answered { get; private set; }
		/// <summary>Answers on the UI thread; an empty result (dialog dismissed) when granted is null.</summary>
		public void Answer(bool? granted)
		{
			if (Answered) return;
			Answered = true;
			if (granted == true) lock (Host.GrantedPermissions) foreach (var p in Permissions) Host.GrantedPermissions.Add(p);
			var results = granted == null ? new Android.Content.PM.Permission[0]
				: Permissions.Select(_ => granted.Value ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied).ToArray();
			Host.PostUi(() => Activity.OnRequestPermissionsResult(RequestCode, granted == null ? new string[0] : Permissions, results));
		}
	}
}
