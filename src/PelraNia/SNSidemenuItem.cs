/*
 * A 200 by 60 side-menu button with an icon and a label; highlighting turns the label white and
 * bold, and clearing it restores a light grey.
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
	public class SNSidemenuItem : GGButtonView
	{
		public object Tag { get; set; }
		private readonly GGTextView textView;

		public bool IsHighlighted
		{
			set
			{
				textView.TextColor = value ? Color.White : Color.FromArgb(222, 222, 222);
				textView.IsTextBold = value;
			}
		}

		public SNSidemenuItem(string icon, string text, System.Action action) : base(200, 60, action)
		{
			SubViews.AddRange(
				new GGImageView(icon, 24, 24) { Center = new PointF(25, Size.Height / 2), AutoresizingMask = Autoresizing.Right | Autoresizing.Bottom | Autoresizing.Top },
				new GGTextView(text, 150, 50) { Center = new PointF(125, Size.Height / 2), AutoresizingMask = Autoresizing.Right | Autoresizing.Bottom | Autoresizing.Top, TextAlign = GGTextAlign.Leading, TextSize = 16, TextColor = Constants.main_action_color, }.Out(out textView)
			);
		}
	}
}
