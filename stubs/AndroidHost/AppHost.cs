// The start of the app on this machine: a plain stand-in for the Android host, doing Android's part and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using PelraNia;

namespace AndroidHost
{
	/// <summary>
	/// Starts MainActivity as the launcher does and acts as the user and the system on it.
	/// </summary>
	public sealed class AppHost
	{
		public MainActivity Activity { get; private set; }

		/// <summary>
		/// serverAddress is where the demo-server config is read; dataDir holds the preferences, cache and files.
		/// </summary>
		public void Start(string serverAddress, string dataDir, int width, int height)
		{
			// The package's name and installed version, as the system reads them from the app's manifest.
			var manifest = System.Xml.Linq.XElement.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
			Host.PackageName = (string)manifest.Attribute("package");
			Host.VersionName = (string)manifest.Attribute(System.Xml.Linq.XName.Get("versionName", "http://schemas.android.com/apk/res/android"));
			Host.AssetsDir = Path.Combine(AppContext.BaseDirectory, "Assets");
			Host.PrefsDir = Path.Combine(dataDir, "shared_prefs");
			Host.CacheDir = Path.Combine(dataDir, "cache");
			Host.FilesDir = Path.Combine(dataDir, "files");
			Host.ExternalDir = Path.Combine(dataDir, "external");
			Host.AutoAnswerPermissions = true;
			Host.ScreenWidth = width;
			Host.ScreenHeight = height;
			SNRemoteConfig.ConfigUrl = serverAddress.TrimEnd('/') + "/mobile_config.html";
			Java.Lang.JavaSystem.ExitHandler = status => Activity.Finish();

			Looper.StartMainThread();
			Host.OnUi(() =>
			{
				Activity = new MainActivity { Intent = new Intent("android.intent.action.MAIN") };
				Activity.PerformCreate(null);
				Activity.SetWindowSize(width, height);
				Activity.PerformResume();
			});
		}

		/// <summary>
		/// The visible views, one a line: kind, bounds, text or the picture's size and name; text fields numbered for Type; then the open dialog.
		/// </summary>
		public string Screen()
		{
			return Looper.MainLooper.Send(() =>
			{
				var text = new StringBuilder();
				var fields = 0;
				Dump(Host.CurrentActivity?.ContentView, 0, 0, 0, text, ref fields);
				var dialog = Host.OpenDialog;
				if (dialog != null)
					text.AppendLine("Dialog: " + dialog.Title + " | " + dialog.Message + " [" + dialog.PositiveButtonText + "] [" + dialog.NegativeButtonText + "]");
				return text.ToString();
			});
		}

		static void Dump(View view, int x, int y, int depth, StringBuilder text, ref int fields)
		{
			if (view == null || view.Visibility != ViewStates.Visible || view.Width <= 0 || view.Height <= 0)
				return;
			x += (int)view.GetX();
			y += (int)view.GetY();
			var line = new string(' ', depth) + view.GetType().Name + " " + x + "," + y + " " + view.Width + "x" + view.Height;
			if (view is EditText)
				line += " field " + fields++;
			if ((view as ImageView)?.Drawable != null)
				line += " image" + ((view as ImageView).Drawable is Android.Graphics.Drawables.BitmapDrawable image && image.Bitmap != null ? " " + image.Bitmap.Width + "x" + image.Bitmap.Height
					+ (image.Bitmap.Name != null ? " \"" + image.Bitmap.Name + "\"" : "") : "");
			if (view is TextView && !string.IsNullOrEmpty(((TextView)view).Text))
				line += " \"" + ((TextView)view).Text + "\"";
			text.AppendLine(line);
			var group = view as ViewGroup;
			for (var i = 0; group != null && i < group.ChildCount; i++)
				Dump(group.GetChildAt(i), x - (group as ScrollView)?.ScrollX ?? x, y - (group as ScrollView)?.ScrollY ?? y, depth + 1, text, ref fields);
		}

		public void Tap(float x, float y)
		{
			Host.OnUi(() =>
			{
				var activity = Host.CurrentActivity;
				activity.DispatchTouchEvent(MotionEvent.Obtain(MotionEventActions.Down, x, y));
				activity.DispatchTouchEvent(MotionEvent.Obtain(MotionEventActions.Up, x, y));
			});
		}

		static void Touch(MotionEventActions action, int index, float[] xs, float[] ys)
		{
			Host.OnUi(() => Host.CurrentActivity.DispatchTouchEvent(new MotionEvent(action, index, xs.Select((x, i) => i).ToArray(), xs, ys)));
		}

