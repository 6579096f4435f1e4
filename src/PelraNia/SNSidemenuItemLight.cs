/*
 * A side-menu entry laid out on a two-column grid: a fixed 56-wide icon column and a label column
 * that takes the rest. A tap plays a short darken-and-clear animation and runs TapAction between
 * the two steps.
 */
using Android.Content;
using Android.Util;
using Android.Widget;

using TORVITRO;
using GG.Android;

using Path = Android.Graphics.Path;
using System.Drawing;

namespace PelraNia
{
	public class SNSidemenuItemLight: GGGridView
	{
		public object Tag { get; set; }
		private readonly GGTextView textView;
		private readonly GGTextView titleView;
		private readonly GGTextView detailsView;
		private readonly GGImageView iconView;

		public string Icon
		{
			set { iconView.ImageSource = value; }
		}
		public Color IconTintColor
		{
			get { return iconView.TintColor; }
			set { iconView.TintColor = value; }
		}
		public string Text
		{
			get { return textView.Text; }
			set { textView.Text = value; }
		}
		public string Title
		{
			get => titleView.Text;
			set => titleView.Text = value;
		}
		public string Details
		{
			get => detailsView.Text;
			set => detailsView.Text = value;
		}
		public System.Action TapAction { get; set; }
		public bool IsHighlighted
		{
			set
			{
				textView.TextColor = value ? Color.Black : Constants.menu_color;
				textView.IsTextBold = value;
				titleView.TextColor = value ? Color.Black : Constants.menu_color;
				titleView.IsTextBold = value;
				detailsView.TextColor = value ? Color.Black : Constants.menu_color;
				detailsView.IsTextBold = value;
			}
		}

		public SNSidemenuItemLight() : base(298, 302)
		{
			var iconSize = 56f;
			ColumnDefinitions = new GGGridLength[] { iconSize, GGGridLength.Star };
			Gestures.Add(new GGTapGesture(OnTap));

			Cells.Add(
				new GGImageView(iconSize, iconSize) { Margin = 16, TintColor = Constants.primary_color }.Out(out iconView), 0, 0);
			Cells.Add(
				new GGTextView("", iconSize, iconSize)
				{
					TextColor = Constants.primary_color, TextAlign = GGTextAlign.Leading, TextSize = 16,
					TailTruncation = true
				}.Out(out textView), 1, 0);
			// Title and details share cell (1,0) with the text label; their 20 bottom and top
			// margins keep them apart.
			Cells.Add(
				new GGTextView("", iconSize, iconSize)
				{
					TextColor = Constants.primary_color, TextAlign = GGTextAlign.Leading, TextSize = 18,
					TailTruncation = true, Margin = new GGThickness(0, 0, 0, 20)
				}.Out(out titleView), 1, 0);
			Cells.Add(
				new GGTextView("", 150, 50)
				{
					TextColor = Constants.primary_color, TextAlign = GGTextAlign.Leading, TextSize = 16,
					TailTruncation = true, Margin = new GGThickness(0, 20, 0, 0)
				}.Out(out detailsView), 1, 0);
		}
		void OnTap()
		{
			// Without a TapAction, a tap plays no animation either.
			if (TapAction == null) return;
			GGUtils.AsyncVoid(async () =>
			{
				// The action runs after the darken step and before the fade back to transparent,
				// and TryInvoke wraps the call.
				await GGAnimation.ColorTo(0.1f, GGUtils_Shared.WithAlpha(Color.Black, 31))
					.Start(this);
				GGUtils.TryInvoke(TapAction);
				await GGAnimation.ColorTo(0.05f, Color.Transparent)
					.Start(this);
			});
		}
	}
}
