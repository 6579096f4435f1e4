/*
 * Builds a filter page for user-created events, with a search-type button that raises
 * ChangeTypeCommand and a sorting section with two radios that is shown only when showTime is
 * true. GetFilter builds a new filter from the source filter's count, zone and channel. It sets
 * the sort direction from the ascending radio and limits topics to TopicsList. Clear puts the
 * radios back to descending order.
 */
using System;
using System.Linq;
using PelraNia.Interfaces;

namespace PelraNia
{
    class SNFilterPage_UserEvents : SNFilterPage
    {
        public Action ChangeTypeCommand;

        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;

        /// <summary>
        /// User-created events are selected by this fixed topic list.
        /// </summary>
        public static string[] TopicsList = new string[]
        {
            "Custom",
        };

        /// <summary>
        /// showTime only hides or shows the sorting header and body, and the radios are built
        /// either way, so GetFilter can always read them.
        /// </summary>
        public SNFilterPage_UserEvents(bool showTime, ISNChannel[] channels)
        {
            SubViews.AddRange(new TORVITRO.GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),
                new SNNewSectionBody
                {
                    SubViews =
                    {
                        new SNSectionButtonView(L.Filter.UserEvents)
                        {
                            OnAction = () => TORVITRO.GGUtils.SafeCall(ChangeTypeCommand)
                        },
                        new SNNewSectionLine(250, 1),
                    }
                },
                new SNNewSectionHeader(L.Filter.Sorting) { IsVisible = showTime },
				new SNNewSectionBody
				{
                    IsVisible = showTime,
                    SubViews =
                    {
                        (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, true)),
                        (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                        new SNNewSectionLine(250, 1),
                    },
				},
            });
        }

        void OnSearchTypeTapped()
        {
            TORVITRO.GGUtils.SafeCall(ChangeTypeCommand);
        }

        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            // Exactly one sorting radio is expected to be checked, because PassToFuture is read
            // from passToFuture alone.
            TORVITRO.GGDebug.Assert(!(passToFuture.Checked == futureToPass.Checked));

            // Only count, zone and the single source channel come from source; sorting and topics
            // are set below.
            var result = new SNEventFilter(source.Count, source.Zone, new[] { source.Channel });
            result.PassToFuture = passToFuture.Checked;
            // ToList gives each filter its own list, so changing the filter's topics leaves the
            // static array untouched.
            result.Topics = TopicsList.ToList();
            return result;
        }

        public override void Clear()
        {
            // Default sort is descending time.
            futureToPass.Checked = true;
            passToFuture.Checked = false;
        }
    }
}
