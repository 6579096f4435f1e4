/*
 * A date-and-time range picker. Two consecutive month grids let the user tap a start day and an
 * end day, two time spinners set the clock times, and Apply passes the combined range to
 * ApplyCommand. Day taps from either MonthView go to ChangeDate, which updates the shared
 * startDate/endDate pair, the header texts and the highlighted range in both grids. OnReset seeds
 * that state: it forces a single selected day, extends it to the end day, picks the two months to
 * show and loads the spinners. OnApply joins the selected days with the spinner times.
 */
using System;
using System.Drawing;
using System.Linq;

namespace PelraNia
{
    class SNCalendarView : TORVITRO.GGGridView
    {
        /// <summary>
        /// Both month grids get the same range from every ChangeDate call, so a range that crosses
        /// the month boundary is highlighted in each grid.
        /// </summary>
        readonly MonthView month1;
        readonly MonthView month2;
        readonly MonthNameView monthName2;
        readonly MonthNameView monthName1;
        readonly TimeView startTimeView;
        readonly TimeView endTimeView;
        readonly TORVITRO.GGTextView endDateText;
        readonly TORVITRO.GGTextView startDateText;

        /// <summary>
        /// The selected days. ChangeDate keeps startDate never after endDate. Their time parts are
        /// midnight and are ignored by OnApply, which takes the times from the spinners.
        /// </summary>
        DateTime startDate;
        DateTime endDate;

        /// <summary>
        /// Receives the chosen range as local start and end instants when Apply is tapped.
        /// </summary>
        public Action<DateTime, DateTime> ApplyCommand;

        /// <summary>
        /// date1 and date2 give the initial range: their days become the selection and their times
        /// seed the spinners, through the OnReset call at the end of the constructor.
        /// </summary>
        public SNCalendarView(DateTime date1, DateTime date2)
            : base(298, 302)
        {
            var cellSize = 100f;

            Padding = 0;
            // Three rows: a scrollable body that takes the remaining height, a 1-unit separator
            // and a 50-unit button bar.
            RowDefinitions = new TORVITRO.GGGridLength[]
            {
                new TORVITRO.GGGridLength(1, isRelative: true),
                1,
                50,
            };
            // Everything except the button bar scrolls. From top to bottom: the start/end header,
            // two month blocks of name, weekday row and days, then the start and end time
            // spinners.
            Cells.Add(new TORVITRO.GGScrollView
            {
                SubViews =
                {
                    new TORVITRO.GGStackView(TORVITRO.GGOrientation.Vertical, 300, 300)
                    {
                        SubViews =
                        {
					        new TORVITRO.GGGridView(cellSize, 64)
                            {
                                BackgroundColor = Color.White,
						        ColumnDefinitions = new TORVITRO.GGGridLength[]
						        {
							        new TORVITRO.GGGridLength(1, isRelative: true),
							        30,
							        new TORVITRO.GGGridLength(1, isRelative: true),
						        },
                                Cells =
                                {
							        { startDateText = new TORVITRO.GGTextView("", cellSize, cellSize) { TextColor = Constants.ui_dark_text_color }, 0, 0 },
							        { new TORVITRO.GGTextView("/", cellSize, cellSize) { TextSize = 30, TextColor = Constants.ui_light_text_color }, 1, 0 },
							        { endDateText = new TORVITRO.GGTextView("", cellSize, cellSize) { TextColor = Constants.ui_dark_text_color }, 2, 0 },
						        },
				            }, 

                            new SNNewSectionLine(250, 1),

                            (monthName1 = new MonthNameView
			                {
					            Margin = new TORVITRO.GGThickness(8, 16, 8, 0),
			                }),
			                new WeekDayNamesView
			                {
					            Margin = new TORVITRO.GGThickness(8, 0),
			                },
			                (month1 = new MonthView
			                {
					            Margin = new TORVITRO.GGThickness(8, 0),
                                ChangeDateCommand = ChangeDate,
			                }),

                            (monthName2 = new MonthNameView
			                {
					            Margin = new TORVITRO.GGThickness(8, 16, 8, 0),
			                }),
			                new WeekDayNamesView
			                {
					            Margin = new TORVITRO.GGThickness(8, 0),
			                },
			                (month2 = new MonthView
			                {
					            Margin = new TORVITRO.GGThickness(8, 0),
                                ChangeDateCommand = ChangeDate,
			                }),

                            // start time
			                new SNNewSectionHeader(L.Filter.StartTime) { Margin = new TORVITRO.GGThickness(8, 24, 8, 0) },
							new SNNewSectionLine(250, 1) { Margin = new TORVITRO.GGThickness(8, 0) },
			                (startTimeView = new TimeView()),

                            // end time
			                new SNNewSectionHeader(L.Filter.EndTime) { Margin = new TORVITRO.GGThickness(8, 24, 8, 0) },
							new SNNewSectionLine(250, 1) { Margin = new TORVITRO.GGThickness(8, 0) },
			                (endTimeView = new TimeView()),
                        },
                    },
                },
            }, 0, 0);

            Cells.Add(new SNNewSectionLine(250, 1), 0, 1);

            // Reset goes to the default range built by the parameterless OnReset, not to the dates
            // passed to this constructor. Apply publishes the current selection.
            Cells.Add(
                new TORVITRO.GGGridView(300, 50)
                {
					ColumnSpacing = 16,
					Padding = 8,
					BackgroundColor = Color.White,
                    Cells =
                    {
                        { new TORVITRO.GGButtonView(L.Filter.Reset, cellSize, cellSize, OnReset) { CornerRadius = 4, TextColor = Constants.menu_color }, 0, 0 },
                        { new TORVITRO.GGButtonView(L.Filter.Apply, cellSize, cellSize, OnApply) { CornerRadius = 4, BackgroundColor = Constants.menu_color, TextColor = Color.White }, 1, 0 },
                    },
                }, 0, 2); 

            // This call must come last, because ChangeDate and the SetDate calls use the text
            // views, month grids and spinners, which are only assigned inside the initializers
            // above.
            OnReset(date1, date2);
        }

