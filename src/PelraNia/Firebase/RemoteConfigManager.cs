/*
 * Uses Firebase Remote Config to decide whether a newer APK has been published. Call Init first.
 * It initializes FirebaseApp if needed and sets a one-hour minimum fetch interval. GetUpdateConfig
 * fetches and activates the config, decodes the "update_config" JSON into UpdateConfig, and
 * compares its apk_version with the installed version name. It returns the config only when the
 * remote version is strictly newer. Every failure path ends in null, so callers only ever test for
 * null.
 */
using Android.Content;
using Android.Gms.Extensions;
using Android.Hardware;
using AndroidX.Core.App;
using AndroidX.Core.Graphics.Drawable;
using Firebase;
using Firebase.RemoteConfig;
using PelraNia;
using PelraNia.Firebase;
using System;
using System.Threading.Tasks;

namespace PelraNia.Firebase
{
    public static class RemoteConfigManager
    {

        private const string KEY_UPDATE_CONFIG = "update_config";
        /// <summary>
        /// The installed version is looked up by this fixed package name, not by the package of the
        /// calling context.
        /// </summary>
        private const string PackageName = "com.atlas.vamobile"; // твой пакет

        /// <summary>
        /// Инициализация Firebase Remote Config
        /// </summary>
        public static void Init(Context context)
        {

            if (FirebaseApp.Instance == null)
            {
                FirebaseApp.InitializeApp(context);
            }
            var remoteConfig = FirebaseRemoteConfig.Instance;

            // Fetches made within an hour of the last successful fetch are served from the cached
            // values.
            const int oneHourInSeconds = 3600;
            var configSettings = new FirebaseRemoteConfigSettings.Builder()
                .SetMinimumFetchIntervalInSeconds(oneHourInSeconds)
                .Build();

            // The returned task is not awaited, so Init returns before the settings are applied.
            remoteConfig.SetConfigSettingsAsync(configSettings);
        }


        /// <summary>
        /// Загружает remote конфиг и возвращает актуальную информацию об обновлении (если есть)
        /// </summary>
        public static async Task<UpdateConfig> GetUpdateConfig(Context context)
        {
            try
            {
                var remoteConfig = FirebaseRemoteConfig.Instance;
                await remoteConfig.FetchAndActivate();

                var jsonString = remoteConfig.GetString(KEY_UPDATE_CONFIG);
                // A null decode result is treated as "no update".
                var updateConfig = AKJson.DecodeOrNull<UpdateConfig>(jsonString);
                if (updateConfig != null)
                {
                    // If the package is not installed, GetPackageInfo throws. The empty catch
                    // below absorbs it and the method returns null.
                    var currentVersion = GetCurrentAppVersion(context);

                    // Обновление доступно только если версия на сервере новее
                    if (!string.IsNullOrEmpty(currentVersion) &&
                        IsNewerVersion(updateConfig.apk_version, currentVersion))
                    {
                        return updateConfig;
                    }
                }
            }
            catch
            {
            }

            // Reached when decoding yields null, the local version is empty, the remote version is
            // not newer, or anything throws.
            return null; // обновление не требуется
        }

        /// <summary>
        /// Возвращает текущую версию приложения
        /// </summary>
        private static string GetCurrentAppVersion(Context context)
        {
            var pInfo = context.PackageManager.GetPackageInfo(PackageName, 0);
            return pInfo.VersionName;
        }

        /// <summary>
        /// Сравнивает версии формата "1.0.5"
        /// </summary>
        private static bool IsNewerVersion(string remote, string local)
        {
            // Identical strings short-circuit. Numerically equal strings such as "1.02" and "1.2"
            // fall through and end at the final return false.
            if (remote == local)
                return false;

            try
            {
                var remoteParts = remote.Split('.');
                var localParts = local.Split('.');

                // A missing component counts as 0. Example: "1.2.1" against "1.2" gives 1=1, 2=2,
                // then 1>0, so true. "1.2.0" against "1.2" is never greater, so false.
                for (int i = 0; i < Math.Max(remoteParts.Length, localParts.Length); i++)
                {
                    // A non-numeric part such as "2-beta", or a null remote string, throws and is
                    // caught as "not newer".
                    int r = (i < remoteParts.Length) ? int.Parse(remoteParts[i]) : 0;
                    int l = (i < localParts.Length) ? int.Parse(localParts[i]) : 0;

                    if (r > l) return true;
                    if (r < l) return false;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }
    }
}
