/*
 * Shows a date and time as day, month, hour and minute up/down selectors beside a direction
 * toggle. Each arrow shifts CurrentTime through SetTime, which clamps the value and rewrites every
 * label, while SizeChanged lays the children out in six columns.
 */
using System;
using TORVITRO;

namespace PelraNia
{
	public class SNDateInputView : GGView
	{
		readonly GGImageButtonView orderView;

		readonly SNUpDownSelector dayView, monthView;
		readonly SNUpDownSelector hourView, minuteView;
		readonly GGTextView colonView;

		public DateTime CurrentTime { get; private set; }
		public bool PassToFuture { get; private set; }

		string OrderIcon => PassToFuture ? Constants.ic_chevron_right_white_48dp : Constants.ic_chevron_left_white_48dp;

		public SNDateInputView (DateTime time, bool passToFuture, float width, float height) : base (width, height)
		{
			PassToFuture = passToFuture;

			SizeChanged += SNDateInputView_SizeChanged;

			SubViews.AddRange (new GGView[] {
				orderView = new GGImageButtonView (OrderIcon, 32, 50, 50, OnChangeOrder) {
					AutoresizingMask = GGView.Autoresizing.RightBottom,
					TintColor = Constants.menu_color
				},
				dayView = new SNUpDownSelector () {
					AutoresizingMask = GGView.Autoresizing.RightBottom
				},
				monthView = new SNUpDownSelector () {
					AutoresizingMask = GGView.Autoresizing.RightBottom
				},
				hourView = new SNUpDownSelector () {
					AutoresizingMask = GGView.Autoresizing.RightBottom
				},
				minuteView = new SNUpDownSelector () {
					AutoresizingMask = GGView.Autoresizing.RightBottom
				},
				colonView = new GGTextView (":", 50, 50) { AutoresizingMask = GGView.Autoresizing.LeftRightTopBottom }
			});

			// Runs after the initializer so every selector exists before its text is written.
			SetTime (time);

			dayView.Up += () => SetTime (CurrentTime.AddDays (1));
			dayView.Down += () => SetTime (CurrentTime.AddDays (-1));
			// AddMonths keeps the day inside the target month, so January 31 plus one month lands
			// on the last day of February.
			monthView.Up += () => SetTime (CurrentTime.AddMonths (1));
			monthView.Down += () => SetTime (CurrentTime.AddMonths (-1));
			hourView.Up += () => SetTime (CurrentTime.AddHours (1));
			hourView.Down += () => SetTime (CurrentTime.AddHours (-1));
			// Minutes step by five to match the five-minute span SetTime passes to
			// SNUtils.Truncate.
			minuteView.Up += () => SetTime (CurrentTime.AddMinutes (5));
			minuteView.Down += () => SetTime (CurrentTime.AddMinutes (-5));
		}

		void SNDateInputView_SizeChanged (object sender, EventArgs e)
		{
			// With width 600, w is 100: toggle at 0, day at 100, the double-width month from 200
			// to 400, hour at 400, minute at 500, and the colon centered on x 500 between hour and
			// minute.
			var w = Size.Width / 6;
			var h = Size.Height;
			SNUtils.Place (orderView, 0 * w, h / 4, w, h / 2);
			SNUtils.Place (dayView, 1 * w, 0, w, h);
			SNUtils.Place (monthView, 2 * w, 0, 2 * w, h);
			SNUtils.Place (hourView, 4 * w, 0, w, h);
			colonView.SetCenter (5 * w, h / 2);
			SNUtils.Place (minuteView, 5 * w, 0, w, h);
		}

		public void SetTime (DateTime time)
		{
			// A time past the truncated current time is replaced by DateTime.Now itself, so a
			// later value is never kept.
			if (time > SNUtils.Truncate (DateTime.Now, TimeSpan.FromMinutes (5)))
				CurrentTime = DateTime.Now;
			else
				CurrentTime = SNUtils.Truncate (time, TimeSpan.FromMinutes (5));

			dayView.Text = CurrentTime.Day.ToString () + "\n" + CurrentTime.ToString ("ddd");
			monthView.Text = CurrentTime.ToString ("MMMM\nyyyy");
			hourView.Text = CurrentTime.Hour.ToString ("00");
			minuteView.Text = CurrentTime.Minute.ToString ("00");
		}

		void OnChangeOrder ()
		{
			// Only flips the flag and its chevron icon; SetTime does not read it.
			PassToFuture = !PassToFuture;
			orderView.ImageSource = OrderIcon;
		}
	}
}
