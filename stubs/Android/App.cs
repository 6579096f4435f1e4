// A plain stand-in for the Android platform: Android.App (activities, dialogs, notifications) and Android.Manifest / Android.Resource.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
			public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
		}
	}

	public static class Resource
	{
		public static class Attribute { public const int ProgressBarStyleHorizontal = 16842872; }
		public static class Id { public const int Title = 16908310; public const int Message = 16908299; }
	}
}

namespace Android.App
{
	public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

	/// <summary>
	/// An activity. The lifecycle callbacks are protected, as on Android; the host drives them with
	/// the public Perform* methods on the UI thread.
	/// </summary>
	public class Activity : Context
	{
		public Intent Intent { get; set; }
		public bool IsFinishing { get; private set; }
		public bool IsResumed { get; private set; }
		public View ContentView { get; private set; }
		public Window Window { get; } = new Window();
		public IWindowManager WindowManager { get; } = new WindowManagerImpl();

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
		public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e) => false;

		public void PerformCreate(Bundle savedInstanceState) { Host.Activities.Add(this); OnCreate(savedInstanceState); }
		public void PerformNewIntent(Intent intent) { Intent = intent; OnNewIntent(intent); }
		public void PerformResume() { IsResumed = true; OnResume(); }
		public void PerformPause() { IsResumed = false; OnPause(); }
		public void PerformStop() => OnStop();
		public void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
		/// <summary>The Back key: it cancels an open dialog, else goes to OnKeyUp.</summary>
		public bool PerformBackPressed()
		{
			var dialog = Host.OpenDialog;
			if (dialog != null) { dialog.Cancel(); return true; }
			return OnKeyUp(Keycode.Back, new KeyEvent(KeyEventActions.Up, Keycode.Back));
		}

		/// <summary>A touch in the content view's pixels, dispatched down the view tree.</summary>
		public bool DispatchTouchEvent(MotionEvent e) => ContentView != null && ContentView.DispatchTouchEvent(e);

		/// <summary>Sets the screen size in pixels; the content view gets it less the status bar (touches are in its coordinates).</summary>
		public void SetWindowSize(int width, int height)
		{
			Host.ScreenWidth = width;
			Host.ScreenHeight = height;
			ContentView?.Layout(0, 0, width, height - Host.StatusBarHeight);
		}

		public void SetContentView(View view)
		{
			if (ContentView != null) ContentView.IsContentRoot = false;
			ContentView = view;
			view.IsContentRoot = true;
			view.Layout(0, 0, Host.ScreenWidth, Host.ScreenHeight - Host.StatusBarHeight);
		}

		/// <summary>
		/// The theme id is ignored in this stub; on Android, SetTheme applies that theme to the
		/// activity.
		/// </summary>
		public void SetTheme(int resId) { }
		public void Finish() { IsFinishing = true; IsResumed = false; Host.Activities.Remove(this); }
		public void StartActivityForResult(Intent intent, int requestCode) => Host.Started(this, intent, requestCode);

