/*
 * Supplies seven tampering topics to the base topic filter. Only the topics some channel reports
 * get a checkbox: channels reporting only SignalLoss show one box, yet an empty selection still
 * sends all seven.
 */
using PelraNia.Interfaces;

namespace PelraNia
{
    /// <summary>
    /// Tampering filter
    /// </summary>
    class SNFilterPage_Tampering : SNFilterPage_Topics
    {
        public static string[] TopicsList = new[]
        {
            SNTopics.CameraObstructed,
            SNTopics.CameraShifted,
            SNTopics.ImageTooBright,
            SNTopics.ImageTooBlurry,
            SNTopics.ImageTooDark,
            SNTopics.SignalLoss,
            SNTopics.FrameRateTooLow,
        };

        public SNFilterPage_Tampering(bool showTime, ISNChannel[] channels)
            : base(showTime, channels, L.Filter.Tampering, L.Filter.TamperingTypes, TopicsList)
        {
        }
    }
}
