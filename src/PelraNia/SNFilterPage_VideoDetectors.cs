/*
 * Supplies eleven video detector topics with its labels to the base topic filter. The array is
 * public, static and mutable and shared by every page, so a change to it alters the checkboxes of
 * pages built later and the fallback topics of all of them.
 */
using PelraNia.Interfaces;

namespace PelraNia
{
    /// <summary>
    /// Video detector filter
    /// </summary>
    class SNFilterPage_VideoDetectors : SNFilterPage_Topics
    {
        public static string[] TopicsList = new[]
        {
            SNTopics.AbandonedItem,
            SNTopics.ObjectInside,
            SNTopics.Loitering,
            SNTopics.LineCrossed,
            SNTopics.FightAlarm,
            SNTopics.FireAlarm,
            SNTopics.SmokeAlarm,
            SNTopics.CrowdAlarm,
            SNTopics.CashDeskAlarm,
            SNTopics.MovingObject,
            SNTopics.MotionAlarm,
        };

        public SNFilterPage_VideoDetectors(bool showTime, ISNChannel[] channels)
            : base(showTime, channels, L.Filter.VideoDetectors, L.Filter.VideoDetectorTypes, TopicsList)
        {
        }
    }
}
