/*
 * Base for detector filter pages. A subclass passes labels and its topic group, and the
 * constructor builds the type button, the topic checkboxes and the sorting radios. GetFilter turns
 * the current ticks and sort choice into a filter for one channel, and Clear returns the page to
 * its starting selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelraNia.Interfaces;
using static TORVITRO.GGUtils;

namespace PelraNia
{
    /// <summary>
    /// A filter by a group of detector topics: one checkbox per topic of the group that one of the
    /// channels reports. The group's list is also the display order and the set sent when nothing is ticked.
    /// </summary>
    abstract class SNFilterPage_Topics : SNFilterPage
    {
        /// <summary>
        /// The type button runs this through SafeCall; the page itself never sets it.
        /// </summary>
        public Action ChangeTypeCommand;

        readonly string[] topicsList;

        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;

        readonly SNNewSectionBody topicsHolder;
        /// <summary>
        /// Holds a checkbox only for topics that are both in the group and reported by some
        /// channel.
        /// </summary>
        readonly Dictionary<string, SNSectionCheckboxView> topicsCheckboxes = new Dictionary<string, SNSectionCheckboxView>();

        protected SNFilterPage_Topics(bool showTime, ISNChannel[] channels, string type, string typesHeader, string[] topicsList)
        {
            this.topicsList = topicsList;
            SubViews.AddRange(new TORVITRO.GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),
                new SNNewSectionBody
                {
                    SubViews =
                    {
                        new SNSectionButtonView(type)
                        {
                            OnAction = () => SafeCall(ChangeTypeCommand)
                        },
                        new SNNewSectionLine(250, 1),
                    }
                },
                new SNNewSectionHeader(typesHeader),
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
            // Topics reported by any channel, each once; channels.First() above needs at least one
            // channel, or it throws.
            var available = channels.SelectMany(it => it.Topics).Distinct().ToList();

            // Order follows the group list, not the channels: group A, B, C with channels
            // reporting C and A gives checkboxes A then C, and reported topics outside the group
            // get none.
            foreach (var topic in topicsList.Where(it => available.Contains(it)))
                topicsHolder.SubViews.Add(topicsCheckboxes[topic] = new SNSectionCheckboxView(zone.GetLocalizedTopicName(topic), false));
        }

        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            // Keeps the source's count and zone and narrows the channels to its single Channel.
            var result = new SNEventFilter(source.Count, source.Zone, new[] { source.Channel });
            result.PassToFuture = passToFuture.Checked;
            result.Topics = topicsCheckboxes.Where(it => it.Value.Checked).Select(it => it.Key).ToList();

            // Nothing ticked sends the whole group, including topics no channel reports, so for
            // group A, B, C with none ticked all three go out.
            if (result.Topics.Count == 0)
                result.Topics = topicsList.ToList();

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
