/*
 * Holds process-wide Android context in one static instance: the current Activity, its permission
 * service, saved state, a UI task scheduler and pending activity-result callbacks.
 * Activity_OnCreate has to run before anything reads Activity, Density or UIFactory, since they
 * use the values it stores. PostOnMainThread routes work to the UI thread.
 * RegisterForActivityResult pairs with Activity_OnActivityResult so a caller can await the Intent
 * returned for a request code. The class also logs unobserved task exceptions and caches the push
 * messaging token.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using AViews = Android.Views;
using Color = System.Drawing.Color;

namespace TORVITRO {
	public class GGDirector {

		#region Singleton

		static GGDirector _instance = new GGDirector();
		public static GGDirector Instance => _instance;

		#endregion


		Dictionary<int, TaskCompletionSource<Intent>> _onActivityResultCompletions = new Dictionary<int, TaskCompletionSource<Intent>>();

		public Activity Activity { get; private set; }
		public IAndroidPermissionService PermissionService { get; private set; }
		public Bundle SavedInstanceState { get; private set; }

		public float Density => Activity.Resources.DisplayMetrics.Density;

		public static System.Threading.Tasks.TaskScheduler UIScheduler { get; private set; }

		static System.Threading.Tasks.TaskFactory _uiFactory = null;
		/// <summary>
		/// Built lazily on first use and then kept, so it captures whichever UIScheduler was set at
		/// that moment. A later Activity_OnCreate replaces UIScheduler but not this factory.
		/// </summary>
		public static System.Threading.Tasks.TaskFactory UIFactory => _uiFactory ?? (_uiFactory = new System.Threading.Tasks.TaskFactory(UIScheduler));

		/// <summary>
		/// The answer never changes for a given thread, so it is cached per thread. The first call
		/// on each thread compares that thread with the main looper's thread.
		/// </summary>
		[ThreadStatic]
		static bool? _isMainThread;

		/// <summary>
		/// Runs the action inline when already on the main thread and otherwise queues it with
		/// RunOnUiThread. In both cases exceptions are logged, not rethrown.
		/// </summary>
		public void PostOnMainThread(Action action) {
			if (!_isMainThread.HasValue) _isMainThread = (Android.OS.Looper.MainLooper.Thread == Java.Lang.Thread.CurrentThread());
			if (_isMainThread.Value) {
				try {
					action();
				} catch (Exception ex) { GGDebug.LogException(ex, GGDebug.Categories.Application); }
			} else {
				Activity.RunOnUiThread(() => { try {
					action();
				} catch (Exception ex) { GGDebug.LogException(ex, GGDebug.Categories.Application); } });
			}
		}

		/// <summary>
		/// Waits for the delay, then hands the action to the overload above, which decides whether
		/// to run it inline or queue it.
		/// </summary>
		public async Task PostOnMainThread(Action action, TimeSpan delay) {
			await Task.Delay(delay);
			PostOnMainThread(action);
		}

		public void Activity_OnCreate(PermissionsActivity activity, Bundle bundle) {
			// Removing the handler before adding it keeps a single subscription when the activity
			// is created again.
			System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
			System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
			// Has to be called on the UI thread, because the scheduler is taken from the current
			// synchronization context.
			UIScheduler = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext();
			this.Activity = activity;
			this.PermissionService = activity;
			this.SavedInstanceState = bundle;
		}

		/// <summary>
		/// Logs the exception, marks it observed and reports it to analytics. An exception that has
		/// no request exception inside it also trips an assertion.
		/// </summary>
		private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e) {
			GGDebug.LogException(e.Exception, GGDebug.Categories.Application);
			var requestException = GGUtils.FindException<PelraNia.SNRequestException>(e.Exception);
			if (requestException == null) GGDebug.Assert(false);
			e.SetObserved();
			PelraNia.SNAnalytics.LogException(e.Exception, true);
		}

		/// <summary>
		/// Completes the awaiting task with the returned Intent, which may be null. The entry is
		/// dropped either way, so each registration fires at most once.
		/// </summary>
		public void Activity_OnActivityResult(int requestCode, Result resultCode, Intent data) {
			if (_onActivityResultCompletions.TryGetValue(requestCode, out TaskCompletionSource<Intent> completion)) {
				completion.TrySetResult(data);
			}
			_onActivityResultCompletions.Remove(requestCode);
		}

		/// <summary>
		/// Registering the same request code again replaces the earlier completion, which is then
		/// never completed by Activity_OnActivityResult.
		/// </summary>
		public void RegisterForActivityResult(int requestCode, TaskCompletionSource<Intent> completion) {
			_onActivityResultCompletions[requestCode] = completion;
		}

		static string _pushNotificationId = null;

		/// <summary>
		/// Fetches the token only while nothing is cached. A blank token is stored as null, so the
		/// next call asks again. Any exception also resets the cache and returns null.
		/// </summary>
		public async Task<string> GetPushNotificationId() { try {
			if (_pushNotificationId == null) {
				string regId = await PelraNia.AppFirebase.Messaging.PushClient.GetCurrentTokenAsync();
				if (string.IsNullOrWhiteSpace(regId)) {
					_pushNotificationId = null;
					GGDebug.Trace(">>>>> GetPushNotificationId(): null");
				} else {
					_pushNotificationId = (string.IsNullOrWhiteSpace(regId)) ? null : regId;
					GGDebug.Trace($">>>>> GetPushNotificationId(): {regId}");
				}
			}
			return _pushNotificationId;
		} catch (Exception ex) { GGDebug.LogException(ex, GGDebug.Categories.Application); _pushNotificationId = null; return null; } }

	}
}
