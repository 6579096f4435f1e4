/*
 * Feeds the base topic filter four audio detector topics and its labels; the array's order sets
 * the checkbox order and forms the fallback when nothing is ticked.
 */
using PelraNia.Interfaces;

namespace PelraNia
{
    /// <summary>
    /// Audio detector filter
    /// </summary>
    class SNFilterPage_AudioDetectors : SNFilterPage_Topics
    {
        public static string[] TopicsList = new[]
        {
            SNTopics.BreakingGlass,
            SNTopics.LoudSound,
            SNTopics.Scream,
            SNTopics.Gunshot,
        };

        public SNFilterPage_AudioDetectors(bool showTime, ISNChannel[] channels)
            : base(showTime, channels, L.Filter.AudioDetectors, L.Filter.AudioDetectorTypes, TopicsList)
        {
        }
    }
}
