/*
 * Static analytics entry points that take an activity, a tracking id (TRACKER_ID by default),
 * events, screen names and exceptions. Init and LogScreenEnter catch any exception and hand it to
 * GGDebug.LogException, so it does not reach the caller.
 */
namespace PelraNia {
    using System;
    using TORVITRO;

    public static class SNAnalytics {

        const string TRACKER_ID = "YOUR_TRACKING_ID";

        static bool IsAvailable;

        public static void Init(Android.App.Activity activity, string trackingId = TRACKER_ID) {
            try {

            } catch (Exception ex) {
                GGDebug.LogException(ex);
            }
        }

        public static void LogEvent(string category, string action = null, string label = null, long? value = null) {
            if (!IsAvailable) {
            }
        }

        public static void LogScreenEnter(string screenName) {
            try {
                // Returns at once while IsAvailable is false.
                if (!IsAvailable) return;

            } catch (Exception ex) {
                GGDebug.LogException(ex);
            }
        }

        public static void LogException(Exception ex, bool isFatal) {
            if (!IsAvailable) {
            }
        }
    }
}
