/*
 * Hosts a GGApplication in an Android activity and forwards lifecycle, intent, key and
 * activity-result events to it. On first creation it builds the application through the abstract
 * Init and starts it. It then switches the content view whenever MainPage emits a screen. Pause
 * and resume call OnExit and OnEnter on the current screen, guarded by IsDisplay so a screen is
 * not entered or exited twice. Intents, both the launching one and later ones, go through
 * NewIntentReceived to ProcessIntent, which raises push-notification or deeplink events.
 */
using System;
using System.Collections.Generic;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using System.Linq;
using System.Diagnostics;
using System.Reactive.Subjects;
using System.Reactive.Linq;

namespace TORVITRO
{
    public abstract class GGMainActivity2 : PermissionsActivity
    {
        private GGApplication application = null;
        private bool isInited = false;

        private GGScreen lastScreen = null;
        /// <summary>
        /// Exits the previous screen only if it is still displayed, then makes the new screen's
        /// native view the activity content before calling OnEnter. A null screen leaves the
        /// content view unchanged but is still remembered.
        /// </summary>
        private void OnMainPageChanged(GGScreen screen)
        {
            if (lastScreen != null && lastScreen.IsDisplay)
                lastScreen.OnExit();
            if (screen != null)
            {
                SetContentView(screen.NativeView);
                screen.OnEnter();
            }
            lastScreen = screen;
        }

        public abstract GGApplication Init();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            GGDebug.Assert(application == null);
            GGDebug.Trace();
            
            base.OnCreate(savedInstanceState);
            SetTheme(16974064);

            Window.RequestFeature(WindowFeatures.NoTitle);

            GGDirector.Instance.Activity_OnCreate(this, savedInstanceState);

            // The wiring is done once per instance, so MainPage and NewIntentReceived are not
            // subscribed twice.
            if (!isInited)
            {
                isInited = true;
            
                application = Init();
                application.RaiseOnStart();
                application.MainPage.Subscribe(OnMainPageChanged);

                NewIntentReceived += ProcessIntent;

                GGMainActivity2.AndroidTraceListener.Register();
            
            }
            
            // The launching intent goes through the same handler as intents delivered later to
            // OnNewIntent.
            NewIntentReceived(Intent);
        }

        /// <summary>
        /// Starts with an empty delegate, so raising it needs no null check.
        /// </summary>
        public event Action<Intent> NewIntentReceived = delegate { };
        
        protected override void OnNewIntent(Intent intent)
        {
            GGDebug.Trace();
            
            base.OnNewIntent(intent);
        
            NewIntentReceived(intent);
        }

        protected override void OnStop()
        {
            GGDebug.Trace();
            
            base.OnStop();
        }

        protected override void OnResume()
        {
            GGDebug.Trace();
            
            base.OnResume();

            GGUtils.AsyncVoid(async () =>
            {
                System.Reactive.Concurrency.CurrentThreadScheduler.Instance.ToString();
                // Awaits the next value MainPage yields and re-enters that screen if a pause left
                // it hidden.
                var lastScreen = await application.MainPage.FirstAsync();
                if (lastScreen != null && !lastScreen.IsDisplay)
                    lastScreen.OnEnter();
            });
        }

        protected override void OnPause()
        {
            GGDebug.Trace();

            base.OnPause();
            
            GGUtils.DoNotAwait(GGUtils.Async(async () =>
            {
                var lastScreen = await application.MainPage.FirstAsync();
                if (lastScreen != null && lastScreen.IsDisplay)
                    lastScreen.OnExit();
            }));
        }
        
        public override bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {
            GGDebug.Trace(keyCode, e);

            if (keyCode == Keycode.Back)
            {
                GGUtils.DoNotAwait(application.RaiseOnBackButtonPressed());
            }
            
            // Returning false leaves the key event unconsumed, so default handling still runs
            // after the back-button event is raised.
            return false;
        }
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            GGDebug.Trace(requestCode, resultCode, data);
            
            base.OnActivityResult(requestCode, resultCode, data);

            GGDirector.Instance.Activity_OnActivityResult(requestCode, resultCode, data);
        }

        private void ProcessIntent(Intent intent)
        {
            if (intent == null)
                return;
            // An intent counts as a push notification when its action starts with
            // OpenPushNotification or its extras hold google.message_id. Both cases need a
            // non-null action and extras. Every extra is converted to a string and passed on as
            // key-value pairs.
            if (intent.Action != null && intent.Extras != null &&
                (intent.Action.StartsWith("OpenPushNotification") || intent.Extras.ContainsKey("google.message_id")))
            {
                var data = new Dictionary<string, string>();
                foreach (var key in intent.Extras.KeySet())
                {
                    GGDebug.Trace("key:" + key);
                    var value_ = Java.Lang.String.ValueOf(intent.Extras.Get(key));
                    var value = value_.ToString();

                    GGDebug.Trace("    value:" + value);
                    
                    GGDebug.Assert(value != null);
                    
                    if (value != null)
                        data[key] = value;
                }

                application.RaiseOnPushNotification(data);
            }
            else if (intent.Action != null && intent.Action.StartsWith("OpenDeeplink") && intent.Data != null)
            {
                // Deeplinks need an action starting with OpenDeeplink and a data URI, which is
                // parsed again as a System.Uri.
                application.RaiseOnDeeplink(new System.Uri(intent.Data.ToString()));
            }
        }

        private class AndroidTraceListener : System.Diagnostics.TraceListener
        {
            public override void Write(string message)
            {
                Android.Util.Log.Debug("W", message);
            }

            public override void WriteLine(string message)
            {
                Android.Util.Log.Debug("WL", message);
            }

            private static bool registred = false;
            /// <summary>
            /// The static flag keeps one listener per process even when several activities call
            /// Register, so trace output is not logged twice.
            /// </summary>
            internal static void Register()
            {
                if (registred)
                    return;
                registred = true;
                System.Diagnostics.Trace.Listeners.Add(new AndroidTraceListener());
            }
        }
    }
}