		/// <summary>Runs inline on the UI thread, else posts to it.</summary>
		public void RunOnUiThread(Action action)
		{
			// With no main looper, the action runs inline on the calling thread in this stub; on
			// Android the main looper always exists.
			if (Looper.MainLooper == null || Looper.MyLooper() == Looper.MainLooper) action();
			else Looper.MainLooper.Post(action);
		}
	}

	public class Application : Context { }
	public class Service : Context { }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public bool MainLauncher { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public string Theme { get; set; }
		public SoftInput WindowSoftInputMode { get; set; }
		public bool HardwareAccelerated { get; set; }
		public bool Exported { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public bool Exported { get; set; }
		public bool DirectBootAware { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
		public string DataHost { get; set; }
	}

	/// <summary>A dialog as the host sees it: its texts, and buttons the host can press.</summary>
	public class AlertDialog : Java.Lang.Object, IDialogInterface
	{
		internal EventHandler<DialogClickEventArgs> positive, negative;
		internal IDialogInterfaceOnCancelListener cancelListener;
		public string Title { get; internal set; }
		public string Message { get; internal set; }
		public string PositiveButtonText { get; internal set; }
		public string NegativeButtonText { get; internal set; }
		public bool Cancelable { get; internal set; } = true;
		public Drawable Icon { get; internal set; }
		public bool IsShowing { get; private set; }
		bool recorded;

		/// <summary>
		/// This is always null in this stub, while on Android a shown dialog finds its own views,
		/// such as the message view by Resource.Id.Message.
		/// </summary>
		public View FindViewById(int id) => null;

		public void Show()
		{
			IsShowing = true;
			if (!recorded) { recorded = true; Host.Dialogs.Add(this); }
		}

		public void Dismiss() => IsShowing = false;

		/// <summary>Host: press a button (on the UI thread); the dialog closes.</summary>
		public void ClickPositive() => Press(positive, -1);
		public void ClickNegative() => Press(negative, -2);
		void Press(EventHandler<DialogClickEventArgs> handler, int which)
		{
			Host.OnUi(() => { if (!IsShowing) return; IsShowing = false; handler?.Invoke(this, new DialogClickEventArgs(which)); });
		}

		/// <summary>Host: Back or a tap outside; ignored when not cancelable.</summary>
		public void Cancel()
		{
			Host.OnUi(() => { if (!IsShowing || !Cancelable) return; IsShowing = false; cancelListener?.OnCancel(this); });
		}

		public class Builder
		{
			readonly AlertDialog dialog = new AlertDialog();
			public Builder(Context context) { }
			public Builder SetCancelable(bool cancelable) { dialog.Cancelable = cancelable; return this; }
			public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener listener) { dialog.cancelListener = listener; return this; }
			public Builder SetTitle(string title) { dialog.Title = title; return this; }
			public Builder SetMessage(string message) { dialog.Message = message; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.PositiveButtonText = text; dialog.positive = handler; return this; }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.NegativeButtonText = text; dialog.negative = handler; return this; }
			public Builder SetIcon(Drawable icon) { dialog.Icon = icon; return this; }
			public AlertDialog Show() { dialog.Show(); return dialog; }
		}
	}

	public enum NotificationImportance { Default = 3, High = 4 }
	public enum NotificationVisibility { Private = 0, Public = 1 }

	[Flags]
	public enum PendingIntentFlags { UpdateCurrent = 134217728, Mutable = 33554432 }

	/// <summary>Keeps the Intent; <see cref="Send"/> starts it as a tap would.</summary>
	public sealed class PendingIntent : Java.Lang.Object
	{
		readonly Context context;
		PendingIntent(Context context, Intent intent) { this.context = context; Intent = intent; }
		public Intent Intent { get; }
		/// <summary>
		/// requestCode and flags are ignored here, and each call gives a new PendingIntent. Android
		/// instead matches an existing one by request code and Intent and, with UpdateCurrent,
		/// replaces its extras.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent);
		public void Send() => context.StartActivity(Intent);
	}

	/// <summary>A posted notification: its texts, and <see cref="Open"/> to tap it.</summary>
	public class Notification : Java.Lang.Object
	{
		public string ChannelId { get; private set; }
		public string Title { get; private set; }
		public string Text { get; private set; }
		public int SmallIcon { get; private set; }
		public bool AutoCancel { get; private set; }
		public PendingIntent ContentIntent { get; private set; }
		public string Tag { get; internal set; }
		public int Id { get; internal set; }

		public void Open()
		{
			if (AutoCancel) Host.Notifications.Remove(this);
			ContentIntent?.Send();
		}

		public class Builder
		{
			readonly Notification n = new Notification();
			public Builder(Context context, string channelId) { n.ChannelId = channelId; }
			public Builder SetAutoCancel(bool autoCancel) { n.AutoCancel = autoCancel; return this; }
			public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
			public Builder SetContentTitle(string title) { n.Title = title; return this; }
			public Builder SetContentText(string text) { n.Text = text; return this; }
			public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
			public Notification Build() => n;
		}
	}

	public class NotificationChannel : Java.Lang.Object
	{
		/// <summary>
		/// The importance is dropped and the setters below keep nothing in this stub, unlike
		/// Android's channel, which stores these values and reports them through its getters.
		/// </summary>
		public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; }
		public string Id { get; }
		public string Name { get; }
		public string Description { get; set; }
		public NotificationVisibility LockscreenVisibility { get; set; }
		public void SetShowBadge(bool show) { }
		public void EnableLights(bool lights) { }
		public void EnableVibration(bool vibration) { }
		public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { }
	}

	/// <summary>Posts into <see cref="Host.Notifications"/>; a repeated tag and id replaces.</summary>
	public class NotificationManager : Java.Lang.Object
	{
		internal static readonly NotificationManager Instance = new NotificationManager();
		readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
		public NotificationChannel GetNotificationChannel(string channelId) { lock (channels) return channels.TryGetValue(channelId, out var c) ? c : null; }
		public void CreateNotificationChannel(NotificationChannel channel) { lock (channels) channels[channel.Id] = channel; }
		/// <summary>
		/// The stub posts even when no channel with the notification's ChannelId was created,
		/// whereas Android 8 and later does not show such a notification.
		/// </summary>
		public void Notify(string tag, int id, Notification notification)
		{
			foreach (var old in Host.Notifications.ToArray())
				if (old.Tag == tag && old.Id == id) Host.Notifications.Remove(old);
			notification.Tag = tag;
			notification.Id = id;
			Host.Notifications.Add(notification);
		}
	}
}