        /// <summary>
        /// Default range: yesterday at midnight to one second before tomorrow. If today is day D,
        /// start is D-1 00:00:00 and end is D 23:59:59, so the spinners show 00:00:00 and 23:59:59.
        /// </summary>
        void OnReset()
        {
            var date1 = DateTime.Today.AddDays(-1);
            var date2 = DateTime.Today.AddDays(1).AddSeconds(-1);
            OnReset(date1, date2);
        }

        void OnReset(DateTime date1, DateTime date2)
        {
            // Calling ChangeDate twice with the start day forces a one-day selection from any
            // prior state. If a range was selected, the first call collapses it to that day and
            // the second keeps it. If one day was selected, including the initial default pair,
            // the first call may only extend the end and the second collapses it. The third call
            // then extends the end to date2's day, or, if that day is earlier, replaces the
            // selection with date2's day alone.
            ChangeDate(date1.Date);
            ChangeDate(date1.Date);
            ChangeDate(date2.Date);

            // min is the nested GGUtils.Min of one month before today, date1 and date2. The first
            // grid shows min's month and the second the following month. Example: today in April
            // with a range inside April gives March and April.
            var min = TORVITRO.GGUtils.Min(TORVITRO.GGUtils.Min(DateTime.Today.AddMonths(-1), date1), date2);
            monthName1.SetDate(min);
            month1.SetDate(min);
            monthName2.SetDate(min.AddMonths(1));
            month2.SetDate(min.AddMonths(1));

            // The spinners take the times of the original inputs, while the selection above used
            // only their days.
            startTimeView.SetDate(date1);
            endTimeView.SetDate(date2);
        }

