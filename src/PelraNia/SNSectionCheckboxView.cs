/*
 * Draws a 300 by 48 tappable row with an optional leading icon, a label and a trailing check mark.
 * Tapping anywhere flips Checked and then reports the new state to the optional callback.
 */
using Android.Views;
using Android.Widget;
using TORVITRO;
using GG.Android;
using System.Drawing;

namespace PelraNia
{
	public class SNSectionCheckboxView : GGView
	{
		private readonly System.Action<bool> onChange;
		private bool isChecked;
		private readonly GGImageView iconView;
		private readonly GGTextView textView;
		private readonly GGImageView imageView;

		public bool Checked
		{
			get => isChecked;
			// Setting this from code only changes the look; onChange fires only on a tap.
			set
			{
				isChecked = value;
				imageView.ImageSource = isChecked ? Constants.ic_check_white_48dp : null;
				textView.IsTextBold = isChecked;
			}
		}

		public Color TextColor
		{
			set => textView.TextColor = value;
		}
		public string Icon
		{
			// With a 300-wide view the label gets 234 width from x 16 without an icon, or 184
			// width from x 48 with one. The label is sized from the view's width at the moment
			// this is set.
			set 
			{
				iconView.ImageSource = value;
				if (value == null)
				{
					textView.SetPosition(16, 0);
					textView.SetSize(Size.Width - 50f - 16, Size.Height);
				}
				else
				{
					textView.SetPosition(48, 0);
					textView.SetSize(Size.Width - 50f - 50 - 16, Size.Height);
				}
			}
		}
		public Color IconColor
		{
			set => iconView.TintColor = value;
		}

		public SNSectionCheckboxView(string text, bool value, System.Action<bool> change = null) : base(300, 48)
		{
			this.onChange = change;

			float frameWidth = 300;
			SubViews.AddRange(
				new GGButtonView(300, 48, OnCheckboxTapped)
				{
					Position = new PointF(0, 0),
					AutoresizingMask = Autoresizing.WidthHeight
				},
				new GGImageView(24, 24)
				{
					Center = new PointF(28, 24),
					AutoresizingMask = Autoresizing.RightHeight
				}.Out(out iconView),
				new GGTextView(text, frameWidth - 50 - 16, 48)
				{
					Position = new PointF(16, 0),
					AutoresizingMask = Autoresizing.WidthHeight,
					TextAlign = GGTextAlign.Leading,
					TextSize = Constants.ui_dark_text_size,
					TextColor = Constants.ui_dark_text_color
				}.Out(out textView), 
				new GGImageView(24, 24)
				{
					Center = new PointF(frameWidth - 25, 24),
					AutoresizingMask = Autoresizing.LeftBottom,
					TintColor = Constants.menu_color
				}.Out(out imageView)

			);
			// This must run after the views exist, because the setter writes to imageView and
			// textView.
			Checked = value;
		}

		void OnCheckboxTapped()
		{
			Checked = !Checked;
			onChange?.Invoke(Checked);
		}
	}
}
