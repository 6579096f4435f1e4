/*
 * Android launcher activity that sets the app up at startup. Init initializes Firebase and
 * analytics, registers the service singleton and returns the SNApplication at once. It also starts
 * a short-delayed background task that asks for permissions, starts remote config and reads an
 * update config. When a config comes back, the task shows an update prompt on the UI thread
 * through ShowAlertAsync, which opens the given URL if the user accepts.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using TORVITRO;
using Android;
using Android.Locations;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Android.Runtime;
using System.Reactive.Subjects;
using Android.Media;
using Firebase;
using Android.Widget;
using PelraNia.Firebase;
using Android.Views;
using Android.Net;
using Application = Android.App.Application;
using PelraNia.Implementations;
using Android.Gms.Common;

namespace PelraNia
{
    /// <summary>
    /// SingleTop reuses a running instance on top of the stack instead of stacking a new one, and
    /// the listed config changes are handled by the activity itself, so rotating or toggling the
    /// keyboard does not restart it and rerun Init.
    /// </summary>
    [Activity(MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden, Theme = "@style/LogoTheme", WindowSoftInputMode = SoftInput.AdjustResize, HardwareAccelerated = true)]
	public class MainActivity : GGMainActivity2
    {
		/// <summary>
		/// The Firebase app is initialized here, before the delayed task calls
		/// RemoteConfigManager.Init, so remote config starts after Firebase setup.
		/// </summary>
		public override GGApplication Init()
        {
			expliciteCallingExternalConstructors ();
			global::Firebase.FirebaseApp.InitializeApp (this);

			SNAnalytics.Init (this, "YOUR_ANALYTICS_TRACKING_ID");

			// The field is passed by ref so the helper can store the instance in
			// DefaultServices.Instance; the lambda leaves the decision to construct
			// ImplementationsServices to the helper.
			GGUtils.CreateSingleton<IServices> (ref DefaultServices.Instance, () => new ImplementationsServices ());

			// The continuation is fire-and-forget: Init neither awaits nor keeps the returned
			// task, so it returns before the permission requests and config fetch finish, and
			// nothing here observes errors raised inside the lambda.
			Task.Delay (100).ContinueWith (async task =>
			{
				// The requests are awaited one after the other, notifications before storage, and
				// both finish before remote config is started.
				await RequestPostNotificationsPermissionAsync();
				await RequestWriteExternalStoragePermissionAsync ();
				RemoteConfigManager.Init (this);
				UpdateConfig config = await RemoteConfigManager.GetUpdateConfig (this);

				// A null config means there is nothing to offer, so no dialog is shown.
				if (config != null)
				{
					// The continuation runs on a thread-pool thread, so the dialog has to be
					// posted to the UI thread of the director's current activity.
					GGDirector.Instance.Activity.RunOnUiThread (
						async () => await ShowAlertAsync (this, config.apk_version, config.apk_url));
				}
			});

				
			return new SNApplication ();
		}
				
		private async Task ShowAlertAsync (Context context, string newVersion, string updateUrl)
		{
			var alert = new GGAlert
			{
				Title = Localization.T("New vesrion avaliable"),
				Message = Localization.T("The new version") + " " + newVersion + " " + Localization.T("is avaliable."),
				PositiveButton = Localization.T("Update"),
				NegativeButton = Localization.T("Cancel")
			};

			// Awaiting holds this method until the user picks a button; only a true result opens
			// the URL, otherwise the method simply ends.
			bool yes = await alert.GetResult();

			if (yes)
			{
                // The URL comes straight from remote config; a missing or malformed value, or one
                // no installed app handles, makes Parse or StartActivity throw, which is logged.
				try
				{
					Android.Net.Uri uri = Android.Net.Uri.Parse(updateUrl);
					// ActionView with the parsed URI lets the system choose an installed app that
					// can open it, such as a browser for an http link.
					Android.Content.Intent intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
					StartActivity(intent);
				}
				catch (Exception ex)
				{
					GGDebug.LogException(ex);
				}
			}
		}

        /// <summary>
        /// Вызывает явно все конструкторы для классов которые не вызываются автоматически.
        /// Метод вызывается для того чтобы xamarin включил код в компиляцию.
        /// </summary>
        private void expliciteCallingExternalConstructors()
        {
#pragma warning disable CS0219 // Variable is assigned but its value is never used
            object obj;

            PelraNia.Api2015.SNOrganization2015 organization =
                new PelraNia.Api2015.SNOrganization2015();
            obj = new PelraNia.Api2015.SNOrganization2015.TopicsData();
            obj = new PelraNia.Api2015.SNOrganization2015.TopicsData.LocalizationData();
            obj = new PelraNia.Api2015.SNOrganization2015.TopicsData.GroupData();
            obj = new PelraNia.Api2015.SNOrganization2015.FaceListData();
            obj = new PelraNia.Api2015.SNOrganization2015.PlateListData();
            obj = new PelraNia.Api2015.SNOrganization2015.OrganizationData();
            // Writing each field keeps those members referenced as well as the type itself.
            PelraNia.Api2015.SNZone2015.PlanData planData = new PelraNia.Api2015.SNZone2015.PlanData();
            planData.id = null;
            planData.name = null;
            planData.image = null;
            planData.positions = null;
            planData.extensions = null;
            obj = new PelraNia.Api2015.SNZone2015.RealtimeMessage();


            obj = new PelraNia.Api2015.SNEvent2015();
            obj = new PelraNia.Api2015.SNEvent2015.EventData();
            obj = new PelraNia.Api2015.SNEvent2015.EventData.BoundingBoxData();
            obj = new PelraNia.Api2015.SNEvent2015.EventData.ParamsData();
            obj = new PelraNia.Api2015.SNEvent2015.EventData.ParamsData.ObjectData();
            obj = new PelraNia.Api2015.SNEvent2015.EventData.ParamsData.ObjectData.ClassData();

            obj = new Api2015.SNEvent2015.EventData.ParamsData.IdentityData();
            obj = new Api2015.SNEvent2015.EventData.ParamsData.IdentityData.FaceData();
            obj = new Api2015.SNEvent2015.EventData.ParamsData.IdentityData.ListData();
            obj = new Api2015.SNEvent2015.EventData.ParamsData.IdentityData.PersonsData();
            obj = new Api2015.SNEvent2015.EventData.ParamsData.IdentityData.PlateData();

            obj = new Api2015.SNEvent2015.EventData.ParamsData.IdentityData2017();
            obj = new Api2015.SNEvent2015.EventData.ParamsData.IdentityData2017.FaceData();
            obj = new Api2015.SNEvent2015.EventData.ParamsData.IdentityData2017.ListData();

            obj = new PelraNia.Api2015.SNEvent2015.EventData.ParamsData.PlateData();
            obj = new PelraNia.Api2015.SNEvent2015.EventData.ParamsData.PlateData.ListData();

            obj = new PelraNia.Api2015.SNEvent2015.EventData.SnapshotData();
            obj = new PelraNia.Api2015.SNEvent2015.EventData.SnapshotData.MetadataData();

            obj = new PelraNia.Api2015.SNChannelData2015();
            obj = new PelraNia.Api2015.SNChannelData2015.StreamData();
            obj = new PelraNia.Api2015.SNChannelData2015.ModuleData();

            obj = new PelraNia.Api2015.SNChannel2015.ContextEventData();
            obj = new PelraNia.Api2015.SNChannel2015.TimelineData();
            obj = new PelraNia.Api2015.SNChannel2015.TimesData();
            obj = new PelraNia.Api2015.SNChannel2015.XYData();
            obj = new PelraNia.Api2015.SNChannel2015.AbandonedData();
            obj = new PelraNia.Api2015.SNChannel2015.AbandonedData.BoundingBoxData();

            obj = new PelraNia.Api2015.SNLocationData2015();
            obj = new PelraNia.Api2015.SNLocationData2015.ModuleData();
            obj = new PelraNia.Api2015.SNLocationData2015.ModuleData.TopicData();

            // RealtimeMessage is constructed a second time here; both instances are discarded like
            // the rest.
            obj = new PelraNia.Api2015.SNZone2015.RealtimeMessage();
            obj = new PelraNia.Api2015.SNZone2015.RealtimeMessage.CamerasStateData();
            obj = new PelraNia.Api2015.SNZone2015.RealtimeMessage.CamerasStateData.State();
            obj = new PelraNia.Api2015.SNZone2015.RealtimeMessage.LocationsUpdatedData();
            obj = new PelraNia.Api2015.SNZone2015.PlanData();
            obj = new PelraNia.Api2015.SNZone2015.PlanData.PlanItemData();
            obj = new PelraNia.Api2015.SNZone2015.PlanData.PlanItemData.ParamsData();
            obj = new PelraNia.Api2015.SNZone2015.PlanData.ExtensionData();
            var extension = new PelraNia.Api2015.SNZone2015.PlanData.ExtensionData();
            obj = new PelraNia.Api2015.SNZone2015.PlanData.ExtensionData.EntityData();
            obj = new PelraNia.Api2015.SNZone2015.IncidentDto();
            obj = new PelraNia.Api2015.SNZone2015.PlanData.ExtensionData.EntityData.ParamsData();

            // The only object built from the Api2014 namespace; all the others come from Api2015.
            obj = new PelraNia.Api2014.SNChannel2014.TimelineData();

#pragma warning restore CS0219

        }
	}
}
