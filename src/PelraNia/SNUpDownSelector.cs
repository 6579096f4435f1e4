/*
 * Stacks an up arrow, a text label and a down arrow, and raises Up or Down when an arrow is
 * tapped; the owner sets the label through the write-only Text.
 */
using System;
using TORVITRO;

namespace PelraNia
{
	public class SNUpDownSelector : GGView
	{
		public event Action Up, Down;

		readonly GGTextView label;

		public string Text { set { label.Text = value; } }

		public SNUpDownSelector () : base (100, 120)
		{
			// In the 120-high base the label spans 30 to 90, overlapping both 40-high buttons, and
			// stretches with the view while the arrows stay pinned top and bottom.
			SubViews.AddRange (new GGView [] {
				new GGImageButtonView (Constants.ic_expand_less_white_48dp, 32, 100, 40, OnUp) {
					Position = new System.Drawing.PointF (0, 0),
					AutoresizingMask = GGView.Autoresizing.WidthBottom,
					TintColor = Constants.menu_color
				},
				label = new GGTextView ("-", 100, 60) {
					Position = new System.Drawing.PointF (0, 30),
					AutoresizingMask = TORVITRO.GGView.Autoresizing.WidthHeight
				},
				new GGImageButtonView (Constants.ic_expand_more_white_48dp, 32, 100, 40, OnDown) {
					Position = new System.Drawing.PointF (0, 80),
					AutoresizingMask = GGView.Autoresizing.WidthTop,
					TintColor = Constants.menu_color
				}
			});
		}

		void OnUp ()
		{
			// With no subscribers a tap does nothing.
			if (Up != null)
				Up();
		}

		void OnDown ()
		{
			if (Down != null)
				Down();
		}
	}
}
