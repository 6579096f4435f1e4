/*
 * Firebase Cloud Messaging service that turns each incoming push into an Android notification. The
 * notification channel comes from the payload's collapse key, falling back to "vamobile". The
 * title comes from the "__notification_title" data field, and the subtext is the local time the
 * message was received. A refreshed token is only written to the trace log. PushClient lets other
 * code read the current token on demand.
 */
using Android.App;
using Android.Content;
using Android.Gms.Extensions;
using Firebase.Messaging;
using TORVITRO;
using System;


namespace PelraNia.AppFirebase.Messaging
{
    // Class to receive firebase messages
    [Service(Exported = false, DirectBootAware = true )]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class VAMobileMessagingService : FirebaseMessagingService
    {
        const string TAG = "VAMobileMessagingService";

        public override void OnNewToken(string token)
        {

            base.OnNewToken(token);
            SendRegistrationToServer(token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            var channelId = "vamobile"; 
 
            // The data-map "collapse_key" is checked first, then the FCM CollapseKey. A missing,
            // null or empty value at both levels leaves the default channel.
            if (message.Data.ContainsKey("collapse_key") && message.Data["collapse_key"] != null && !string.IsNullOrEmpty(message.Data["collapse_key"]))
            {
                channelId = message.Data["collapse_key"];
            }
            else if (!string.IsNullOrEmpty(message.CollapseKey))
            {
                channelId = message.CollapseKey;
            }
            var title = "";
            // If the title field is missing or null, the notification gets an empty title.
            if (message.Data.ContainsKey("__notification_title")&& message.Data["__notification_title"] != null)
            {
                title = message.Data["__notification_title"];
            }

            // The format is hours:minutes, then day, abbreviated month and year, in the current
            // culture.
            var subtext = DateTimeOffset.Now.ToString("HH:mm, dd MMM yyyy");

            // The whole message is passed along as an intent, together with the chosen channel.
            GGUtils_Shared.CreateAndroidNotification(this, title, subtext, message.ToIntent(), channelId);
        }

        void SendRegistrationToServer(string token)
        {
            GGDebug.Trace("device token:" + token);
        }

    }


    public class PushClient
    {
        public static async System.Threading.Tasks.Task<string> GetCurrentTokenAsync()
        {
            // GetToken yields a Java object; the interpolation on the next line turns it into a
            // string through ToString.
            var token = await global::Firebase.Messaging.FirebaseMessaging.Instance.GetToken();
            return $"{token}";
        }
    }



}