		/// <summary>
		/// Puts two fingers 200 px apart about (x, y) and moves them in steps until their distance is factor times that.
		/// </summary>
		public void Pinch(float x, float y, float factor)
		{
			Touch(MotionEventActions.Down, 0, new[] { x - 100 }, new[] { y });
			for (var i = 0; i <= 10; i++)
			{
				var half = 100 * (1 + (factor - 1) * i / 10);
				Touch(i == 0 ? MotionEventActions.PointerDown : MotionEventActions.Move, i == 0 ? 1 : 0, new[] { x - half, x + half }, new[] { y, y });
				Thread.Sleep(16);
			}
			Touch(MotionEventActions.PointerUp, 1, new[] { x - 100 * factor, x + 100 * factor }, new[] { y, y });
			Touch(MotionEventActions.Up, 0, new[] { x - 100 * factor }, new[] { y });
		}

		/// <summary>
		/// The visible GL view's last frame read back, in a region of it (all of it when w is 0): how many pixels are not
		/// black, the bounds they lie in, and the four commonest colours.
		/// </summary>
		public string Frame(int x, int y, int w, int h)
		{
			var frame = Looper.MainLooper.Send(() => Visible<Android.Opengl.GLSurfaceView>(Host.CurrentActivity?.ContentView))?.CaptureFrame();
			if (frame == null)
				return "no GL frame\n";
			if (w <= 0)
				(x, y, w, h) = (0, 0, frame.Width, frame.Height);
			var pixels = new byte[frame.Width * frame.Height * 4];
			System.Runtime.InteropServices.Marshal.Copy(Android.Graphics.AndroidBitmap.LockPixels(frame), pixels, 0, pixels.Length);
			var colours = new Dictionary<int, int>();
			int count = 0, left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
			for (var row = Math.Max(y, 0); row < Math.Min(y + h, frame.Height); row++)
				for (var column = Math.Max(x, 0); column < Math.Min(x + w, frame.Width); column++)
				{
					var i = (row * frame.Width + column) * 4;
					var colour = pixels[i] << 16 | pixels[i + 1] << 8 | pixels[i + 2];
					colours[colour] = colours.GetValueOrDefault(colour) + 1;
					if (colour != 0)
						(count, left, top, right, bottom) = (count + 1, Math.Min(left, column), Math.Min(top, row), Math.Max(right, column), Math.Max(bottom, row));
				}
			frame.Recycle();
			return count + " pixels not black" + (count > 0 ? " in " + left + "," + top + " " + (right - left + 1) + "x" + (bottom - top + 1) : "") + "; "
				+ string.Join(", ", colours.OrderByDescending(it => it.Value).Take(4).Select(it => "#" + it.Key.ToString("x6") + " " + it.Value)) + "\n";
		}

		/// <summary>
		/// Moves one finger from (x1, y1) to (x2, y2) in ten steps, as a swipe or a drag.
		/// </summary>
		public void Drag(float x1, float y1, float x2, float y2)
		{
			Touch(MotionEventActions.Down, 0, new[] { x1 }, new[] { y1 });
			for (var i = 1; i <= 10; i++)
			{
				Thread.Sleep(10);
				Touch(MotionEventActions.Move, 0, new[] { x1 + (x2 - x1) * i / 10 }, new[] { y1 + (y2 - y1) * i / 10 });
			}
			Touch(MotionEventActions.Up, 0, new[] { x2 }, new[] { y2 });
		}

		/// <summary>
		/// Taps the middle of the last visible view whose text, or picture's name, is the given one; false when there is none.
		/// </summary>
		public bool Tap(string text)
		{
			// As a user does, it waits (up to 5 s) until the view is on the screen and stands still: screens, sheets and menus slide in.
			var until = DateTime.Now.AddSeconds(5);
			string line, last = null;
			while (((line = Screen().Split('\n').LastOrDefault(it => it.EndsWith(" \"" + text + "\""))) != last || line != null && !OnScreen(Middle(line))) && DateTime.Now < until)
			{
				last = line;
				Thread.Sleep(100);
			}
			if (line == null)
				return false;
			var (x, y) = Middle(line);
			Tap(x, y);
			return true;
		}

		/// <summary>
		/// The middle of a view from its line in Screen.
		/// </summary>
		static (int, int) Middle(string line)
		{
			var parts = line.Trim().Split(' ');
			var xy = parts[1].Split(',');
			var size = parts[2].Split('x');
			return (int.Parse(xy[0]) + int.Parse(size[0]) / 2, int.Parse(xy[1]) + int.Parse(size[1]) / 2);
		}

