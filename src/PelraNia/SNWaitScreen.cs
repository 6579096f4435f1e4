/*
 * Screen showing a title in the top bar and a spinning activity indicator on a dark rounded square
 * in the center, for use while something is loading.
 */
using TORVITRO;

using System.Drawing;

namespace PelraNia
{
	public class SNWaitScreen : SNScreen
	{
		public SNWaitScreen(string title)
		{
			var w = Size.Width;
			var h = Size.Height;

			SubViews.AddRange(new[]
			{
				new GGView(w, 40)
				{
					// Starts 35 units above the top so the bar colour also covers the area above
					// the screen's top edge.
					Position = new PointF(0, -35),
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color
				},

				new GGView(w, 56)
				{
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color,
					SubViews =
					{
						new GGTextView(title, w - 100, 56)
						{
							Center = new PointF(w / 2, 28),
							AutoresizingMask = Autoresizing.WidthHeight,
							TailTruncation = true,
							TextSize = 22,
							TextColor = Constants.menu_title_color
						}
					}
				},

				new GGView(70, 70)
				{
					Center = new PointF(w / 2, h / 2),
					AutoresizingMask = Autoresizing.LeftRightTopBottom,
					BackgroundColor = Color.FromArgb(127, Color.Black),
					CornerRadius = 5,
				},

				new GGActivityView(false, 50, 50)
				{
					Center = new PointF(w / 2, h / 2),
					AutoresizingMask = Autoresizing.LeftRightTopBottom
				}
			});
		}
	}
}
