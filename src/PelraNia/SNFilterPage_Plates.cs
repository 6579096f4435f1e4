/*
 * Builds a plate filter page whose list checkboxes arrive later from the zone's organization. It
 * turns the page into a filter with all plate topics, the ticked list ids and the sort order. The
 * checkboxes dictionary is filled by the load and read by GetFilter and Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelraNia.Interfaces;
using static TORVITRO.GGUtils;

namespace PelraNia
{
    /// <summary>
    /// License plate filter: all plate events, narrowed to the ticked plate lists of the zone's
    /// organization.
    /// </summary>
    class SNFilterPage_Plates : SNFilterPage
    {
        public Action ChangeTypeCommand;

        /// <summary>
        /// Always sent in full; this page offers no topic choice.
        /// </summary>
        public static string[] TopicsList = new[]
        {
            SNTopics.PlateDetected,
            SNTopics.PlateInList,
            SNTopics.PlateNotIdentified,
            SNTopics.MotionWithoutPlate,
        };

        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;

        readonly SNNewSectionBody listsHolder;
        /// <summary>
        /// Keyed by list id and empty until the lists arrive, so filtering or clearing before then
        /// sees no lists.
        /// </summary>
        readonly Dictionary<string, SNSectionCheckboxView> checkboxes = new Dictionary<string, SNSectionCheckboxView>();

        public SNFilterPage_Plates(bool showTime, ISNZone zone)
        {
            SubViews.AddRange(new TORVITRO.GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),
                new SNNewSectionBody
                {
                    SubViews =
                    {
                        new SNSectionButtonView(L.Filter.LicensePlates)
                        {
                            OnAction = () => SafeCall(ChangeTypeCommand)
                        },
                        new SNNewSectionLine(250, 1),
                    }
                },
                new SNNewSectionHeader(L.Filter.Lists),
                listsHolder = new SNNewSectionBody(),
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

            // Lists are loaded after the constructor returns, in the order the server gives them.
            AsyncVoid(async () =>
            {
                // A repeated id adds a second checkbox but replaces the first one in the
                // dictionary, so only the later one affects the filter.
                foreach (var list in await zone.Organization.GetPlateListsAsync())
                    listsHolder.SubViews.Add(checkboxes[list.Id] = new SNSectionCheckboxView(list.Name, false));
            });
        }

        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            // Count and zone come from the source, and its single Channel becomes a one-item
            // array.
            var result = new SNEventFilter(source.Count, source.Zone, new[] { source.Channel });
            // With showTime false the radios keep their start values, so PassToFuture is false.
            result.PassToFuture = passToFuture.Checked;
            result.Topics = TopicsList.ToList();
            // No list ticked sends no list id, so plates in no list are found too.
            result.PlateListIds = checkboxes.Where(it => it.Value.Checked).Select(it => it.Key).ToList();
            return result;
        }

        public override void Clear()
        {
            futureToPass.Checked = true;
            passToFuture.Checked = false;

            // The lists stay on the page; only their ticks are reset.
            foreach (var view in checkboxes.Values)
                view.Checked = false;
        }
    }
}
