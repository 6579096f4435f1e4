/*
 * Passes the base topic filter a single topic, so ticking its checkbox or leaving it clear yields
 * the same filter, holding just that topic.
 */
using PelraNia.Interfaces;

namespace PelraNia
{
    /// <summary>
    /// External sensor filter
    /// </summary>
    class SNFilterPage_ExternalSensors : SNFilterPage_Topics
    {
        public static string[] TopicsList = new[]
        {
            SNTopics.NetpingActivated,
        };

        public SNFilterPage_ExternalSensors(bool showTime, ISNChannel[] channels)
            : base(showTime, channels, L.Filter.ExternalSensors, L.Filter.ExternalSensorTypes, TopicsList)
        {
        }
    }
}
