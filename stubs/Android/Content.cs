// A plain stand-in for the Android platform: Android.Content (contexts, intents, preferences, content), .PM, .Res and Android.Database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;

namespace Android.Content
{
	/// <summary>The activity's and the service's common base; folders and stores come from <see cref="Host"/>.</summary>
	public abstract class Context : Java.Lang.Object
	{
		public const string NotificationService = "notification";
		public const string InputMethodService = "input_method";

		/// <summary>
		/// Only the notification and input-method services are served here; any other name gives
		/// null, even a service that Android provides.
		/// </summary>
		public Java.Lang.Object GetSystemService(string name) => name switch
		{
			NotificationService => NotificationManager.Instance,
			InputMethodService => Android.Views.InputMethods.InputMethodManager.Instance,
			_ => null,
		};

		public void StartActivity(Intent intent) => Host.Started(this, intent, -1);
		public Resources Resources => Resources.Instance;
		public AssetManager Assets => AssetManager.Instance;
		public Java.IO.File CacheDir => Host.Dir(Host.CacheDir);
		public Java.IO.File FilesDir => Host.Dir(Host.FilesDir);
		public ContentResolver ContentResolver => ContentResolver.Instance;
		public PackageManager PackageManager => PackageManager.Instance;
		public string PackageName => Host.PackageName;
		public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);
	}

	[Flags]
	public enum ActivityFlags { GrantReadUriPermission = 1, NoHistory = 1073741824, SingleTop = 536870912, ClearTop = 67108864 }

	public class Intent : Java.Lang.Object, IParcelable
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionSendto = "android.intent.action.SENDTO";
		public const string ActionDial = "android.intent.action.DIAL";
		public const string ActionPick = "android.intent.action.PICK";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraStream = "android.intent.extra.STREAM";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraIntent = "android.intent.extra.INTENT";
		public const string ExtraTitle = "android.intent.extra.TITLE";

		Bundle extras;

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
		public Intent(Context packageContext, Type type) { ComponentType = type; }

		public string Action { get; private set; }
		public Android.Net.Uri Data { get; private set; }
		public string Type { get; private set; }
		public ActivityFlags Flags { get; private set; }
		/// <summary>The activity class an explicit Intent names.</summary>
		public Type ComponentType { get; set; }
		/// <summary>A copy of the extras; null when there are none, as on Android.</summary>
		public Bundle Extras => extras == null ? null : new Bundle(extras);

		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
		public Intent SetType(string type) { Type = type; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		Intent Put(string name, object value) { (extras ??= new Bundle()).Values[name] = value; return this; }
		public Intent PutExtra(string name, string value) => Put(name, value);
		public Intent PutExtra(string name, string[] value) => Put(name, value);
		public Intent PutExtra(string name, IParcelable value) => Put(name, value);
		public Intent PutExtras(Intent src)
		{
			if (src.extras != null) foreach (var kv in src.extras.Values) Put(kv.Key, kv.Value);
			return this;
		}
		/// <summary>The value of an extra as it was put (host side).</summary>
		public object GetExtra(string name) => extras != null && extras.Values.TryGetValue(name, out var v) ? v : null;

		/// <summary>
		/// The stub always returns a component; Android returns null when no activity can handle
		/// the Intent.
		/// </summary>
		public ComponentName ResolveActivity(PackageManager pm) => new ComponentName();
		public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).Put(ExtraIntent, target).Put(ExtraTitle, title);

		public override string ToString() => $"Intent {{ act={Action} dat={Data} typ={Type} cmp={ComponentType?.Name} }}";
	}

	public class ComponentName : Java.Lang.Object { }

	public enum FileCreationMode { Private = 0 }

	public interface ISharedPreferences
	{
		ISharedPreferencesEditor Edit();
		string GetString(string key, string defValue);
		bool GetBoolean(string key, bool defValue);
		int GetInt(string key, int defValue);
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutInt(string key, int value);
		bool Commit();
	}

	/// <summary>One store per name, kept as a JSON object in Host.PrefsDir/NAME.json.</summary>
	sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
	{
		static readonly Dictionary<string, SharedPreferences> stores = new Dictionary<string, SharedPreferences>();
		readonly string file;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		readonly Dictionary<string, object> pending = new Dictionary<string, object>();

		SharedPreferences(string name)
		{
			file = Path.Combine(Host.PrefsDir, name + ".json");
			if (!File.Exists(file)) return;
			foreach (var p in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
				values[p.Name] = p.Value.ValueKind switch
				{
					JsonValueKind.True => true,
					JsonValueKind.False => false,
					JsonValueKind.Number => p.Value.GetInt32(),
					JsonValueKind.Null => null,
					_ => p.Value.GetString(),
				};
		}

		internal static SharedPreferences Get(string name) { lock (stores) return stores.TryGetValue(name, out var s) ? s : stores[name] = new SharedPreferences(name); }

		/// <summary>
		/// A stored value of another type gives defValue here, where Android throws
		/// ClassCastException.
		/// </summary>
		T Read<T>(string key, T defValue) { lock (this) return values.TryGetValue(key, out var v) && v is T t ? t : defValue; }
		public string GetString(string key, string defValue) => Read(key, defValue);
		public bool GetBoolean(string key, bool defValue) => Read(key, defValue);
		public int GetInt(string key, int defValue) => Read(key, defValue);

		/// <summary>
		/// Every Edit returns the store itself, so all editors share one pending set; Android gives
		/// a separate editor per call.
		/// </summary>
		public ISharedPreferencesEditor Edit() => this;
		ISharedPreferencesEditor Put(string key, object value) { lock (this) pending[key] = value; return this; }
		public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
		public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
		public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
		public bool Commit()
		{
			lock (this)
			{
				foreach (var kv in pending) values[kv.Key] = kv.Value;
				pending.Clear();
				Directory.CreateDirectory(Host.PrefsDir);
				File.WriteAllText(file, JsonSerializer.Serialize(values));
			}
			return true;
		}
	}

	public interface IDialogInterface { }
	public interface IDialogInterfaceOnCancelListener { void OnCancel(IDialogInterface dialog); }

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	public sealed class ContentValues : Java.Lang.Object
	{
		public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
		public void Put(string key, string value) => Values[key] = value;
		public void Put(string key, int value) => Values[key] = value;
		public void Put(string key, long value) => Values[key] = value;
	}

	public static class ContentUris
	{
		/// <summary>
		/// A non-numeric last segment gives -1 in this stub. Android throws NumberFormatException
		/// for it and gives -1 only when there is no last segment.
		/// </summary>
		public static long ParseId(Android.Net.Uri contentUri) => long.TryParse(contentUri.LastPathSegment, out var id) ? id : -1;
	}

	/// <summary>
	/// The media store (rows kept in <see cref="Rows"/>, files under Host.FilesDir/media) and the
	/// contacts (<see cref="Host.Contacts"/>).
	/// </summary>
	public sealed class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new ContentResolver();
		public static readonly Dictionary<string, ContentValues> Rows = new Dictionary<string, ContentValues>();
		int next;

		public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			var rows = new List<Dictionary<string, string>>();
			// Only the phone contacts URI yields rows, and any other URI gives an empty cursor.
			// Projection, selection and sortOrder are ignored, and selectionArgs[0] is matched
			// against the contact id whatever the selection says.
			if (uri.ToString() == Android.Provider.ContactsContract.CommonDataKinds.Phone.ContentUri.ToString())
				lock (Host.Contacts)
					foreach (var c in Host.Contacts.Where(c => selectionArgs == null || selectionArgs.Length == 0 || c.Key == selectionArgs[0]))
						rows.AddRange(c.Value.Select(n => new Dictionary<string, string> { ["contact_id"] = c.Key, ["data1"] = n }));
			return new Cursor(rows);
		}

		public Android.Net.Uri Insert(Android.Net.Uri url, ContentValues values)
		{
			lock (Rows)
			{
				var uri = url + "/" + (++next);
				Rows[uri] = values;
				return Android.Net.Uri.Parse(uri);
			}
		}

		internal static string FileOf(Android.Net.Uri uri) => Path.Combine(Host.FilesDir, "media", uri.LastPathSegment + ".jpg");

		public Stream OpenOutputStream(Android.Net.Uri uri, string mode)
		{
			Directory.CreateDirectory(Path.Combine(Host.FilesDir, "media"));
			return File.Create(FileOf(uri));
		}

		public int Delete(Android.Net.Uri url, string where, string[] selectionArgs)
		{
			lock (Rows)
			{
				if (!Rows.Remove(url.ToString())) return 0;
				File.Delete(FileOf(url));
				return 1;
			}
		}

		sealed class Cursor : Java.Lang.Object, ICursor
		{
			readonly List<Dictionary<string, string>> rows;
			readonly List<string> columns;
			int at = -1;
			public Cursor(List<Dictionary<string, string>> rows) { this.rows = rows; columns = rows.SelectMany(r => r.Keys).Distinct().ToList(); }
			public bool MoveToFirst() => rows.Count > (at = 0);
			public bool MoveToNext() => rows.Count > ++at;
			public int GetColumnIndex(string columnName) => columns.IndexOf(columnName);
			public string GetString(int columnIndex) => rows[at].TryGetValue(columns[columnIndex], out var v) ? v : null;
		}
	}
}

