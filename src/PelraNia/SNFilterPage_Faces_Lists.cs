/*
 * Builds a set of event-filter pages. Each page is a stack of section views assembled once in its
 * constructor and turns the user's choices into a new SNEventFilter. Every GetFilter copies only
 * the count, the zone and the single channel of the filter passed in. It then sets the sort
 * direction and one kind of restriction: face list ids, topics, object types or priorities. Clear
 * sets descending time order and unticks the checkboxes a page keeps in fields or dictionaries,
 * and on the two similarity pages it leaves the similarity radio alone. The type and sub-type
 * buttons call whatever delegate is in ChangeTypeCommand or ChangeSubTypeCommand at tap time, so a
 * host can assign these after construction.
 */
using System;
using System.Linq;
using TORVITRO;
using PelraNia.Interfaces;
using System.Collections.Generic;
using static TORVITRO.GGUtils;

namespace PelraNia
{
    /// <summary>
    /// Face filter narrowed by watch list: one checkbox per face list loaded from the zone's
    /// organization.
    /// </summary>
    class SNFilterPage_Faces_Lists : SNFilterPage
    {
        /// <summary>
        /// Raised through SafeCall when the search-type button is tapped, to switch the filter
        /// type.
        /// </summary>
        public Action ChangeTypeCommand;

        /// <summary>
        /// Raised through SafeCall when the sub-type button is tapped, to switch between face
        /// filter kinds.
        /// </summary>
        public Action ChangeSubTypeCommand;

        /// <summary>
        /// Descending-time radio, checked at construction, which GetFilter maps to PassToFuture
        /// false. It sits in a section hidden when showTime is false, but GetFilter still reads it,
        /// so a hidden sort section keeps its last state.
        /// </summary>
        readonly SNSectionRadioView futureToPass;
        /// <summary>
        /// Ascending-time radio. GetFilter tests it first, so when it reads checked the result is
        /// ascending whatever futureToPass says.
        /// </summary>
        readonly SNSectionRadioView passToFuture;

        /// <summary>
        /// Starts empty. The async loader in the constructor fills it with one checkbox row per
        /// face list. It sits between the lists header and a divider line, so loaded rows appear in
        /// that slot.
        /// </summary>
        readonly SNNewSectionBody listsHolder;
        /// <summary>
        /// Maps a face list id to its checkbox. GetFilter reads the ticked keys from it and Clear
        /// unticks its values, so a row that is not reachable through this map is ignored by both.
        /// </summary>
        readonly Dictionary<String, SNSectionCheckboxView> checkboxes = new Dictionary<String, SNSectionCheckboxView>();

        /// <summary>
        /// The view tree is built in one array passed to AddRange. The field assignments inside the
        /// initializers run while the array is evaluated, so listsHolder and both radios are set
        /// before the loader below starts.
        /// </summary>
        public SNFilterPage_Faces_Lists(Boolean showTime, ISNZone zone)
        {
            SubViews.AddRange(new GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),

                new SNNewSectionBody
                  {
                        SubViews ={
                            new SNSectionButtonView(L.Filter.Faces){
                                 // The lambda reads ChangeTypeCommand when the button is tapped,
                                 // not when it is built, so a delegate assigned after the
                                 // constructor is the one that gets called.
                                 OnAction = ()=> SafeCall(ChangeTypeCommand),
                                 },
                        }
                  },

                new SNNewSectionBody
                 {
                     SubViews =
                     {
                            new SNSectionButtonView(L.Filter.Lists)
                                  {
                                    // Same late binding as the search-type button, here for
                                    // ChangeSubTypeCommand on the Lists button.
                                    OnAction = ()=> SafeCall(ChangeSubTypeCommand),
                                  },
                           new SNNewSectionLine(250f, 1f),
                     }
                 },
                 new SNNewSectionHeader(L.Filter.Lists),
                 listsHolder = new SNNewSectionBody(),
                 new SNNewSectionLine(250f, 1f),
                 new SNNewSectionHeader(L.Filter.Sorting)
                             {
                                IsVisible = showTime
                             },

                 new SNNewSectionBody
                     {
                         IsVisible = showTime,
                         SubViews =
                         {
                            (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, true)),
                            (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                         }
                     },
                  new SNNewSectionLine(250f, 1f),
            });

            // Lists have to be loaded, not generated