        /// <summary>
        /// Rebuilds each end from its selected day plus the matching spinner's hour, minute and
        /// second, as local time. The spinner setters clamp their values, so the DateTime
        /// constructor always gets valid time parts.
        /// </summary>
        void OnApply()
        {
            var date1 = new DateTime(startDate.Year, startDate.Month, startDate.Day, startTimeView.Hour, startTimeView.Minute, startTimeView.Second, DateTimeKind.Local);
            var date2 = new DateTime(endDate.Year, endDate.Month, endDate.Day, endTimeView.Hour, endTimeView.Minute, endTimeView.Second, DateTimeKind.Local);
            TORVITRO.GGUtils.CallEvent(ApplyCommand, date1, date2);
        }

        /// <summary>
        /// Tap logic. When one day is selected, a tap on an earlier day moves the selection there,
        /// and a tap on the same or a later day becomes the end. When a range is selected, any tap
        /// starts a new one-day selection. Example: with 5 selected, tapping 9 gives 5-9; tapping 3
        /// then gives 3-3, and tapping 1 after that gives 1-1.
        /// </summary>
        void ChangeDate(DateTime date)
        {
            if (startDate == endDate)
            {
                if (date < startDate)
                {
                    startDate = date;
                    endDate = date;
                }
                else
                {
                    endDate = date;
                }
            }
            else
            {
                startDate = date;
                endDate = date;
            }

			startDateText.Text = SNUtils.ToHipsterWeekDayMonthString(startDate);
			endDateText.Text = SNUtils.ToHipsterWeekDayMonthString(endDate);

            // Both grids get the same range, and each highlights only the days that fall in its
            // own month.
            month1.SetRange(startDate, endDate);
            month2.SetRange(startDate, endDate);
        }

        /// <summary>
        /// Shows one month as a vertical stack of week rows. Rebuild recreates the whole set of
        /// rows whenever the month or the highlighted range changes.
        /// </summary>
        class MonthView : TORVITRO.GGStackView
        {
            /// <summary>
            /// Called with the tapped day, at midnight, by every day button.
            /// </summary>
            internal Action<DateTime> ChangeDateCommand;

            DateTime highlightStart;
            DateTime highlightEnd;
            DateTime currentMonth;
            /// <summary>
            /// Stays false until SetDate is called, and Rebuild draws nothing before that. OnReset
            /// calls SetRange (through ChangeDate) before SetDate, so those first rebuilds leave
            /// the view empty.
            /// </summary>
            bool hasCurrentMonth = false;

            internal MonthView() : base(TORVITRO.GGOrientation.Vertical, 300, 300)
            {
            }

            internal void SetDate(DateTime monthDate)
            {
                hasCurrentMonth = true;
                // Only the year and month are kept; the day is set to 1 so Rebuild can count from
                // the first of the month.
                currentMonth = new DateTime(monthDate.Year, monthDate.Month, 1);
                Rebuild();
            }

