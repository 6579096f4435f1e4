/*
 * Turns Android's callback-based runtime permission requests for location, external storage writes
 * and notification posting into tasks. Each public request first moves onto the UI thread. It then
 * returns true at once if the permission is already granted, or returns the task of a request for
 * the same permission that is still open. Otherwise it stores a new TaskCompletionSource and asks
 * the system for the permission under that permission's own request code.
 * OnRequestPermissionsResult maps the code back to the stored source, completes it and clears it,
 * also on the UI thread, so the three pending fields are only touched there.
 */
using System;
using System.Threading.Tasks;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.Content;
using Android.Content.PM;
using Android.App;
using System.Reactive.Linq;
using TORVITRO;
using AndroidX.Core.App;
using MainActivity = PelraNia.MainActivity;

namespace TORVITRO
{
    public class PermissionsActivity : Activity, IAndroidPermissionService
    {
        /// <summary>
        /// Each permission has its own code, and the result handler uses it to find the pending
        /// source, so these values must stay distinct.
        /// </summary>
        private const int LocationPermissionRequestCode = 1001;
        private const int WriteExternalPermissionRequestCode = 1002;
        private const int PostNotificationsPermissionRequestCode = 1003;

        /// <summary>
        /// Each field is non-null only while the system request for that permission is open. Every
        /// caller in that window shares the same task, and the result handler resets the field to
        /// null.
        /// </summary>
        private TaskCompletionSource<bool> _locationPermissionTcs;
        private TaskCompletionSource<bool> _writeExternalPermissionTcs;
        private TaskCompletionSource<bool> _postNotificationsPermissionTcs;

        private static bool IsOnUiThread()
        {
            // A thread without a looper gets null here, so it counts as not being on the UI
            // thread.
            return Looper.MyLooper() == Looper.MainLooper;
        }

        /// <summary>
        /// On the main thread the action runs directly and its own task is returned. Otherwise the
        /// action is posted to the UI thread of GGDirector.Instance.Activity, not of this instance,
        /// and its result or exception is passed through a new TaskCompletionSource.
        /// </summary>
        public static Task<T> RunOnUiThreadIfNeededAsync<T>(Func<Task<T>> action)
        {
            if (IsOnUiThread())
            {
                return action();
            }

            var tcs = new TaskCompletionSource<T>();
            // RunOnUiThread takes an Action, so this async lambda has no task that anyone awaits.
            // The try/catch sends any exception to the returned task instead of letting it escape
            // on the UI thread.
            GGDirector.Instance.Activity.RunOnUiThread(async () =>
            {
                try
                {
                    T result = await action();
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {

                    tcs.SetException(ex);
                }
            });

            return tcs.Task;
        }

        public Task<bool> RequestLocationPermissionAsync()
        {
            return RunOnUiThreadIfNeededAsync(InternalRequestLocationPermissionAsync);
        }

        private Task<bool> InternalRequestLocationPermissionAsync()
        {
            // An existing grant settles the call at once: no dialog is shown and no pending state
            // is stored.
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) == Permission.Granted)

                return Task.FromResult(true);
            else if (_locationPermissionTcs != null)
                return _locationPermissionTcs.Task;

            // The source is stored before the system request, so the result handler finds it when
            // the answer arrives.
            _locationPermissionTcs = new TaskCompletionSource<bool>();

            ActivityCompat.RequestPermissions(this, new[] { Android.Manifest.Permission.AccessFineLocation }, LocationPermissionRequestCode);

            return _locationPermissionTcs.Task;
        }

        /// <summary>
        /// Request WriteExternalStorage permissions if they are not already granted.
        /// </summary>
        public Task<bool> RequestWriteExternalStoragePermissionAsync()
        {
            return RunOnUiThreadIfNeededAsync(InternalRequestWriteExternalStoragePermissionAsync);
        }

        private Task<bool> InternalRequestWriteExternalStoragePermissionAsync()
        {
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted)

                return Task.FromResult(true);
            else if (_writeExternalPermissionTcs != null)

                return _writeExternalPermissionTcs.Task;

            _writeExternalPermissionTcs = new TaskCompletionSource<bool>();

            ActivityCompat.RequestPermissions(this, new[] { Android.Manifest.Permission.WriteExternalStorage }, WriteExternalPermissionRequestCode);

            return _writeExternalPermissionTcs.Task;
        }

        /// <summary>
        /// Request POST_NOTIFICATIONS permissions if they are not already granted. <para />
        /// For Android versions less than Tiramisu (33), it immediately assumes true
        /// </summary>
        public Task<bool> RequestPostNotificationsPermissionAsync()
        {
            return RunOnUiThreadIfNeededAsync(InternalRequestPostNotificationsPermissionAsync);
        }

        private Task<bool> InternalRequestPostNotificationsPermissionAsync()
        {
            // Before API 33 (Tiramisu) posting notifications needs no runtime grant, so the
            // request reports true without asking.
            if ((int)Build.VERSION.SdkInt < (int)BuildVersionCodes.Tiramisu)

                return Task.FromResult(true);

            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.PostNotifications) == Permission.Granted)

                return Task.FromResult(true);
            else if (_postNotificationsPermissionTcs != null)

                return _postNotificationsPermissionTcs.Task;

            _postNotificationsPermissionTcs = new TaskCompletionSource<bool>();

            ActivityCompat.RequestPermissions(this, new[] { Android.Manifest.Permission.PostNotifications }, PostNotificationsPermissionRequestCode);

            return _postNotificationsPermissionTcs.Task;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Every request here asks for a single permission, so only the first result is read.
            // An empty result array counts as not granted.
            bool isGranted = grantResults.Length > 0 && grantResults[0] == Permission.Granted;

            GGDebug.Trace("Permission.Granted = ", isGranted, " ", GGUtils.JoinStrings(permissions, ","));

            // The pending fields are completed on the UI thread, the same thread that creates them
            // in the Internal methods.
            GGDirector.Instance.Activity.RunOnUiThread(() =>
            {
                // A request code not listed below is ignored.
                switch (requestCode)
                {
                    case LocationPermissionRequestCode:
                        if (_locationPermissionTcs != null)
                        {
                            // After completion the field is cleared, so the next call starts a
                            // fresh system request instead of reusing a finished task.
                            _locationPermissionTcs.TrySetResult(isGranted);
                            _locationPermissionTcs = null;
                        }
                        break;

                    case WriteExternalPermissionRequestCode:
                        if (_writeExternalPermissionTcs != null)
                        {
                            _writeExternalPermissionTcs.TrySetResult(isGranted);
                            _writeExternalPermissionTcs = null;
                        }
                        break;

                    case PostNotificationsPermissionRequestCode:
                        if (_postNotificationsPermissionTcs != null)
                        {
                            _postNotificationsPermissionTcs.TrySetResult(isGranted);
                            _postNotificationsPermissionTcs = null;
                        }
                        break;
                }
            });
        }
    }
}
