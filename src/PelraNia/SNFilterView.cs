/*
 * Builds an event-filter panel with two layers stacked in one grid cell. The main layer holds
 * search text, time-interval options, the current filter page and Reset/Apply buttons. The sub
 * layer temporarily replaces it with a calendar or a type selector. Filter pages are created on
 * first use, added hidden to the scroll stack, and ChangeFilterPage makes exactly one registered
 * page visible. OnChangeType and OnChangeFacesSubType offer pages through SNStringSelectorView,
 * whose selection calls back into ChangeFilterPage. OnApply asks the visible page for a filter
 * built from the source filter, overrides its time range and text, and passes it to
 * ApplyFilterCommand.
 */
using TORVITRO;
using PelraNia.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace PelraNia
{
    /// <summary>
    /// Root grid whose cell 0,0 receives both mainViewContainer and subViewContainer; ShowSubPage
    /// and HideSubPage flip their visibility so only one layer shows at a time.
    /// </summary>
    class SNFilterView : GGGridView
    {
        /// <summary>
        /// Filter the view was opened with; it supplies the zone and channels, and every page's
        /// GetFilter builds its result from it.
        /// </summary>
        readonly SNEventFilter sourceFilter;
        readonly GGView mainViewContainer;
        readonly GGGridView subViewContainer;
        readonly GGTextView subViewTitle;
		readonly SNNewTextInput textInput;
        readonly SNSectionButtonView calendarButton;
		readonly SNSectionRadioView timeLast24Hours;
		readonly SNSectionRadioView timeLastWeek;
		readonly SNSectionRadioView timeAllArchive;
		readonly GGStackView sectionsContainer;
		/// <summary>
		/// Every page created so far, in creation order; ChangeFilterPage and OnApply scan only
		/// this list, so a page must pass through RegisterPage to be selectable.
		/// </summary>
		readonly List<SNFilterPage> filterPages = new List<SNFilterPage>();
		readonly ISNZone zone;
		/// <summary>
		/// Either only the source filter's channel or all channels of the zone; their topics and
		/// modules decide which types OnChangeType offers.
		/// </summary>
		readonly ISNChannel[] channels;
        /// <summary>
        /// Passed to every page and also hides the time-interval section of this view when false.
        /// </summary>
        readonly bool showTime;
        
        /// <summary>
        /// Each page property hands its backing field by ref to GGUtils.CreateSingleton with a
        /// factory that builds the page, wires its commands and registers it; OnClear and
        /// CreateItem read the backing fields directly and skip nulls, so listing or clearing does
        /// not build pages.
        /// </summary>
        SNFilterPage_AllTypes _sectionAllTypes;
        SNFilterPage_AllTypes sectionAllTypes => GGUtils.CreateSingleton(ref _sectionAllTypes, () =>
            RegisterPage(new SNFilterPage_AllTypes(showTime)
            {
                ChangeTypeCommand = OnChangeType
            })
        );

        SNFilterPage_Motion _sectionMotion;
        SNFilterPage_Motion sectionMotion => GGUtils.CreateSingleton(ref _sectionMotion, () =>
            RegisterPage(new SNFilterPage_Motion(showTime)
            {
                ChangeTypeCommand = OnChangeType
            })
        );

        SNFilterPage_PaymentSystem _sectionPaymentSystem;
        SNFilterPage_PaymentSystem sectionPaymentSystem => GGUtils.CreateSingleton(ref _sectionPaymentSystem, () =>
            RegisterPage(new SNFilterPage_PaymentSystem(showTime, channels)
            {
                ChangeTypeCommand = OnChangeType
            })
        );

        SNFilterPage_Faces _sectionFaces;
        SNFilterPage_Faces sectionFaces => GGUtils.CreateSingleton(ref _sectionFaces, () =>
            RegisterPage(new SNFilterPage_Faces(showTime)
            {
                ChangeTypeCommand = OnChangeType,
                ChangeSubTypeCommand = OnChangeFacesSubType
            })
        );

        SNFilterPage_Faces_Photo _sectionFacesPhoto;
		SNFilterPage_Faces_Photo sectionFacesPhoto => GGUtils.CreateSingleton(ref _sectionFacesPhoto, () =>
			RegisterPage(new SNFilterPage_Faces_Photo(showTime)
            {
                ChangeTypeCommand = OnChangeType,
                ChangeSubTypeCommand = OnChangeFacesSubType
            })
        );

        SNFilterPage_Faces_Lists _sectionFacesLists;
        SNFilterPage_Faces_Lists sectionFacesLists => GGUtils.CreateSingleton(ref _sectionFacesLists, () =>
            RegisterPage(new SNFilterPage_Faces_Lists(showTime, zone)
            {
                ChangeTypeCommand = OnChangeType,
                ChangeSubTypeCommand = OnChangeFacesSubType
            })
        );

        SNFilterPage_Faces_Features _sectionFacesFeatures;
		SNFilterPage_Faces_Features sectionFacesFeatures => GGUtils.CreateSingleton(ref _sectionFacesFeatures, () =>
			RegisterPage(new SNFilterPage_Faces_Features(showTime)
            {
                ChangeTypeCommand = OnChangeType,
                ChangeSubTypeCommand = OnChangeFacesSubType
            })
        );

        SNFilterPage_Faces_NoFaceDetected _sectionFacesNotDetected;
        SNFilterPage_Faces_NoFaceDetected sectionFacesNotDetected => GGUtils.CreateSingleton(ref _sectionFacesNotDetected, () =>
            RegisterPage(new SNFilterPage_Faces_NoFaceDetected(showTime)
            {
                ChangeTypeCommand = OnChangeType,
                ChangeSubTypeCommand = OnChangeFacesSubType
            })
        );

		SNFilterPage_Plates _sectionPlates;
		SNFilterPage_Plates sectionPlates => GGUtils.CreateSingleton(ref _sectionPlates, () =>
			RegisterPage(new SNFilterPage_Plates(showTime, zone)
			{
				ChangeTypeCommand = OnChangeType
			})
		);

  		SNFilterPage_VideoDetectors _sectionVideoDetectors;
		SNFilterPage_VideoDetectors sectionVideoDetectors => GGUtils.CreateSingleton(ref _sectionVideoDetectors, () =>
			RegisterPage(new SNFilterPage_VideoDetectors(showTime, channels)
            {
                ChangeTypeCommand = OnChangeType
            })
        );

        SNFilterPage_AudioDetectors _sectionAudioDetectors;
		SNFilterPage_AudioDetectors sectionAudioDetectors => GGUtils.CreateSingleton(ref _sectionAudioDetectors, () =>
			RegisterPage(new SNFilterPage_AudioDetectors(showTime, channels)
            {
                ChangeTypeCommand = OnChangeType
            })
        );

        SNFilterPage_Tampering _sectionTampering;
        SNFilterPage_Tampering sectionTampering => GGUtils.CreateSingleton(ref _sectionTampering, () =>
            RegisterPage(new SNFilterPage_Tampering(showTime, channels)
            {
                ChangeTypeCommand = OnChangeType
            })
        );
        
        SNFilterPage_ExternalSensors _sectionExternalSensors;
		SNFilterPage_ExternalSensors sectionExternalSensors => GGUtils.CreateSingleton(ref _sectionExternalSensors, () =>
			RegisterPage(new SNFilterPage_ExternalSensors(showTime, channels)
            {
                ChangeTypeCommand = OnChangeType
            })
        );

        SNFilterPage_UserEvents _sectionUserEvents;
		SNFilterPage_UserEvents sectionUserEvents => GGUtils.CreateSingleton(ref _sectionUserEvents, () =>
			RegisterPage(new SNFilterPage_UserEvents(showTime, channels)
            {
                ChangeTypeCommand = OnChangeType
            })
        );

        SNFilterPage_SearchInRegion _sectionSearchInRegion;
		/// <summary>
		/// Built for the first channel; it is offered only when the source filter has a channel, so
		/// channels then holds just that one. Its draw-region request is forwarded to
		/// OpenDrawRegionAction through GGUtils.TryInvoke.
		/// </summary>
		SNFilterPage_SearchInRegion sectionSearchInRegion => GGUtils.CreateSingleton(ref _sectionSearchInRegion, () =>
            RegisterPage(new SNFilterPage_SearchInRegion(channels.First(), showTime, it => GGUtils.TryInvoke(OpenDrawRegionAction, it))
            {
                ChangeTypeCommand = OnChangeType,
                ChangeSubTypeCommand = OnChangeFacesSubType
            })
        );

        /// <summary>
        /// Outbound callbacks set by the owner; each is invoked with a null check, so leaving one
        /// unset makes the matching button do nothing.
        /// </summary>
        public Action<SNEventFilter> ApplyFilterCommand;
        public Action CloseViewCommand;
        public Action<Action<SNPostFactumResult>> OpenDrawRegionAction;

        /// <summary>
        /// Custom range shown on calendarButton; OnApply uses it only when none of the three preset
        /// radios is checked.
        /// </summary>
        DateTime calendarDate1;
        DateTime calendarDate2;
        /// <summary>
        /// The single sub page currently placed in subViewContainer, or null when the main layer is
        /// showing.
        /// </summary>
        GGView lastSubView;

        public SNFilterView(SNEventFilter sourceFilter, bool showTime = true) : base(300, 300)
        {
            this.sourceFilter = sourceFilter;
            this.showTime = showTime;

            // Falls back to the channel's zone when the filter names no zone.
            zone = sourceFilter.Zone ?? sourceFilter.Channel.Zone;
            // A channel filter narrows the search to that channel; otherwise every channel in the
            // zone is considered.
            channels = sourceFilter.Channel != null ? new[] { sourceFilter.Channel } : zone.Channels.ToArray();

            var width = Size.Width;
            var height = Size.Height;

            // 56 is the header row of both layers; the main layer's rows are header, a flexible
            // scroll area, a 1-unit separator and a 50-unit button bar.
            var sectionHeaderHeight = 56f;
            var cellSize = 100f;
            var headerColor = Constants.menu_color;

            //params
            Cells.Add(mainViewContainer = new GGGridView(298, 302)
                {
                    RowDefinitions = new GGGridLength[]
                    { 
                        sectionHeaderHeight, 
                        new GGGridLength(1, true), 
                        1f, 
                        50f
                    },
                    Cells =
                    {
                        //header
                        {
                            new GGGridView(cellSize, sectionHeaderHeight)
                            {
                                // Header columns are 50, flexible and 50; the title spans the
                                // first two and the close button in the third invokes
                                // CloseViewCommand.
                                BackgroundColor = headerColor,
                                ColumnDefinitions = new GGGridLength[]
                                {
                                    50f,
                                    new GGGridLength(1, true),
                                    50f,
                                },
                                Cells =
                                {
                                    {
                                        new GGTextView(L.Filter.EventFilter.ToUpper(), cellSize, cellSize)
                                        {
                                            TextColor = Color.White
                                        },
                                        0, 0, 2, 1
                                    },
                                    { 
                                        new GGImageButtonView(Constants.ic_close_white_48dp, cellSize, cellSize, () => CloseViewCommand?.Invoke())
                                        {
                                            TintColor = Constants.main_action_color
                                        }, 2, 0 
                                    },
                                }
                            },0,0
                        },
                        //scroll view
                        {        
                            new GGScrollView
                            {
                                BackgroundColor = Color.FromArgb(0xff, 0xee, 0xee, 0xee),
                                SubViews =
                                {
                                    (sectionsContainer = new GGStackView(GGOrientation.Vertical, 300, 300)
                                    {
                                        Padding = new GGThickness(0, 0, 0, 50),
                                        Spacing = 0,
                                        SubViews =
                                        {
                                            (textInput = new SNNewTextInput(L.Filter.Search)),
                                            new SNNewSectionHeader(L.Filter.TimeInterval) { IsVisible = showTime},
                                            new SNNewSectionBody { IsVisible = showTime,
                                                SubViews =
                                                {
                                                    (calendarButton = new SNSectionButtonView("") { OnAction = OnCalendarOpen }),
                                                    new SNNewSectionLine(250, 1),
                                                    (timeAllArchive = new SNSectionRadioView(L.Filter.EntireArchive, true)),
                                                    (timeLastWeek = new SNSectionRadioView(L.Filter.LastWeek, false)),
                                                    (timeLast24Hours = new SNSectionRadioView(L.Filter.Last24Hours, false)),
                                                    new SNNewSectionLine(250, 1),
                                                }
                                            }
                                        }
                                    })
                                }
                            },0,1
                        },
                        //separator
                        {
                            new SNNewSectionLine(250, 1)
                            {
                                Position = new PointF(0, height - sectionHeaderHeight),
                                AutoresizingMask = Autoresizing.WidthTop
                            }, 0, 2
                        },
                        //apply filter buttons
                        {
                            new GGGridView(298, 302)
                            {
                                // Reset runs OnClear and Apply runs OnApply; neither changes the
                                // view's own visibility.
                                ColumnSpacing = 16,
                                Padding = 8f,
                                BackgroundColor = System.Drawing.Color.White,
                                Cells =
                                {
                                    { 
                                        new GGButtonView(L.Filter.Reset, cellSize, cellSize, () => OnClear())
                                        {
                                            CornerRadius = 4,
                                            TextColor = Constants.menu_color
                                        }, 0, 0 
                                    },
                                    { 
                                        new GGButtonView(L.Filter.Apply, cellSize, cellSize, () => OnApply())
                                        {
                                            CornerRadius = 4,
                                            BackgroundColor = Constants.menu_color,
                                            TextColor = System.Drawing.Color.White
                                        }, 1, 0
                                    },
                                }
                            },0,3
                        },
                    }
                }, 0, 0);

            //sub views
            Cells.Add(subViewContainer = new GGGridView(cellSize, cellSize)
				{
					IsVisible = false,
                    BackgroundColor = Color.FromArgb(0xff, 0xf9, 0xf9, 0xf9),
                    RowDefinitions = new GGGridLength[]
                    { 
                        sectionHeaderHeight, 
                        new GGGridLength(1, true)
                    },
                    Cells =
                    {
                        //header
                        {
                            new GGGridView(cellSize, cellSize)
                            {
                                // The back button calls HideSubPage, which discards the sub page
                                // without applying anything chosen in it.
                                BackgroundColor = headerColor,
                                ColumnDefinitions = new GGGridLength[]
                                {
                                    50f,
                                    new GGGridLength(1, true)
                                },
                                Cells =
                                {
                                    {
                                        new GGImageButtonView(Constants.ic_arrow_back_white_48dp, cellSize, cellSize, HideSubPage)
                                        {
                                            TintColor = Constants.main_action_color
                                        }, 0, 0
                                    },
                                    {
                                        (subViewTitle = new GGTextView("", cellSize, cellSize)
                                        {
                                            TextColor = Color.White
                                        }), 1, 0
                                    },
                                }
                            },0,0
                        },
                    }
                }, 0, 0);

            //init checks section
            var date1 = DateTime.Today.AddDays(-1);
            // Default custom range: from yesterday's midnight to one second before tomorrow's
            // midnight, i.e. yesterday 00:00:00 through today 23:59:59.
            var date2 = DateTime.Today.AddDays(+1).AddSeconds(-1);

            // Sets calendarDate1/2 and the button text; it also unchecks all three radios, which
            // is why the archive option is checked again below.
            OnCalendarApply(date1, date2);

			// Handlers are attached after OnCalendarApply has cleared the radios and before the
			// archive option is checked.
			timeAllArchive.IsCheckedChanged += Time_IsCheckedChanged;
			timeLastWeek.IsCheckedChanged += Time_IsCheckedChanged;
            timeLast24Hours.IsCheckedChanged += Time_IsCheckedChanged;

			timeAllArchive.Checked = true;

            // Reading sectionAllTypes creates and registers the first page, so OnApply has a
            // visible page to read from the start.
            ChangeFilterPage(sectionAllTypes);

            Gestures.Add(new GGGesture());

            // Hiding the panel also dismisses the search field's keyboard.
            IsVisibleChanged += SNFilterView_IsVisibleChanged;
        }

		/// <summary>
		/// Bold calendar text marks that the custom date range is the active choice, which holds
		/// exactly when no preset radio is checked.
		/// </summary>
		void Time_IsCheckedChanged()
		{
			calendarButton.IsTextBold = !timeAllArchive.Checked && !timeLastWeek.Checked && !timeLast24Hours.Checked;
		}

		void SNFilterView_IsVisibleChanged(object sender, EventArgs e)
		{
			if(!IsVisible)
				textInput.TryHideKeyboard();
		}

		/// <summary>
		/// Pages join the scroll stack after the time section and start hidden; ChangeFilterPage
		/// decides which one shows.
		/// </summary>
		T RegisterPage<T>(T page) where T : SNFilterPage
        {
			filterPages.Add(page);
			sectionsContainer.SubViews.Add(page);
            page.IsVisible = false;
            return page;
        }

		/// <summary>
		/// Returns to the main layer and detaches the current sub page so the next ShowSubPage
		/// starts from an empty body.
		/// </summary>
		void HideSubPage()
        {
            mainViewContainer.IsVisible = true;
            subViewContainer.IsVisible = false;

            if (lastSubView != null)
                subViewContainer.SubViews.Remove(lastSubView);
            lastSubView = null;
        }

        /// <summary>
        /// Only one sub page is kept: any previous one is removed before the new page goes into row
        /// 1 under the header.
        /// </summary>
        void ShowSubPage(string title, GGView page)
        {
            mainViewContainer.IsVisible = false;
            subViewContainer.IsVisible = true;
            subViewTitle.Text = title.ToUpper();

			if (lastSubView != null)
                subViewContainer.SubViews.Remove(lastSubView);
            subViewContainer.Cells.Add(lastSubView = page, 0, 1);
        }

        /// <summary>
        /// The calendar opens on the current custom range, and its ApplyCommand routes back to
        /// OnCalendarApply.
        /// </summary>
        void OnCalendarOpen()
        {
            ShowSubPage(L.Filter.Calendar, new SNCalendarView(calendarDate1, calendarDate2) { ApplyCommand = OnCalendarApply } );
        }

        /// <summary>
        /// Choosing dates closes the calendar, stores the range and unchecks all presets, which
        /// makes the custom range the one OnApply uses.
        /// </summary>
        void OnCalendarApply(DateTime date1, DateTime date2)
        {
            HideSubPage();

            calendarDate1 = date1;
            calendarDate2 = date2;
            calendarButton.Text = $"{calendarDate1.ToHipsterWeekDayMonthString()} - {calendarDate2.ToHipsterWeekDayMonthString()}";

			timeAllArchive.Checked = false;
			timeLastWeek.Checked = false;
			timeLast24Hours.Checked = false;
		}

		/// <summary>
		/// Restores the same state the constructor sets up: empty text, the default custom range,
		/// the all-types page and the archive option checked.
		/// </summary>
		void OnClear()
		{
			textInput.Text = "";

			var date1 = DateTime.Today.AddDays(-1);
			var date2 = DateTime.Today.AddDays(+1).AddSeconds(-1);

			OnCalendarApply(date1, date2);
			ChangeFilterPage(sectionAllTypes);

			timeAllArchive.Checked = true;
			timeLastWeek.Checked = false;
			timeLast24Hours.Checked = false;

			// Only pages already created are cleared; the list names all fifteen backing fields,
			// so a newly added page type must be added here too.
			new SNFilterPage[] { _sectionFaces, _sectionMotion, _sectionPlates, _sectionAllTypes, 
                _sectionTampering, _sectionUserEvents, _sectionFacesLists, _sectionFacesPhoto, 
                _sectionFacesFeatures, _sectionPaymentSystem, _sectionAudioDetectors, _sectionVideoDetectors, 
                _sectionExternalSensors, _sectionFacesNotDetected, _sectionSearchInRegion }
            .Where(it => it != null)
            .ToList()
            .ForEach(it => it.Clear());
		}

        /// <summary>
        /// Overload used by the selectors: the getter runs only on selection, so a page is built
        /// the first time its type is picked.
        /// </summary>
        void ChangeFilterPage(Func<SNFilterPage> filterPage)
        {
            ChangeFilterPage(filterPage());
        }

        /// <summary>
        /// Closes any selector first; the search field is hidden for region search, and every
        /// registered page is hidden except the chosen one.
        /// </summary>
        void ChangeFilterPage(SNFilterPage filterPage)
        {
            HideSubPage();
            
			textInput.IsVisible = !(filterPage is SNFilterPage_SearchInRegion);

            foreach (var it in filterPages)
                it.IsVisible = it == filterPage;
        }

		/// <summary>
		/// The first visible page builds the filter; ChangeFilterPage keeps only one visible, so
		/// this is the selected page.
		/// </summary>
		void OnApply()
		{
			var res = filterPages.First(it => it.IsVisible).GetFilter(sourceFilter);

			// Presets win in the order archive, last week, last 24 hours; the custom calendar
			// range applies only when none is checked.
			if (timeAllArchive.Checked)
			{
				res.Since = null;
				// Entire archive: no lower bound, upper bound at the current UTC time.
				res.Until = DateTime.UtcNow;
			}
			else if (timeLastWeek.Checked)
			{
				// Last week starts at local midnight seven days back and has no upper bound.
				res.Since = DateTime.Today.AddDays(-7);
				res.Until = null;
			}
			else if (timeLast24Hours.Checked)
			{
				// Last 24 hours counts back from the current UTC time, with no upper bound.
				res.Since = DateTime.UtcNow.AddHours(-24);
				res.Until = null;
			}
			else
			{
				res.Since = calendarDate1;
				res.Until = calendarDate2;
			}

			res.Text = textInput.Text;

			ApplyFilterCommand?.Invoke(res);
		}

        /// <summary>
        /// Produces a selector row: title, whether any of the given pages exists and is visible
        /// (shown as checked), and the getter to run on selection.
        /// </summary>
        Tuple<string, bool, Func<SNFilterPage>> CreateItem(string title, Func<SNFilterPage> getter, params SNFilterPage[] pages)
        {
			var hasState = pages.Any(it => it != null && it.IsVisible);
			return new Tuple<string, bool, Func<SNFilterPage>>(title, hasState, getter);
        }

        /// <summary>
        /// True when at least one page topic is among the available topics; an empty pageTopics
        /// gives false.
        /// </summary>
        internal static bool IsAvailableFor(IEnumerable<string> pageTopics, HashSet<string> availableTopics)
        {
            return pageTopics.Any(it => availableTopics.Contains(it));
        }

        /// <summary>
        /// Collects all topics and modules across the channels, then offers All types first and
        /// adds every other type only when the channels support it. For example, if no channel
        /// topic appears in SNFilterPage_Plates.TopicsList, the licence-plate entry is left out.
        /// </summary>
        void OnChangeType()
        {
            var availableChannelTypes = new HashSet<string>(channels.SelectMany(it => it.Topics).Distinct());
            var availableObbevioServerModules = new HashSet<string>(channels.SelectMany(it => it.GetModules()).Distinct());

            var list = new List<Tuple<string, bool, Func<SNFilterPage>>>
            {
                CreateItem(L.Filter.AllTypes, () => sectionAllTypes, _sectionAllTypes),
            };

            // Motion depends on a server module being present on some channel, not on channel
            // topics.
            if (availableObbevioServerModules.Contains("Kpx.Vellevio.Outdoor"))
				list.Add(CreateItem(L.Filter.Motion, () => sectionMotion, _sectionMotion));

			// The faces entry is checked when the faces page or any of its sub pages is the
			// visible one.
			if (IsAvailableFor(SNFilterPage_Faces.TopicsList, availableChannelTypes))
                list.Add(CreateItem(L.Filter.Faces, () => sectionFaces, _sectionFaces, _sectionFacesFeatures, _sectionFacesPhoto, _sectionFacesLists, _sectionFacesNotDetected));

			if (IsAvailableFor(SNFilterPage_Plates.TopicsList, availableChannelTypes))
                list.Add(CreateItem(L.Filter.LicensePlates, () => sectionPlates, _sectionPlates));

			if (IsAvailableFor(SNFilterPage_VideoDetectors.TopicsList, availableChannelTypes))
                list.Add(CreateItem(L.Filter.VideoDetectors, () => sectionVideoDetectors, _sectionVideoDetectors));

			if (IsAvailableFor(SNFilterPage_AudioDetectors.TopicsList, availableChannelTypes))
                list.Add(CreateItem(L.Filter.AudioDetectors, () => sectionAudioDetectors, _sectionAudioDetectors));

			if (IsAvailableFor(SNFilterPage_Tampering.TopicsList, availableChannelTypes))
				list.Add(CreateItem(L.Filter.Tampering, () => sectionTampering, _sectionTampering));

            if (IsAvailableFor(SNFilterPage_PaymentSystem.TopicsList, availableChannelTypes))
				list.Add(CreateItem(L.Filter.PaymentSystem, () => sectionPaymentSystem, _sectionPaymentSystem));

            if (IsAvailableFor(SNFilterPage_ExternalSensors.TopicsList, availableChannelTypes))
                list.Add(CreateItem(L.Filter.ExternalSensors, () => sectionExternalSensors, _sectionExternalSensors));

            if (IsAvailableFor(SNFilterPage_UserEvents.TopicsList, availableChannelTypes))
                list.Add(CreateItem(L.Filter.UserEvents, () => sectionUserEvents, _sectionUserEvents));

			// Region search needs a single source channel, matching the channels.First() used to
			// build that page.
			if (sourceFilter.Channel != null)
				list.Add(CreateItem(L.Filter.SearchInRegion, () => sectionSearchInRegion, _sectionSearchInRegion));

			// The type list opens as a sub page; picking an entry passes its getter to
			// ChangeFilterPage, which also closes the list.
			ShowSubPage(L.Filter.Types, new SNStringSelectorView<Func<SNFilterPage>>(list.ToArray(), ChangeFilterPage));
        }        

		/// <summary>
		/// Faces sub-type list with three entries; each row is checked when its own page is the
		/// visible one.
		/// </summary>
		void OnChangeFacesSubType()
		{
			ShowSubPage(L.Filter.Types, new SNStringSelectorView<Func<SNFilterPage>>(new[]
			{
				CreateItem(L.Filter.AllTypes, () => sectionFaces, _sectionFaces),
				CreateItem(L.Filter.Lists, () => sectionFacesLists, _sectionFacesLists),
                CreateItem(L.Filter.NoFaceDetected, () => sectionFacesNotDetected, _sectionFacesNotDetected),
			}, ChangeFilterPage));
		}
    }

    /// <summary>
    /// Scrollable list of checkbox rows built from (title, checked, value) tuples; choosing a row
    /// hands its value to onSelect.
    /// </summary>
    class SNStringSelectorView<T> : GGView
    {
        readonly GGStackView itemsContainer;

        public SNStringSelectorView(Tuple<string, bool, T>[] source, Action<T> onSelect) : base(300, 300)
		{
			GGDebug.Trace();

			var width = Size.Width;
			var height = Size.Height;

			SubViews.AddRange(new GGView[]
			{
				//scroll view
				new GGScrollView(width, height)
				{
					Position = new PointF(0, 0), 
                    AutoresizingMask = Autoresizing.WidthHeight,
					SubViews =
					{
						new GGStackView(GGOrientation.Vertical, width, height)
						{
							SubViews =
							{
								(itemsContainer = new GGStackView(GGOrientation.Vertical, width, height)
								{
									BackgroundColor = Color.White,
								}),
                                new SNNewSectionLine(250, 1)
							},
							Padding = new GGThickness(0, 0, 0, 16)
						}
					}
				}
			});

			// Each row's checkbox callback ignores the boolean it receives and always forwards
			// that row's Item3 to onSelect.
			itemsContainer.SubViews.AddRange(source.Select(it => new SNSectionCheckboxView(it.Item1, it.Item2, yes => onSelect(it.Item3))).ToList());
        }
    }
}