            internal void Rebuild()
            {
                // Old rows are discarded on every rebuild; day buttons are never updated in place.
                SubViews.Clear();

                if (!hasCurrentMonth)
                    return;

                TORVITRO.GGGridView stackView = null;

                var days = DateTime.DaysInMonth(currentMonth.Year, currentMonth.Month);
                for(var day = 1; day <= days; day++)
                {
                    // A new 7-column row starts at the first day of the month and after every
                    // Sunday.
                    if (stackView is null)
                    {
                        stackView = new TORVITRO.GGGridView(300, 40)
                        {
                            Margin = new TORVITRO.GGThickness(0, 2),
						    ColumnDefinitions = new TORVITRO.GGGridLength[]
						    {
							    new TORVITRO.GGGridLength(1, isRelative: true),
							    new TORVITRO.GGGridLength(1, isRelative: true),
							    new TORVITRO.GGGridLength(1, isRelative: true),
							    new TORVITRO.GGGridLength(1, isRelative: true),
							    new TORVITRO.GGGridLength(1, isRelative: true),
							    new TORVITRO.GGGridLength(1, isRelative: true),
							    new TORVITRO.GGGridLength(1, isRelative: true),
						    }
                        };
                    }

                    // date_ is declared inside the loop, so each button's lambda captures its own
                    // day rather than the final value of the loop counter.
                    var date_ = new DateTime(currentMonth.Year, currentMonth.Month, day);
                    Action action = () => TORVITRO.GGUtils.CallEvent(ChangeDateCommand, date_);

                    // The highlight cases are checked in this order: a one-day selection, the
                    // start of a longer range, its end, the days strictly between, then all other
                    // days. The first match wins, so the start and end days never get the middle
                    // style.
                    if (date_ == highlightStart && date_ == highlightEnd) // mark as 's'e
                    {
                        stackView.Cells.Add(new TORVITRO.GGButtonView(day.ToString(), 40, 40, action)
                        {
                            TextColor = Color.White,
                            TextSize = Constants.ui_dark_text_size,
							BackgroundColor = Color.FromArgb(45, 66, 71),
							CornerRadius = 20,
				        }, GetDayOfWeekIndex(date_), 0);
                    }
                    else if (date_ == highlightStart) // mark as 's'
                    {
                        // Start day: a light strip fills the right half of the cell (x 20 to 40 of
                        // 40) so the shading runs on to the next day. The strip and the dark
                        // circle go into the same cell, strip first.
                        stackView.Cells.Add(new TORVITRO.GGView(40, 40)
                        {
                            SubViews =
                            {
                                new TORVITRO.GGView(20, 40)
                                {
                                    Position = new PointF(20, 0),
                                    AutoresizingMask = TORVITRO.GGView.Autoresizing.Left | TORVITRO.GGView.Autoresizing.Width | TORVITRO.GGView.Autoresizing.Height,
                                    BackgroundColor = Color.FromArgb(224, 238, 241),
                                },
                            },
                        }, GetDayOfWeekIndex(date_), 0);
                        stackView.Cells.Add(new TORVITRO.GGButtonView(day.ToString(), 40, 40, action)
                        {
                            TextColor = Color.White,
                            TextSize = Constants.ui_dark_text_size,
							BackgroundColor = Color.FromArgb(45, 66, 71),
							CornerRadius = 20,
				        }, GetDayOfWeekIndex(date_), 0);
                    }
                    else if (date_ == highlightEnd) // mark as 'e'
                    {
                        // End day: the mirror of the start case, with the strip on the left half
                        // (x 0 to 20) joining the previous day.
                        stackView.Cells.Add(new TORVITRO.GGView(40, 40)
                        {
                            SubViews =
                            {
                                new TORVITRO.GGView(20, 40)
                                {
                                    Position = new PointF(0, 0),
                                    AutoresizingMask = TORVITRO.GGView.Autoresizing.Width | TORVITRO.GGView.Autoresizing.Right | TORVITRO.GGView.Autoresizing.Height,
                                    BackgroundColor = Color.FromArgb(224, 238, 241),
                                },
                            },
                        }, GetDayOfWeekIndex(date_), 0);
                        stackView.Cells.Add(new TORVITRO.GGButtonView(day.ToString(), 40, 40, action)
                        {
                            TextColor = Color.White,
                            TextSize = Constants.ui_dark_text_size,
							BackgroundColor = Color.FromArgb(45, 66, 71),
							CornerRadius = 20,
				        }, GetDayOfWeekIndex(date_), 0);
                    }
                    else if (highlightStart <= date_ && date_ <= highlightEnd) // mark as 'm'
                    {
                        // Middle day: a square light background with no corner radius, so
                        // neighbouring middle days form a continuous band.
                        stackView.Cells.Add(new TORVITRO.GGButtonView(day.ToString(), 40, 40, action)
                        {
                            Margin = new TORVITRO.GGThickness(0, 0, -1, 0),
                            TextColor = Constants.ui_dark_text_color,
                            TextSize = Constants.ui_dark_text_size,
							BackgroundColor = Color.FromArgb(224, 238, 241),
				        }, GetDayOfWeekIndex(date_), 0);
                    }
                    else // mark as 'n'
                    {
                        stackView.Cells.Add(new TORVITRO.GGButtonView(day.ToString(), 40, 40, action)
                        {
                            TextColor = Constants.ui_dark_text_color,
                            TextSize = Constants.ui_dark_text_size,
							CornerRadius = 20,
				        }, GetDayOfWeekIndex(date_), 0);
                    }

                    // Sunday is column 6, the last one, so the row is complete and is added. The
                    // next day starts a fresh row.
                    if (date_.DayOfWeek == DayOfWeek.Sunday)
                    {
                        SubViews.Add(stackView);
                        stackView = null;
                    }
                }

                // Adds the final partial week when the month does not end on a Sunday. Example: a
                // 30-day month starting on a Monday ends on a Tuesday, so its fifth row holds only
                // columns 0 and 1.
                if (!(stackView is null))
                {
                    SubViews.Add(stackView);
                    stackView = null;
                }
            }