            DoNotAwait(Async(async () =>
            {
                // Runs after the constructor returns, so GetFilter and Clear may see an empty or
                // partial checkbox set until this completes.
                IList<SNFaceListInfo> lists = await zone.Organization.GetFaceListsAsync();

                // Rows appear in the order the service returns the lists.
                foreach (SNFaceListInfo list in lists)
                {
                    // Keyed by list id; a repeated id overwrites the dictionary entry but still
                    // adds a second row, leaving the first row outside GetFilter and Clear.
                    listsHolder.SubViews.Add(checkboxes[list.Id] = new SNSectionCheckboxView(list.Name, false));
                }
            }));
        }

        /// <summary>
        /// Sends ChangeTypeCommand through SafeCall, the same call the search-type button's action
        /// makes on tap.
        /// </summary>
        void OnSearchTypeTapped()
        {
            SafeCall(ChangeTypeCommand);
        }

        /// <summary>
        /// Example: lists A, B and C are loaded, only B is ticked and ascending is chosen. The
        /// result holds FaceListIds [B], Topics null and PassToFuture true. With nothing ticked it
        /// holds A, B and C. With nothing loaded yet it holds an empty id list and the three face
        /// topics.
        /// </summary>
        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            // The filter is rebuilt for the single channel of the source; other fields of the
            // source are not carried over.
            SNEventFilter result = new SNEventFilter(source.Count, source.Zone, new ISNChannel[] { source.Channel });

            // Ascending wins if both radios read checked; if neither does, the result is
            // ascending, the same as choosing ascending explicitly.
            if (passToFuture.Checked)
                result.PassToFuture = true;
            else
                if (futureToPass.Checked)
                    result.PassToFuture = false;
                else
                    // Этого не должно быть
                    result.PassToFuture = true;

            // Topics is cleared first so that a list-based filter carries no topic restriction
            // unless the fallback below sets one.
            result.Topics = null;

            // Collects the ids of ticked rows. Their order follows dictionary enumeration, which
            // is not guaranteed to match the on-screen row order.
            result.FaceListIds = checkboxes
                                   .Where(it => it.Value.Checked)
                                   .Select(it => it.Key)
                                   .ToList();

            // No list ticked means no narrowing by the user: every list loaded for the zone is
            // sent instead, so the request still covers all watch lists.
            if (result.FaceListIds.Count == 0)
                result.FaceListIds = checkboxes
                                       .Select(it => it.Key)
                                       .ToList();

            // Still empty only when the zone returned no lists or the load has not finished yet;
            // the filter then falls back to face topics so the request is not left with neither
            // lists nor topics.
            if (result.FaceListIds.Count == 0)
                result.Topics = new List<string>
                                    {
                                        "FaceDetected",
                                        "FaceInList",
                                        "FaceMatched",
                                    };

            // A new filter object is returned on every call, and the source passed in is only
            // read.
            return result;
        }

        /// <summary>
        /// Restores descending time order and unticks every loaded list; lists loaded after this
        /// call start unticked anyway.
        /// </summary>
        public override void Clear()
        {
            // Descending time is also the constructed default, so a cleared page and a fresh page
            // give the same sort direction.
            futureToPass.Checked = true;
            passToFuture.Checked = false;

            // Iterates the id map rather than listsHolder's rows, so only rows reachable by id are
            // reset.
            foreach (SNSectionCheckboxView view in checkboxes.Values)
                view.Checked = false;
        }
    }

    /// <summary>
    /// Payment-terminal filter: one checkbox per known topic that at least one of the given
    /// channels reports.
    /// </summary>
    class SNFilterPage_PaymentSystem : SNFilterPage
    {
        /// <summary>
        /// Called through SafeCall when the payment-system button is tapped. It is read at tap
        /// time, so it may be assigned after construction. This page has no sub-type command.
        /// </summary>
        public Action ChangeTypeCommand;
        /// <summary>
        /// Also the display order of checkboxes and the full set sent when nothing is ticked.
        /// </summary>
        public static String[] TopicsList = new[]
                                {
                                    "BerlioSaleCheck",
                                    "BerlioReturnCheck",
                                    "BerlioCancelCheck",
                                    "BerlioTOCheck",
                                    "BerlioLNRCheck",
                                    "BerlioVRCheck",
                                    "BerlioDeleteGoods",
                                    "BerlioChangeQuantity",
                                    "BerlioCashInOut",
                                    "BerlioXReport",
                                    "BerlioZReport",
                                };

        /// <summary>
        /// Descending-time radio, checked initially. Outside the assert GetFilter never reads it,
        /// because PassToFuture is copied from passToFuture alone.
        /// </summary>
        readonly SNSectionRadioView futureToPass;
        /// <summary>
        /// Ascending-time radio. Its Checked value becomes PassToFuture unchanged.
        /// </summary>
        readonly SNSectionRadioView passToFuture;

        /// <summary>
        /// Receives the topic checkboxes from the loop at the end of the constructor, after the
        /// whole view tree has been added.
        /// </summary>
        readonly SNNewSectionBody topicsHolder;
        /// <summary>
        /// Maps a raw topic name to its checkbox. Only topics that are in TopicsList and reported
        /// by at least one channel get an entry, and the set is fixed once the constructor ends.
        /// </summary>
        readonly Dictionary<String, SNSectionCheckboxView> topicsCheckboxes = new Dictionary<String, SNSectionCheckboxView>();

        /// <summary>
        /// The channels decide only which topic rows exist. GetFilter later builds its request from
        /// source.Channel, not from this array.
        /// </summary>
        public SNFilterPage_PaymentSystem(Boolean showTime, ISNChannel[] channels)
        {
            // The assignments inside the array run before AddRange, so topicsHolder already exists
            // when the loop below adds rows to it.
            SubViews.AddRange(new GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),

                new SNNewSectionBody
                  {
                        SubViews ={
                            new SNSectionButtonView(L.Filter.PaymentSystem){
                                 // Reads ChangeTypeCommand at tap time, so a delegate set after
                                 // construction is the one invoked.
                                 OnAction = ()=> SafeCall(ChangeTypeCommand),
                                 },
                                   new SNNewSectionLine(250f, 1f),
                        }
                    },
                new SNNewSectionHeader("BELNEVIO"),

                    topicsHolder = new SNNewSectionBody
             (),

           new SNNewSectionHeader(L.Filter.Sorting)
                        {
                            IsVisible = showTime
                        },

                    new SNNewSectionBody
                    {
                          IsVisible = showTime,
                         SubViews =
                         {
                            (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, true)),
                            (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                            new SNNewSectionLine(250f, 1f),
                         }
                    },
           
            });

            // Throws if channels is empty; the first channel's zone supplies the localized names
            // for every topic.
            ISNZone zone = channels.First().Zone;

            // Union of topics over all channels, duplicates removed, so a topic appears once if
            // any channel has it.
            List<String> available = channels.SelectMany(it => it.Topics).Distinct().ToList();

            // Topics a channel reports but missing from TopicsList are never shown.
            foreach (String topic in TopicsList.Where(it=>available.Contains(it)))
            {
                // Example: channels that report BerlioXReport and BerlioSaleCheck yield two rows,
                // with the sale check first because the loop walks TopicsList order. The row shows
                // the zone's localized name, while the dictionary key stays the raw topic string
                // that GetFilter sends.
                topicsHolder.SubViews.Add(topicsCheckboxes[topic] = new SNSectionCheckboxView(zone.GetLocalizedTopicName(topic), false));
            }

        }

        /// <summary>
        /// Same SafeCall path as the payment-system button's action.
        /// </summary>
        void OnSearchTypeTapped()
        {
            SafeCall(ChangeTypeCommand);
        }

        /// <summary>
        /// Example: BerlioZReport ticked with ascending chosen gives Topics [BerlioZReport] and
        /// PassToFuture true. Nothing ticked gives all eleven TopicsList entries in array order.
        /// </summary>
        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            // The two radios must be in opposite states; GetFilter reads only the ascending one.
            GGDebug.Assert(passToFuture.Checked != futureToPass.Checked, null);

            // Only count, zone and the source's single channel are carried into the new filter.
            SNEventFilter result = new SNEventFilter(source.Count, source.Zone, new ISNChannel[] { source.Channel });

            result.PassToFuture = passToFuture.Checked;
            // ToList builds a new list on each call, so ticking rows afterwards does not change a
            // filter that was already returned.
            result.Topics = topicsCheckboxes
                               .Where(it => it.Value.Checked)
                               .Select(it => it.Key)
                               .ToList();

            // No ticked topic means all known payment topics, including ones no channel reports.
            if (result.Topics.Count == 0)
                result.Topics = TopicsList.ToList();

            return result;
        }

        public override void Clear()
        {
            // Restores the constructed sort order, descending checked and ascending unchecked,
            // which also satisfies the assert in GetFilter.
            futureToPass.Checked = true;
            passToFuture.Checked = false;


            // Every topic row is in the dictionary, so all of them end unticked. The set of rows
            // itself does not change.
            foreach (SNSectionCheckboxView view in topicsCheckboxes.Values)
                view.Checked = false;
        }
    }

    /// <summary>
    /// Motion filter by object type: human, vehicle and unknown.
    /// </summary>
    class SNFilterPage_Motion : SNFilterPage
    {
        /// <summary>
        /// Invoked through SafeCall by the motion button at tap time. This page has no sub-type
        /// command.
        /// </summary>
        public Action ChangeTypeCommand;

        /// <summary>
        /// Sort radios. PassToFuture copies passToFuture, and futureToPass is read only in the
        /// assert.
        /// </summary>
        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;
        /// <summary>
        /// The three object-type checkboxes start unticked. GetFilter maps them one to one onto
        /// ObjectsTypes Human, Vehicle and Unknown.
        /// </summary>
        readonly SNSectionCheckboxView isHumanType;
        readonly SNSectionCheckboxView isVehicleType;
        readonly SNSectionCheckboxView isUndefinedType;

        /// <summary>
        /// Builds the page once. Unlike the list and payment pages, nothing here is loaded or
        /// derived from a zone or channel.
        /// </summary>
        public SNFilterPage_Motion(Boolean showTime)
        {
            SubViews.AddRange(new GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),

                new SNNewSectionBody
                    {
                        SubViews ={
                            new SNSectionButtonView(L.Filter.Motion)
                                  {
                                    OnAction = ()=> SafeCall(ChangeTypeCommand),
                                  },
                                  new SNNewSectionLine(250f, 1f),
                        }
                    },
                new SNNewSectionHeader(L.Filter.ObjectTypes),

                new SNNewSectionBody
                    {
                        SubViews =
                        {
                            (isHumanType = new SNSectionCheckboxView(L.Filter.Human, false)),
                            (isVehicleType = new SNSectionCheckboxView(L.Filter.Vehicle, false)),
                            (isUndefinedType = new SNSectionCheckboxView(L.Filter.Unknown, false)),
                            new SNNewSectionLine(250f, 1f),
                        }
                    },

                new SNNewSectionHeader(L.Filter.Sorting)
                             {
                                IsVisible = showTime
                             },

                 new SNNewSectionBody
                     {
                         IsVisible = showTime,
                         SubViews =
                         {
                            (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, true)),
                            (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                            new SNNewSectionLine(250f, 1f),
                         }
                     },
               
                });
        }

        void OnSearchTypeTapped()
        {
            SafeCall(ChangeTypeCommand);
        }

        /// <summary>
        /// Example: vehicle ticked alone gives Objects [Vehicle]. Human and unknown ticked give
        /// [Human, Unknown]. Nothing ticked gives [Human, Vehicle, Unknown].
        /// </summary>
        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            // Checks that the two sort radios disagree, because only passToFuture decides the
            // direction below.
            GGDebug.Assert(passToFuture.Checked != futureToPass.Checked, null);

            SNEventFilter result = new SNEventFilter(source.Count, source.Zone, new ISNChannel[] { source.Channel });

            result.PassToFuture = passToFuture.Checked;

            // A new list on each call, filled by one of the two branches that follow.
            result.Objects = new List<SNEventFilter.ObjectsTypes>();

            // Ticking none is treated like ticking all three, so the list sent is never empty.
            if (isHumanType.Checked || isVehicleType.Checked || isUndefinedType.Checked)
            {
                if (isHumanType.Checked)
                    result.Objects.Add(SNEventFilter.ObjectsTypes.Human);
                if (isVehicleType.Checked)
                    result.Objects.Add(SNEventFilter.ObjectsTypes.Vehicle);
                if (isUndefinedType.Checked)
                    result.Objects.Add(SNEventFilter.ObjectsTypes.Unknown);
            }
            else
            {
                // Same order as the ticked branch: human, vehicle, unknown.
                result.Objects.Add(SNEventFilter.ObjectsTypes.Human);
                result.Objects.Add(SNEventFilter.ObjectsTypes.Vehicle);
                result.Objects.Add(SNEventFilter.ObjectsTypes.Unknown);
            }

            return result;
        }

        /// <summary>
        /// Returns to the constructed state: descending time with no object type ticked, which
        /// GetFilter reads as all three types.
        /// </summary>
        public override void Clear()
        {
            futureToPass.Checked = true;
            passToFuture.Checked = false;
            isHumanType.Checked = false;
            isVehicleType.Checked = false;
            isUndefinedType.Checked = false;
        }
    }

    /// <summary>
    /// Face filter for all face events, with no sub-choices beyond sort order.
    /// </summary>
    class SNFilterPage_Faces : SNFilterPage
    {
        /// <summary>
        /// Not read by this page's GetFilter, which sends a fixed pair of topics.
        /// </summary>
        public static String[] TopicsList = new[]
                                {
                                    "FaceDetected",
                                    "FaceInList",
                                    "FacelessMotion",
                                    "FaceNotDetected",
                                    "FaceNotIdentified",
                                    "FaceMatched",
                                    "FaceNotMatched",
                                };

        /// <summary>
        /// Read at tap time by the Faces button's action and passed to SafeCall.
        /// </summary>
        public Action ChangeTypeCommand;

        /// <summary>
        /// Read at tap time by the sub-type button labelled with L.Filter.AllTypes.
        /// </summary>
        public Action ChangeSubTypeCommand;

        /// <summary>
        /// Sort radios with descending time checked first. When showTime is false they are hidden,
        /// but GetFilter still reads passToFuture.
        /// </summary>
        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;

        /// <summary>
        /// Only the two radios hold state, so the sort direction is the only input this page gives
        /// to GetFilter.
        /// </summary>
        public SNFilterPage_Faces(Boolean showTime)
        {
            SubViews.AddRange(new GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),

                new SNNewSectionBody
                  {
                        SubViews ={
                            new SNSectionButtonView(L.Filter.Faces){
                                 OnAction = ()=> SafeCall(ChangeTypeCommand),
                                 },
                        }
                  },

                new SNNewSectionBody
                 {
                     SubViews =
                     {
                            new SNSectionButtonView(L.Filter.AllTypes)
                                  {
                                    OnAction = ()=> SafeCall(ChangeSubTypeCommand),
                                  },
                           new SNNewSectionLine(250f, 1f),
                     }
                 },

                 new SNNewSectionFooter(L.Filter.Faces_footer_message),
                 new SNNewSectionHeader(L.Filter.Sorting)
                             {
                                IsVisible = showTime
                             },

                 new SNNewSectionBody
                     {
                         IsVisible = showTime,
                         SubViews =
                         {
                            (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, true)),
                            (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                             new SNNewSectionLine(250f, 1f),
                         }
                     },

            });
        }

        /// <summary>
        /// Same SafeCall path as the Faces button.
        /// </summary>
        void OnSearchTypeTapped()
        {
            SafeCall(ChangeTypeCommand);
        }

        /// <summary>
        /// Example: ascending chosen gives PassToFuture true and Topics [FaceDetected, FaceInList].
        /// The other five TopicsList entries are never sent from this method.
        /// </summary>
        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            GGDebug.Assert(passToFuture.Checked != futureToPass.Checked, null);

            SNEventFilter result = new SNEventFilter(source.Count, source.Zone, new ISNChannel[] { source.Channel });

            result.PassToFuture = passToFuture.Checked;
            // Only these two topics are requested whatever the page shows.
            result.Topics = new List<String>
                                {
                                    "FaceDetected",
                                    "FaceInList",
                                };

            return result;
        }

        /// <summary>
        /// The two sort radios are the only controls on this page that Clear resets.
        /// </summary>
        public override void Clear()
        {
            futureToPass.Checked = true;
            passToFuture.Checked = false;
        }
    }

    /// <summary>
    /// Face filter by features; the similarity slider and the sex, glasses, race and age checkboxes
    /// are not stored in fields and do not reach GetFilter.
    /// </summary>
    class SNFilterPage_Faces_Features : SNFilterPage
    {
        /// <summary>
        /// Read at tap time by the Faces button and invoked through SafeCall.
        /// </summary>
        public Action ChangeTypeCommand;

        /// <summary>
        /// Read at tap time by the Features sub-type button and invoked through SafeCall.
        /// </summary>
        public Action ChangeSubTypeCommand;

        /// <summary>
        /// Similarity radio, checked at construction. GetFilter tests it last and maps it to
        /// PassToFuture true.
        /// </summary>
        readonly SNSectionRadioView bySimilarityDesc;
        /// <summary>
        /// Both time radios start unchecked on this page, so the default sort comes from
        /// bySimilarityDesc.
        /// </summary>
        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;


/// <summary>
/// The sex, glasses, race and age sections get their labels from Localization.T with a filter
/// context, not from the L.Filter strings used elsewhere, and their keys stand exactly as written.
/// </summary>
public SNFilterPage_Faces_Features(Boolean showTime)
        {
            SubViews.AddRange(new GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),

                new SNNewSectionBody
                  {
                        SubViews ={
                            new SNSectionButtonView(L.Filter.Faces){
                                 // Late-bound like every other type button: the field is read when
                                 // the tap happens.
                                 OnAction = ()=> SafeCall(ChangeTypeCommand),
                                }
                        }
                  },

                new SNNewSectionBody
                 {
                     SubViews =
                     {
                            new SNSectionButtonView(L.Filter.Features)
                                  {
                                    OnAction = ()=> SafeCall(ChangeSubTypeCommand),
                                  },
                           new SNNewSectionLine(250f, 1f),
                     }
                 },

                 new SNNewSectionHeader(L.Filter.Sorting)
                             {
                                IsVisible = showTime
                             },

                 new SNNewSectionBody
                     {
                         IsVisible = showTime,
                         SubViews =
                         {
                             (bySimilarityDesc = new SNSectionRadioView(L.Filter.ByDescendingSimilarity, true)),
                             (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, false)),
                            (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                             new SNNewSectionLine(250f, 1f),
                         }
                     },

                 new SNNewSectionHeader(L.Filter.Similarity),

                    new SNNewSectionSlider(),

                    new SNNewSectionHeader(Localization.T("SEX", "filter")),
                    new SNNewSectionBody
                    {
                        SubViews =
                        {
                            new SNSectionCheckboxView(Localization.T("Male", "filter"), true),
                            new SNSectionCheckboxView(Localization.T("Famale", "filter"), false),
                            new SNNewSectionLine(250f, 1f),
                        }
                    },
                      new SNNewSectionHeader(Localization.T("GLASSES", "filter")),
                    new SNNewSectionBody
                    {
                        SubViews =
                        {
                            new SNSectionCheckboxView(Localization.T("Black", "filter"), true),
                            new SNSectionCheckboxView(Localization.T("Transparent", "filter"), false),
                            new SNNewSectionLine(250f, 1f),
                        }
                    },
                      new SNNewSectionHeader(Localization.T("RACE", "filter")),
                    new SNNewSectionBody
                    {
                        SubViews =
                        {
                            new SNSectionCheckboxView(Localization.T("European", "filter"), true),
                              new SNSectionCheckboxView(Localization.T("Asiat", "filter"), false),
                            new SNSectionCheckboxView(Localization.T("Negroid", "filter"), false),
                            new SNNewSectionLine(250f, 1f),
                        }
                    },
                      new SNNewSectionHeader(Localization.T("AGE", "filter")),
                    new SNNewSectionBody
                    {
                        SubViews =
                        {
                            new SNSectionCheckboxView(Localization.T("Kid", "filter"), false),
                              new SNSectionCheckboxView(Localization.T("Young", "filter"), false),
                            new SNSectionCheckboxView(Localization.T("Avegare", "filter"), true),
                              new SNSectionCheckboxView(Localization.T("Old", "filter"), false),
                            new SNNewSectionLine(250f, 1f),
                        }
                    },

            });
        }

        void OnSearchTypeTapped()
        {
            SafeCall(ChangeTypeCommand);
        }

        /// <summary>
        /// Example: a fresh page has only similarity checked, so PassToFuture is true. After Clear,
        /// futureToPass is checked and is tested before similarity, so the result becomes false.
        /// </summary>
        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            

            // Same copy of count, zone and one channel as on every other page.
            SNEventFilter result = new SNEventFilter(source.Count, source.Zone, new ISNChannel[] { source.Channel });

            // With similarity order chosen the result is ascending; if no radio is checked
            // PassToFuture keeps the value SNEventFilter starts with.
            if (passToFuture.Checked)
                result.PassToFuture = true;
            else
                if (futureToPass.Checked)
                    result.PassToFuture = false;
                else
                    if (bySimilarityDesc.Checked)
                    result.PassToFuture = true;

            // Same fixed topic pair as the plain faces page. No slider or checkbox choice changes
            // it.
            result.Topics = new List<String>
                                {
                                    "FaceDetected",
                                    "FaceInList",
                                };

            return result;
        }

        /// <summary>
        /// Sets descending time order but leaves the similarity radio as it is, so its state
        /// decides what the page shows afterwards.
        /// </summary>
        public override void Clear()
        {
            // With futureToPass now checked, GetFilter returns descending order even while
            // bySimilarityDesc stays checked.
            futureToPass.Checked = true;
            passToFuture.Checked = false;
        }
    }

    /// <summary>
    /// Filter over all event types by priority.
    /// </summary>
    class SNFilterPage_AllTypes : SNFilterPage
    {
        /// <summary>
        /// Invoked through SafeCall by the all-types button. This page has no sub-type button.
        /// </summary>
        public Action ChangeTypeCommand;

        /// <summary>
        /// Priority checkboxes, all unticked at first. Each maps to the PriorityTypes value of the
        /// same level, with Low shown as Normal and Middle shown as Elevated.
        /// </summary>
        readonly SNSectionCheckboxView priorityCritical;
        readonly SNSectionCheckboxView priorityHigh;
        readonly SNSectionCheckboxView priorityMiddle;
        readonly SNSectionCheckboxView priorityLow;
        /// <summary>
        /// PassToFuture is copied from this radio, while futureToPass appears only in the assert.
        /// </summary>
        readonly SNSectionRadioView passToFuture;
        readonly SNSectionRadioView futureToPass;

        /// <summary>
        /// Each priority icon's colour comes from SNUtils.GetColor for the matching
        /// SNEventPriority, so the colours follow that mapping rather than values set here.
        /// </summary>
        public SNFilterPage_AllTypes(Boolean showTime)
        {
            SubViews.AddRange(new GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),

                new SNNewSectionBody
                    {
                        SubViews =
                        {
                            new SNSectionButtonView(L.Filter.AllTypes)
                                  {
                                    OnAction = ()=> SafeCall(ChangeTypeCommand),
                                  },
                                  new SNNewSectionLine(250f, 1f),
                        }
                    },

                 new SNNewSectionFooter(L.Filter.AllTypes_footer_message),
                 new SNNewSectionHeader(L.Filter.Sorting)
                             {
                                IsVisible = showTime
                             },

                 new SNNewSectionBody
                     {
                         IsVisible = showTime,
                         SubViews =
                         {
                            (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, true)),
                            (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                             new SNNewSectionLine(250f, 1f),
                         }
                     },

                new SNNewSectionHeader(L.Filter.Priority),

                new SNNewSectionBody
                    {
                        SubViews =
                        {
                            (priorityLow = new SNSectionCheckboxView(L.Filter.Normal, false)
                                           {
                                               Icon = Constants.ic_lens_white_18pt_2x,
                                               IconColor = SNUtils.GetColor(SNEventPriority.Low)
                                           }),
                            (priorityMiddle = new SNSectionCheckboxView(L.Filter.Elevated, false)
                                               {
                                                    Icon = Constants.ic_lens_white_18pt_2x,
                                                    IconColor = SNUtils.GetColor(SNEventPriority.Middle)
                                               }),
                            (priorityHigh = new SNSectionCheckboxView(L.Filter.High, false)
                                             {
                                                 Icon = Constants.ic_lens_white_18pt_2x,
                                                 IconColor = SNUtils.GetColor(SNEventPriority.High)
                                             }),
                            (priorityCritical = new SNSectionCheckboxView(L.Filter.Critical, false)
                                                {
                                                    Icon = Constants.ic_lens_white_18pt_2x,
                                                    IconColor = SNUtils.GetColor(SNEventPriority.Critical)
                                                }),
                            new SNNewSectionLine(250f, 1f),
                        }
                    }
            });
        }

        /// <summary>
        /// Example: High and Low ticked with descending time gives Priority [High, Low] and
        /// PassToFuture false. Ticking all four gives [Critical, High, Middle, Low].
        /// </summary>
        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            // Requires the two sort radios to disagree, since only passToFuture is read below.
            GGDebug.Assert(passToFuture.Checked != futureToPass.Checked, null);

            SNEventFilter result = new SNEventFilter(source.Count, source.Zone, new ISNChannel[] { source.Channel });

            result.PassToFuture = passToFuture.Checked;
            // Stays empty when no priority is ticked, unlike the motion and payment pages, which
            // fill in every value.
            result.Priority = new List<SNEventFilter.PriorityTypes>();

            // Added from critical down to low, the reverse of the on-screen order.
            if (priorityCritical.Checked)
                result.Priority.Add(SNEventFilter.PriorityTypes.Critical);
            if (priorityHigh.Checked)
                result.Priority.Add(SNEventFilter.PriorityTypes.High);
            if (priorityMiddle.Checked)
                result.Priority.Add(SNEventFilter.PriorityTypes.Middle);
            if (priorityLow.Checked)
                result.Priority.Add(SNEventFilter.PriorityTypes.Low);

            return result;
        }

        /// <summary>
        /// Returns to the constructed state: descending time with no priority ticked, which
        /// GetFilter sends as an empty Priority list.
        /// </summary>
        public override void Clear()
        {
            futureToPass.Checked = true;
            passToFuture.Checked = false;

            priorityCritical.Checked = false;
            priorityHigh.Checked = false;
            priorityMiddle.Checked = false;
            priorityLow.Checked = false;
        }
    }

    /// <summary>
    /// Face filter by photo: a camera button, similarity slider and sort order with similarity as
    /// the default.
    /// </summary>
    class SNFilterPage_Faces_Photo : SNFilterPage
    {
        /// <summary>
        /// Read at tap time by the Faces button and invoked through SafeCall.
        /// </summary>
        public Action ChangeTypeCommand;

        /// <summary>
        /// Read at tap time by the Photo sub-type button and invoked through SafeCall.
        /// </summary>
        public Action ChangeSubTypeCommand;

        /// <summary>
        /// Similarity radio, on by default. As on the features page, both time radios start
        /// unchecked.
        /// </summary>
        readonly SNSectionRadioView bySimilarityDesc;
        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;

        /// <summary>
        /// The camera button takes OnTakePhoto as a direct callback, while the type buttons go
        /// through SafeCall.
        /// </summary>
        public SNFilterPage_Faces_Photo(Boolean showTime)
        {
            // Passed as the width of the camera button.
            var buttonWidth = 100f;

            // Views in order: the type buttons, the camera button, the similarity header and
            // slider, then the sort section that showTime can hide.
            SubViews.AddRange(new GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),

                new SNNewSectionBody
                  {
                        SubViews ={
                            new SNSectionButtonView(L.Filter.Faces){
                                 OnAction = ()=> SafeCall(ChangeTypeCommand),
                                }
                        }
                  },

                new SNNewSectionBody
                 {
                     SubViews =
                     {
                            new SNSectionButtonView(L.Filter.Photo)
                                  {
                                    OnAction = ()=> SafeCall(ChangeSubTypeCommand),
                                  },
                           new SNNewSectionLine(250f, 1f),
                     }
                 },

                 new GGImageButtonView(Constants.ic_camera_alt_white_48dp, buttonWidth, 250f, OnTakePhoto)
                    {
                        Margin = new GGThickness(12f, 24f),
                        BackgroundColor = System.Drawing.Color.DarkGray,
                    },

                 new SNNewSectionHeader(L.Filter.Similarity),

                new SNNewSectionSlider(),

                 new SNNewSectionHeader(L.Filter.Sorting)
                             {
                                IsVisible = showTime
                             },

                 new SNNewSectionBody
                     {
                         IsVisible = showTime,
                         SubViews =
                         {
                             (bySimilarityDesc = new SNSectionRadioView(L.Filter.ByDescendingSimilarity, true)),
                             (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, false)),
                            (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                             new SNNewSectionLine(250f, 1f),
                         }
                     },
            });
        }

        void OnTakePhoto()
        {
            // Only starts the capture; nothing shown here links the photo to the filter.
            SNTakePhotoService.TakePhoto();
        }

        /// <summary>
        /// Same SafeCall path as the Faces button's action.
        /// </summary>
        void OnSearchTypeTapped()
        {
            SafeCall(ChangeTypeCommand);
        }

        /// <summary>
        /// Example: a fresh page gives PassToFuture true from the similarity radio. Ascending
        /// chosen gives true, and descending time gives false.
        /// </summary>
        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            SNEventFilter result = new SNEventFilter(source.Count, source.Zone, new ISNChannel[] { source.Channel });

            // Same precedence as the features page: ascending, then descending time, then
            // similarity, which maps to ascending.
            if (passToFuture.Checked)
                result.PassToFuture = true;
            else
                if (futureToPass.Checked)
                    result.PassToFuture = false;
                else
                    if (bySimilarityDesc.Checked)
                    result.PassToFuture = true;

            // The topics are fixed, and the slider value is not read here.
            result.Topics = new List<String>
                                {
                                    "FaceDetected",
                                    "FaceInList",
                                };

            return result;
        }

        /// <summary>
        /// Resets only the two time radios; the similarity radio is left unchanged.
        /// </summary>
        public override void Clear()
        {
            // After this, futureToPass is checked and is tested before similarity, so GetFilter
            // returns descending order.
            futureToPass.Checked = true;
            passToFuture.Checked = false;
        }
    }
}
