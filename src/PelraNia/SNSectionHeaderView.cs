/*
 * Builds a fixed header view from a label and a grey rule beneath it; both stretch with the
 * parent's width, and the rule's y position is tied to the label's height.
 */
using System;
using Java.Util;
using TORVITRO;
using GG.Android;

namespace PelraNia
{
	/// <summary>
	/// Section header: upper-cased label 40 high plus a 2-high grey rule directly below, 42 in
	/// total.
	/// </summary>
	public class SNSectionHeaderView : GGView
	{
		const int lineHeight = 2;
		public SNSectionHeaderView(string text) : base(300, 42)
		{
			var frameWidth = 300;
			var frameHeight = 40;

			// The label's text is bottom-aligned so it sits just above the rule, and the three
			// leading spaces give it a left inset.
			SubViews.AddRange(
				new GGTextView("   " + text.ToUpper(), frameWidth, frameHeight)
				{
					Position = new System.Drawing.PointF(0, 0),
					AutoresizingMask = Autoresizing.WidthBottom,
					TextAlign = GGTextAlign.Leading,
					TextLineAlign = GGView.ViewAlign.BOTTOM,
					TextSize = 14,
					TextColor = System.Drawing.Color.DarkGray,
				},
				new GGView(frameWidth, lineHeight) 
				{
					Position = new System.Drawing.PointF(0, frameHeight), 
					AutoresizingMask = Autoresizing.WidthBottom, 
					BackgroundColor = System.Drawing.Color.LightGray 
				}
			);
		}
	}
}