            /// <summary>
            /// Maps weekdays to columns with Monday first; the default arm covers Sunday and
            /// returns 6.
            /// </summary>
            int GetDayOfWeekIndex(DateTime date)
                => date.DayOfWeek switch
                {
                    DayOfWeek.Monday => 0,
                    DayOfWeek.Tuesday => 1,
                    DayOfWeek.Wednesday => 2,
                    DayOfWeek.Thursday => 3,
                    DayOfWeek.Friday => 4,
                    DayOfWeek.Saturday => 5,
                    _ => 6,
                };

            /// <summary>
            /// Strips the time parts so the equality checks in Rebuild match the midnight dates
            /// built for each day.
            /// </summary>
            internal void SetRange(DateTime startDate, DateTime endDate)
            {
                highlightStart = new DateTime(startDate.Year, startDate.Month, startDate.Day);
                highlightEnd = new DateTime(endDate.Year, endDate.Month, endDate.Day);
                Rebuild();
            }
        }

        /// <summary>
        /// A header row of abbreviated weekday names in the current culture, ordered Monday to
        /// Sunday to line up with GetDayOfWeekIndex.
        /// </summary>
        class WeekDayNamesView : TORVITRO.GGGridView
        {
            internal WeekDayNamesView()
                : base(300, 40)
            {
                var cellSize = 100;

                // Today and the next six days always contain exactly one Monday, so First always
                // finds one. Counting seven days from it gives Monday through Sunday.
                var firstMonday = Enumerable.Range(0, 7).Select(it => DateTime.Today.AddDays(it)).First(it => it.DayOfWeek == DayOfWeek.Monday);
                for (var i = 0; i < 7; i++)
                {
                    Cells.Add(new TORVITRO.GGTextView(firstMonday.AddDays(i).ToString("ddd").ToUpper(), cellSize, cellSize)
                    {
                        TextColor = Constants.ui_light_text_color,
                        TextSize = Constants.ui_light_text_size,
                    }, i, 0);
                }
            }
        }

        class MonthNameView : TORVITRO.GGGridView
        {
            readonly TORVITRO.GGTextView textView;

            internal MonthNameView()
                : base(300, 40)
            {
                var cellSize = 100;
                Cells.Add(textView = new TORVITRO.GGTextView("", cellSize, cellSize) { TextColor = Color.Gray }, 0, 0);
            }

            internal void SetDate(DateTime date)
            {
                // Full month name in the current culture, in upper case; the year is not shown.
                textView.Text = date.ToString("MMMM").ToUpper();
            }
        }