		static bool OnScreen((int x, int y) point)
		{
			return point.x >= 0 && point.y >= 0 && point.x < Host.ScreenWidth && point.y < Host.ScreenHeight - Host.StatusBarHeight;
		}

		/// <summary>
		/// Types into the text field with that number in Screen's order.
		/// </summary>
		public void Type(int field, string text)
		{
			Host.OnUi(() =>
			{
				var found = new List<EditText>();
				Fields(Host.CurrentActivity.ContentView, found);
				found[field].Text = text;
			});
		}

		static void Fields(View view, List<EditText> found)
		{
			if (view == null || view.Visibility != ViewStates.Visible || view.Width <= 0 || view.Height <= 0)
				return;
			if (view is EditText)
				found.Add((EditText)view);
			var group = view as ViewGroup;
			for (var i = 0; group != null && i < group.ChildCount; i++)
				Fields(group.GetChildAt(i), found);
		}

		/// <summary>
		/// Waits until the screen shows the text; false when it doesn't within the time.
		/// </summary>
		public bool WaitFor(string text, double seconds = 15)
		{
			var until = DateTime.Now.AddSeconds(seconds);
			while (!Screen().Contains(text))
			{
				if (DateTime.Now > until)
					return false;
				Thread.Sleep(100);
			}
			return true;
		}

		/// <summary>
		/// The markers of the visible map, one a line: title | snippet | latitude,longitude | icon size.
		/// </summary>
		public string Markers()
		{
			return Looper.MainLooper.Send(() => string.Concat(VisibleMap(Host.CurrentActivity?.ContentView)?.Markers.Select(m =>
				m.Options.Title + " | " + m.Options.Snippet + " | " + m.Options.Position.Latitude + "," + m.Options.Position.Longitude
				+ " | " + (m.Options.Icon == null ? "default" : m.Options.Icon.Bitmap.Width + "x" + m.Options.Icon.Bitmap.Height) + "\n") ?? new string[0]));
		}

		/// <summary>
		/// Taps the visible map's marker with that title, or its info window; false when none shows within 15 s.
		/// </summary>
		public bool ClickMarker(string title, bool infoWindow)
		{
			var until = DateTime.Now.AddSeconds(15);
			while (!Looper.MainLooper.Send(() =>
			{
				var map = VisibleMap(Host.CurrentActivity?.ContentView);
				var marker = map?.Markers.FirstOrDefault(m => m.Options.Title == title);
				if (marker == null)
					return false;
				if (infoWindow)
					map.ClickInfoWindow(marker);
				else
					map.ClickMarker(marker);
				return true;
			}))
			{
				if (DateTime.Now > until)
					return false;
				Thread.Sleep(100);
			}
			return true;
		}

		static Android.Gms.Maps.GoogleMap VisibleMap(View view)
		{
			return Visible<Android.Gms.Maps.MapView>(view)?.Map;
		}

		/// <summary>
		/// The first visible view of that kind in the tree.
		/// </summary>
		static T Visible<T>(View view) where T : View
		{
			if (view == null || view.Visibility != ViewStates.Visible || view.Width <= 0 || view.Height <= 0)
				return null;
			if (view is T)
				return (T)view;
			var group = view as ViewGroup;
			for (var i = 0; group != null && i < group.ChildCount; i++)
			{
				var found = Visible<T>(group.GetChildAt(i));
				if (found != null)
					return found;
			}
			return null;
		}

		public void Back()
		{
			Host.OnUi(() => Host.CurrentActivity.PerformBackPressed());
		}

		public void Pause()
		{
			Host.OnUi(() => { Activity.PerformPause(); Activity.PerformStop(); });
		}

		public void Resume()
		{
			Host.OnUi(() => Activity.PerformResume());
		}

		public void Answer(bool positive)
		{
			var dialog = Host.OpenDialog;
			if (positive)
				dialog.ClickPositive();
			else
				dialog.ClickNegative();
		}

		/// <summary>
		/// Delivers a push message to the app's messaging service, as the system does, off the UI thread.
		/// </summary>
		public void Push(Dictionary<string, string> data)
		{
			new PelraNia.AppFirebase.Messaging.VAMobileMessagingService().OnMessageReceived(new Firebase.Messaging.RemoteMessage(data));
		}

		public void OpenNotification(int index)
		{
			Host.Notifications.ToArray()[index].Open();
		}

		/// <summary>
		/// Opens a link as a tap on it in another app does: through the activity whose filter takes it.
		/// </summary>
		public bool OpenLink(string uri)
		{
			return Host.OpenUri(uri);
		}

		public bool Finished
		{
			get { return Activity.IsFinishing; }
		}
	}
}