namespace Android.Content.PM
{
	public enum Permission { Denied = -1, Granted = 0 }
	[Flags] public enum ConfigChanges { Orientation = 128, KeyboardHidden = 32, ScreenSize = 1024 }
	public enum LaunchMode { Multiple = 0, SingleTop = 1 }
	[Flags] public enum PackageInfoFlags { }

	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; internal set; }
	}

	public class PackageManager : Java.Lang.Object
	{
		internal static readonly PackageManager Instance = new PackageManager();
		/// <summary>
		/// The package name is ignored, so any name gives this app's version; Android throws
		/// NameNotFoundException for a package that is not installed.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) => new PackageInfo { VersionName = Host.VersionName };
	}
}

namespace Android.Content.Res
{
	public class Resources : Java.Lang.Object
	{
		internal static readonly Resources Instance = new Resources();
		const int StatusBarHeightId = 17105105;
		public Android.Util.DisplayMetrics DisplayMetrics => new Android.Util.DisplayMetrics();
		/// <summary>
		/// Only status_bar_height resolves in this stub, and every other resource gives 0, which
		/// Android returns only for names that do not exist.
		/// </summary>
		public int GetIdentifier(string name, string defType, string defPackage) => name == "status_bar_height" && defType == "dimen" && defPackage == "android" ? StatusBarHeightId : 0;
		/// <summary>
		/// An unknown id throws InvalidOperationException here rather than Android's
		/// Resources.NotFoundException.
		/// </summary>
		public int GetDimensionPixelSize(int id) => id == StatusBarHeightId ? Host.StatusBarHeight : throw new InvalidOperationException("Resources.NotFoundException: " + id);
	}

	public sealed class ColorStateList : Java.Lang.Object
	{
		ColorStateList(Android.Graphics.Color color) { DefaultColor = color; }
		public Android.Graphics.Color DefaultColor { get; }
		public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color);
	}

	/// <summary>Reads the files of Host.AssetsDir.</summary>
	public sealed class AssetManager : Java.Lang.Object
	{
		internal static readonly AssetManager Instance = new AssetManager();
		public string[] List(string path)
		{
			var dir = Path.Combine(Host.AssetsDir, path ?? "");
			return Directory.Exists(dir) ? Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray() : new string[0];
		}
		public Stream Open(string fileName)
		{
			if (fileName == null) throw new ArgumentNullException(nameof(fileName));
			var stream = File.OpenRead(Path.Combine(Host.AssetsDir, fileName));
			if (fileName.EndsWith(".png") || fileName.EndsWith(".jpg"))
				Android.Graphics.BitmapFactory.OpenedAsset = Path.GetFileNameWithoutExtension(fileName);
			return stream;
		}
	}
}

namespace Android.Database
{
	public interface ICursor : IDisposable
	{
		bool MoveToFirst();
		bool MoveToNext();
		int GetColumnIndex(string columnName);
		string GetString(int columnIndex);
	}
}
