using System;
using System.Collections.Generic;
using System.Linq;
using PelraNia.Interfaces;
using static TORVITRO.GGUtils;

namespace PelraNia
{
    /// <summary>
    /// Video detector filter: one checkbox per topic of TopicsList that one of the channels reports.
    /// </summary>
    class SNFilterPage_VideoDetectors : SNFilterPage
    {
        public Action ChangeTypeCommand;

        /// <summary>
        /// Also the display order of the checkboxes and the set sent when nothing is ticked.
        /// </summary>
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

        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;

        readonly SNNewSectionBody topicsHolder;
        readonly Dictionary<string, SNSectionCheckboxView> topicsCheckboxes = new Dictionary<string, SNSectionCheckboxView>();

        public SNFilterPage_VideoDetectors(bool showTime, ISNChannel[] channels)
        {
            SubViews.AddRange(new TORVITRO.GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),
                new SNNewSectionBody
                {
                    SubViews =
                    {
                        new SNSectionButtonView(L.Filter.VideoDetectors)
                        {
                            OnAction = () => SafeCall(ChangeTypeCommand)
                        },
                        new SNNewSectionLine(250, 1),
                    }
                },
                new SNNewSectionHeader(L.Filter.VideoDetectorTypes),
                topicsHolder = new SNNewSectionBody(),
                new SNNewSectionHeader(L.Filter.Sorting) { IsVisible = showTime },
                new SNNewSectionBody
                {
                    IsVisible = showTime,
                    SubViews =
                    {
                        (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, true)),
                        (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                        new SNNewSectionLine(250, 1),
                    }
                },
            });

            // The first channel's zone names the topics of all channels.
            var zone = channels.First().Zone;
            var available = channels.SelectMany(it => it.Topics).Distinct().ToList();

            foreach (var topic in TopicsList.Where(it => available.Contains(it)))
                topicsHolder.SubViews.Add(topicsCheckboxes[topic] = new SNSectionCheckboxView(zone.GetLocalizedTopicName(topic), false));
        }

        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            var result = new SNEventFilter(source.Count, source.Zone, new[] { source.Channel });
            result.PassToFuture = passToFuture.Checked;
            result.Topics = topicsCheckboxes.Where(it => it.Value.Checked).Select(it => it.Key).ToList();

            if (result.Topics.Count == 0)
                result.Topics = TopicsList.ToList();

            return result;
        }

        public override void Clear()
        {
            futureToPass.Checked = true;
            passToFuture.Checked = false;

            foreach (var view in topicsCheckboxes.Values)
                view.Checked = false;
        }
    }
}
