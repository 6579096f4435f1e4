/*
 * Builds a filter page with a type button, a subtype button and, when showTime is set, two sorting
 * radios. It turns the page into a filter that always searches both faceless topics.
 */
using System;
using System.Collections.Generic;
using PelraNia.Interfaces;
using static TORVITRO.GGUtils;

namespace PelraNia
{
    /// <summary>
    /// Face filter for motion in which no face was found.
    /// </summary>
    class SNFilterPage_Faces_NoFaceDetected : SNFilterPage
    {
        /// <summary>
        /// The type button runs this through SafeCall, and the subtype button runs
        /// ChangeSubTypeCommand below.
        /// </summary>
        public Action ChangeTypeCommand;

        public Action ChangeSubTypeCommand;

        /// <summary>
        /// Only passToFuture is read when filtering; futureToPass starts checked, and Clear checks
        /// it again.
        /// </summary>
        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;

        public SNFilterPage_Faces_NoFaceDetected(bool showTime)
        {
            SubViews.AddRange(new TORVITRO.GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),
                new SNNewSectionBody
                {
                    SubViews =
                    {
                        new SNSectionButtonView(L.Filter.Faces)
                        {
                            OnAction = () => SafeCall(ChangeTypeCommand)
                        },
                    }
                },
                new SNNewSectionBody
                {
                    SubViews =
                    {
                        new SNSectionButtonView(L.Filter.NoFaceDetected)
                        {
                            OnAction = () => SafeCall(ChangeSubTypeCommand)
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
                    }
                },
            });
        }

        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            // The new filter keeps the source's count and zone but only its single Channel,
            // wrapped as a one-item array.
            var result = new SNEventFilter(source.Count, source.Zone, new[] { source.Channel });
            // With showTime false the radios are hidden and keep their start values, so
            // PassToFuture stays false.
            result.PassToFuture = passToFuture.Checked;
            // Topics are fixed; nothing on this page changes them.
            result.Topics = new List<string>
            {
                SNTopics.FaceNotDetected,
                SNTopics.FacelessMotion,
            };
            return result;
        }

        public override void Clear()
        {
            futureToPass.Checked = true;
            passToFuture.Checked = false;
        }
    }
}