        /// <summary>
        /// A spinner for hours, minutes and seconds: a row of up buttons, a row of digits and a row
        /// of down buttons, in 2:3:2 height proportions.
        /// </summary>
        class TimeView : TORVITRO.GGGridView
        {
            /// <summary>
            /// Each setter clamps its value into range and refreshes the matching text with two
            /// digits, so 7 shows as 07. Only the arrow handlers and SetDate set these values.
            /// </summary>
            public int Hour
            {
                get => _hour;
                private set
                {
                    _hour = TORVITRO.GGUtils.Clamp(value, 0, 23);
                    hoursText.Text = _hour.ToString("00");
                }
            }

            public int Minute
            {
                get => _minute;
                private set
                {
                    _minute = TORVITRO.GGUtils.Clamp(value, 0, 59);
                    minutesText.Text = _minute.ToString("00");
                }
            }

            public int Second
            {
                get => _second;
                private set
                {
                    _second = TORVITRO.GGUtils.Clamp(value, 0, 59);
                    secondsText.Text = _second.ToString("00");
                }
            }

			readonly TORVITRO.GGTextView hoursText;
			readonly TORVITRO.GGTextView minutesText;
			readonly TORVITRO.GGTextView secondsText;

            /// <summary>
            /// These start at zero to match the "00" initial texts.
            /// </summary>
            int _hour = 0;
            int _minute = 0;
            int _second = 0;

