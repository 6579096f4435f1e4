/*
 * Hands an event or a channel moment to other Android apps through chooser dialogs, as plain text,
 * as a PNG image, or as an email with the image attached. Each public overload reduces an ISNEvent
 * to its channel, start time and snapshot. It then builds the strings and calls the internal
 * overloads, which create the intent and start it on GGDirector.Instance.Activity. Images are
 * written to an images folder under the app cache and passed on as a FileProvider content URI with
 * a read grant. Failures are logged through GGDebug instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;

using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Webkit;

using Java.IO;
using Java.Lang;

using TORVITRO;
using PelraNia.Interfaces;
using static PelraNia.Models.SNDeeplink;

using AndroidX.Core.Content;


namespace PelraNia
{
    internal static class SNShareService
    {
        public static void ShareText(ISNEvent evnt)
        {
            ShareText(evnt.Channel, evnt.StartTime);
        }

        public static void ShareText(ISNChannel channel, DateTime time)
        {
            // The payload combines server host, zone id, channel id and time, and its HTTP link
            // becomes the last line of the shared text.
            var payload = new OpenVideoPayload(channel.Zone.Organization.Server.ServerHost, channel.Zone.Id, channel.Id, time);
            // The lines run from most specific to least: formatted time, channel, zone,
            // organization, then the link. They are joined with newlines further down.
            var lines = new[]{
                time.ToHipsterString(),
                channel.Name,
                channel.Zone.Name,
                channel.Zone.Organization.Name,
                payload.ToHttpLink()
            };
            ShareText(lines);
        }

        internal static void ShareText(string[] lines)
        {
            ShareText(lines.JoinStrings("\n"));
        }
        internal static void ShareText(string text)
        {
            try
            {
                // ACTION_SEND with text/plain lets any app that accepts text appear in the
                // chooser, whose title is the localized "Share" plus an ellipsis.
                var intent = new Intent(Intent.ActionSend);
                intent.SetType("text/plain");
                intent.PutExtra(Intent.ExtraText, text);
                GGDirector.Instance.Activity.StartActivity(Intent.CreateChooser(intent, Localization.T("Share") + "..."));
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and the method returns without sharing.
                GGDebug.LogException(ex);
            }
        }

        public static void ShareImage(ISNEvent @event)
        {
            ShareImage(@event.Channel, @event.StartTime, @event.TryGetSnapshot());
        }

        public static void ShareImage(ISNChannel channel, DateTime time, byte[] image)
        {
            // The name is the local time as yyyy-MM-dd HH-mm-ss, with hyphens instead of colons,
            // followed by the zone name and the channel name, all separated by spaces.
            var imageName = $"{time.ToLocalTime():yyyy-MM-dd HH-mm-ss} {channel.Zone.Name} {channel.Name}";
            ShareImage(image, imageName);
        }

        internal static void ShareImage(byte[] image, string imageName)
        {
            try
            {
                Android.App.Activity context = GGDirector.Instance.Activity;
                string fileName = imageName + ".png";
                Java.IO.File folder = new Java.IO.File(context.CacheDir, "images");
                // Mkdirs creates cache/images when it is missing and does nothing when it exists.
                // A file with the same name is overwritten below, so sharing the same moment twice
                // reuses one file.
                folder.Mkdirs();
                Java.IO.File saved = new Java.IO.File(folder, fileName);
                System.IO.File.WriteAllBytes(saved.AbsolutePath, image);
                // The content URI needs a FileProvider registered under this authority with a path
                // covering cache/images. Otherwise GetUriForFile throws and the catch logs it.
                Android.Net.Uri uri = FileProvider.GetUriForFile(
                    context,
                    $"{context.PackageName}.fileprovider",
                    saved
                );
                Intent intent = new Intent(Intent.ActionSend);
                intent.SetType("image/png");
                intent.PutExtra(Intent.ExtraStream, uri);
                // Without the read grant the receiving app could not open the content URI.
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                context.StartActivity(Intent.CreateChooser(intent, $"{Localization.T("Share")}..."));
            }
            catch(System.Exception ex)
            {
                // A null image makes WriteAllBytes throw, so that case also ends here.
                GGDebug.LogException(ex);
            }
        }

        public static void SendTextEmail(ISNEvent @event)
        {
            SendTextEmail(@event.Channel, @event.StartTime, @event.TryGetSnapshot());
        }
        public static void SendTextEmail(ISNChannel channel, DateTime time, byte[] attach)
        {
            var payload = new OpenVideoPayload(channel.Zone.Organization.Server.ServerHost, channel.Zone.Id, channel.Id, time);
            // The subject joins channel, zone and organization with " / ", for example "Cam /
            // Lobby / HQ". The body repeats them after the time, adds a blank line, then the link.
            var subjects = new[]
            {
                channel.Name,
                channel.Zone.Name,
                channel.Zone.Organization.Name
            };
            var bodylines = new[]{
                time.ToHipsterString(),
                channel.Name,
                channel.Zone.Name,
                channel.Zone.Organization.Name,
                "",
                payload.ToHttpLink()
            };

            var imageName = $"{time.ToLocalTime():yyyy-MM-dd HH-mm-ss} {channel.Zone.Name} {channel.Name}";

            SendTextEmail(subjects.JoinStrings(" / "), bodylines, attach, imageName);
        }
        internal static void SendTextEmail(string subject, string[] bodies, byte[] attach, string attachName)
        {
            // This appends a blank line and the localized signature. For example, bodies [A, B]
            // give "A\nB\n\n" followed by the signature.
            var body = bodies.Concat(new[] { "", Localization.T("Sent from VA Mobile") }).JoinStrings("\n");
            SendTextEmail(subject, body, attach, attachName);
        }
        internal static void SendTextEmail(string subject, string body, byte[] image, string imageName)
        {
            // ACTION_SENDTO with a bare mailto: URI limits the chooser to email apps. The intent
            // is built before the try so it is still sent when the attachment step fails.
            var intent = new Intent(Intent.ActionSendto, Android.Net.Uri.Parse("mailto:"));   // Email app 
            intent.PutExtra(Intent.ExtraText, body);
            intent.PutExtra(Intent.ExtraEmail, new[] { "" });
            intent.PutExtra(Intent.ExtraSubject, subject);

            try
            {
                // For example, imageName "2024-01-02 10-20-30 Lobby Cam1" becomes <app
                // cache>/images/2024-01-02 10-20-30 Lobby Cam1.png, handed over through the
                // FileProvider with a read grant as in ShareImage.
                var context = GGDirector.Instance.Activity;
                // This uses the same folder and naming as ShareImage, built with System.IO paths.
                // CreateDirectory does nothing when the folder already exists.
                var fileName = System.IO.Path.Combine(context.CacheDir.AbsolutePath, "images", imageName + ".png");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fileName));
                System.IO.File.WriteAllBytes(fileName, image);
                intent.PutExtra(Intent.ExtraStream, FileProvider.GetUriForFile(context, $"{context.PackageName}.fileprovider", new Java.IO.File(fileName)));
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            }
            catch (System.Exception ex)
            {
                // When writing the file or getting its URI fails, the email is still launched,
                // only without an attachment.
                GGDebug.LogException(ex);
            }

            GGDirector.Instance.Activity.StartActivity(Intent.CreateChooser(intent, Localization.T("Send email") + "..."));
        }
    }
}
