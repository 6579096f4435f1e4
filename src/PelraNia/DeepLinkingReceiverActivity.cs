/*
 * Accepts view intents for two custom URI schemes and for http links on two hosts, then hands the
 * link to MainActivity and closes. The activity shows nothing of its own: it traces the intent,
 * forwards any data URI in a new intent, and finishes in every case.
 */
using Android.App;
using Android.OS;
using System;
using PelraNia;
using TORVITRO;
using Android.Content;
namespace PelraNia
{
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
        DataScheme = "vamobile",
        Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]

    [IntentFilter(new[] { Android.Content.Intent.ActionView },
        DataScheme = "atlasvamobile",
        Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]

    [IntentFilter(new[] { Android.Content.Intent.ActionView },
        DataScheme = "http",
        DataHost = "push-service.vendor-one.example",
        Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]

    [IntentFilter(new[] { Android.Content.Intent.ActionView },
        DataScheme = "http",
        DataHost = "push.vendor-two.example",
        Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]

    [Activity(Theme = "@style/LogoTheme", Exported = true)]
    public class DeepLinkingReceiverActivity : Activity
    {

        protected override void OnCreate(Bundle savedInstanceState)
        {
            GGDebug.Trace(Intent);

            base.OnCreate(savedInstanceState);

            // With no intent or no data URI, nothing is forwarded, but the activity still finishes
            // below.
            if (Intent != null && Intent.Data != null)
                OpenDeepLink(Intent.Data);


            // Called on every path, so this pass-through activity never stays on the back stack.
            Finish();
        }

        void OpenDeepLink(Android.Net.Uri deepLink)
        {
            string path = deepLink.Path;

            GGDebug.Trace(deepLink, path);

            var intent = new Intent(this, typeof(MainActivity));
            // The current tick count makes the action string differ from one forwarded link to the
            // next.
            intent.SetAction("OpenDeeplink#" + DateTime.Now.Ticks);
            // SingleTop with ClearTop brings an already running MainActivity to the front and
            // hands it this intent, clearing the activities above it, rather than starting a
            // second instance.
            intent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
            intent.SetData(deepLink);

            StartActivity(intent);
        }
    }
}