            internal TimeView()
                : base(300, 120)
            {
                Margin = new TORVITRO.GGThickness(0, 8);

                RowDefinitions = new TORVITRO.GGGridLength[]
                {
                    new TORVITRO.GGGridLength(2, isRelative: true),
                    new TORVITRO.GGGridLength(3, isRelative: true),
                    new TORVITRO.GGGridLength(2, isRelative: true)
                };

                var cellSize = 100f;
                Cells.Add(new TORVITRO.GGGridView(cellSize, cellSize)
                {
                    Cells =
                    {
                        { new TORVITRO.GGImageButtonView(Constants.ic_arrow_drop_up_white_48pt_2x, cellSize, cellSize, OnHoursUp) { TintColor = Color.Gray, CornerRadius = 4 }, 0, 0 },
                        { new TORVITRO.GGImageButtonView(Constants.ic_arrow_drop_up_white_48pt_2x, cellSize, cellSize, OnMinutesUp) { TintColor = Color.Gray, CornerRadius = 4 }, 1, 0 },
                        { new TORVITRO.GGImageButtonView(Constants.ic_arrow_drop_up_white_48pt_2x, cellSize, cellSize, OnSecondsUp) { TintColor = Color.Gray, CornerRadius = 4 }, 2, 0 },
                    },
                }, 0, 0);
                Cells.Add(new TORVITRO.GGGridView(cellSize, cellSize)
                {
                    Cells =
                    {
                        { new TORVITRO.GGImageButtonView(Constants.ic_arrow_drop_down_white_48pt_2x, cellSize, cellSize, OnHoursDown) { TintColor = Color.Gray, CornerRadius = 4 }, 0, 0 },
                        { new TORVITRO.GGImageButtonView(Constants.ic_arrow_drop_down_white_48pt_2x, cellSize, cellSize, OnMinutesDown) { TintColor = Color.Gray, CornerRadius = 4 }, 1, 0 },
                        { new TORVITRO.GGImageButtonView(Constants.ic_arrow_drop_down_white_48pt_2x, cellSize, cellSize, OnSecondsDown) { TintColor = Color.Gray, CornerRadius = 4 }, 2, 0 },
                    },
                }, 0, 2);

                var digitsTextSize = 30f;
                var unitsTextSize = 13f;
                // The digit row holds eight columns: hours, hour label, colon, minutes, minute
                // label, colon, seconds, second label. The unit labels sit in the lower, 40-unit
                // row.
                Cells.Add(new TORVITRO.GGGridView(cellSize, cellSize)
                {
                    ColumnSpacing = 2,
                    ColumnDefinitions = new TORVITRO.GGGridLength[]
                    {
                        new TORVITRO.GGGridLength(4, isRelative: true),
                        new TORVITRO.GGGridLength(1, isRelative: true),
                        new TORVITRO.GGGridLength(1, isRelative: true),
                        new TORVITRO.GGGridLength(4, isRelative: true),
                        new TORVITRO.GGGridLength(3, isRelative: true),
                        new TORVITRO.GGGridLength(1, isRelative: true),
                        new TORVITRO.GGGridLength(4, isRelative: true),
                        new TORVITRO.GGGridLength(3, isRelative: true),
                    },
                    RowDefinitions = new TORVITRO.GGGridLength[]
                    {
                        new TORVITRO.GGGridLength(1, isRelative: true),
                        40,
					},
                    Cells =
                    {
						{ hoursText = new TORVITRO.GGTextView("00", cellSize, cellSize) { TextColor = Color.Black, TextSize = digitsTextSize, TextAlign = TORVITRO.GGTextAlignment.Right }, 0, 0, 1, 2 },
						{ new TORVITRO.GGTextView(L.Filter.h, cellSize, cellSize) { TextColor = Color.Black, TextSize = unitsTextSize, TextAlign = TORVITRO.GGTextAlignment.Left }, 1, 1 },
						{ new TORVITRO.GGTextView(":", cellSize, cellSize) { TextColor = Color.Black, TextSize = digitsTextSize, TextAlign = TORVITRO.GGTextAlignment.Center }, 2, 0, 1, 2 },
						{ minutesText = new TORVITRO.GGTextView("00", cellSize, cellSize) { TextColor = Color.Black, TextSize = digitsTextSize, TextAlign = TORVITRO.GGTextAlignment.Right }, 3, 0, 1, 2 },
						{ new TORVITRO.GGTextView(L.Filter.min, cellSize, cellSize) { TextColor = Color.Black, TextSize = unitsTextSize, TextAlign = TORVITRO.GGTextAlignment.Left }, 4, 1 },
						{ new TORVITRO.GGTextView(":", cellSize, cellSize) { TextColor = Color.Black, TextSize = digitsTextSize, TextAlign = TORVITRO.GGTextAlignment.Center }, 5, 0, 1, 2 },
						{ secondsText = new TORVITRO.GGTextView("00", cellSize, cellSize) { TextColor = Color.Black, TextSize = digitsTextSize, TextAlign = TORVITRO.GGTextAlignment.Right }, 6, 0, 1, 2 },
						{ new TORVITRO.GGTextView(L.Filter.sec, cellSize, cellSize) { TextColor = Color.Black, TextSize = unitsTextSize, TextAlign = TORVITRO.GGTextAlignment.Left }, 7, 1 },
					},
                }, 0, 1);
            }

            /// <summary>
            /// The values wrap instead of stopping. Adding 23 or 59 before taking the remainder
            /// steps down by one without going negative, since C# % keeps the sign of the left
            /// operand. For example, hour 0 down gives (0+23)%24 = 23, and hour 23 up gives 0.
            /// </summary>
            void OnHoursUp() => Hour = (Hour + 1) % 24;
            void OnHoursDown() => Hour = (Hour + 23) % 24;
            void OnMinutesUp() => Minute = (Minute + 1) % 60;
            void OnMinutesDown() => Minute = (Minute + 59) % 60;
            void OnSecondsUp() => Second = (Second + 1) % 60;
            void OnSecondsDown() => Second = (Second + 59) % 60;

            /// <summary>
            /// Copies only the clock part of date; its day is ignored.
            /// </summary>
            internal void SetDate(DateTime date)
            {
                Hour = date.Hour;
                Minute = date.Minute;
                Second = date.Second;
            }
        }
    }
}
