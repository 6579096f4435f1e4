/*
 * One row of a radio group: a label with a check icon at the right. Tapping the row checks it and
 * unchecks every SNSectionRadioView sibling under the same parent. The Checked setter updates the
 * icon and bold text and raises IsCheckedChanged on every set, even when the value is unchanged.
 */
using System;
using System.Linq;
using System.Drawing;
using TORVITRO;
using PelraNia.Interfaces;
namespace PelraNia
{
	public class SNSectionRadioView : GGView
	{
		readonly GGImageView imageView;
		readonly GGTextView textView;

		bool isChecked;

		public event Action IsCheckedChanged = null;
		public bool Checked
		{
			get
			{
				return isChecked;
			}
			set
			{
				isChecked = value;
				imageView.ImageSource = isChecked ? Constants.ic_check_white_48dp : null;
				textView.IsTextBold = isChecked;
				GGUtils.CallEvent(IsCheckedChanged);
			}
		}

		public SNSectionRadioView(string text, bool value) : base(300, 48)
		{
			SubViews.AddRange(
				new GGButtonView(300, 48, OnCheckboxTapped) { Position = new PointF(0, 0), AutoresizingMask = Autoresizing.WidthHeight },
				textView = new GGTextView(text, 234, 48)
				{
					Position = new PointF(16, 0),
					AutoresizingMask = Autoresizing.WidthHeight,
					TextAlign = TORVITRO.TextAlign.Left,
					TextSize = Constants.ui_dark_text_size,
					TextColor = Constants.ui_dark_text_color
				},
				imageView = new GGImageView(24, 24) { Center = new PointF(275, 24), AutoresizingMask = Autoresizing.LeftBottom, TintColor = Constants.menu_color }
			);
			// Raises IsCheckedChanged too, but no handler can be attached yet.
			Checked = value;
		}

		void OnCheckboxTapped()
		{
			// Assigns every sibling through the setter, so each of them raises its event, not just
			// the two that changed; requires a parent view.
			foreach (SNSectionRadioView view in SuperView.SubViews.OfType<SNSectionRadioView>())
				view.Checked = view == this;
		}
	}
}
