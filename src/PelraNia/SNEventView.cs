/*
 * Shows a square tile for one event: thumbnail, a start-time strip on top, a name strip at the
 * bottom, a coloured marker, and a full-size button that opens the event. SetModel fills in the
 * texts right away, then loads the thumbnail in stages. After 200 ms it tries TryGetMiniature;
 * after another 200 ms it falls back to GetMiniatureAsync. It checks the cancellation token before
 * each view update, so a tile given a new model ignores the old load.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Threading;
using TORVITRO;

namespace PelraNia
{
	public class SNEventView : GGView
	{
		const int MINIATURE_SIZE = 256;
		readonly GGImageView image;
		readonly GGTextView name;
		readonly GGTextView time;
		readonly GGImageView marker;
		readonly GGButtonView button;

		PelraNia.Interfaces.ISNEvent model;
		PelraNia.Interfaces.ISNEventCollection events;

		public Action<PelraNia.Interfaces.ISNEvent, PelraNia.Interfaces.ISNEvent[]> OpenEventAction = null;

		public SNEventView() : base(200, 200)
		{
			SubViews.AddRange(
				image = new GGImageView(200, 200) { Center = new PointF(100, 100), AutoresizingMask = Autoresizing.WidthHeight, BackgroundColor = Color.Black },
				button = new GGButtonView("", 200, 200, OnTap) { Center = new PointF(100, 100), AutoresizingMask = Autoresizing.WidthHeight, TextColor = Color.White, TextSize = 12 },
				time = new GGTextView("", 200, 22)
				{
					Position = new PointF(0, 0),
					AutoresizingMask = Autoresizing.WidthBottom,
					TextColor = Color.White,
					BackgroundColor = Color.FromArgb(190, 70, 70, 70),
					TextSize = 13,
					TextAlign = TORVITRO.TextAlign.Left,
					TextLineAlign = TORVITRO.TextLineAlign.Middle,
				},
				new GGView(200, 32) { Position = new PointF(0, 168), AutoresizingMask = Autoresizing.WidthTop, BackgroundColor = Color.FromArgb(190, 70, 70, 70) },
				name = new GGTextView("", 190, 32)
				{
					Position = new PointF(5, 168),
					AutoresizingMask = Autoresizing.WidthTop,
					TextColor = Color.White,
					TextSize = 13,
					TextAlign = TORVITRO.TextAlign.Left,
					TextLineAlign = TORVITRO.TextLineAlign.Top
				},
				marker = new GGImageView(18, 18) { Center = new PointF(189, 11), AutoresizingMask = Autoresizing.LeftBottom, ImageSource = Constants.ic_lens_white_18pt_2x }
			);
		}

		/// <summary>
		/// Keeps the tile square: each dimension is measured as equal to the other.
		/// </summary>
		public override float MeasureHeight(float width) { return width; }
		public override float MeasureWidth(float height) { return height; }

		void OnTap()
		{
			// Without a collection, the handler gets a one-element array holding just this event.
			GGUtils.TryInvoke(OpenEventAction, model, events == null ? new PelraNia.Interfaces.ISNEvent[] { model } : events.ToList().ToArray());
		}

		async public void SetModel(PelraNia.Interfaces.ISNEvent model, PelraNia.Interfaces.ISNEventCollection events, CancellationToken token)
		{
			this.model = model;
			this.events = events;

			// Clears the previous image and shows the loading text, so an earlier event's picture
			// never stays visible during a load.
			image.ImageSource = null;
			button.Text = Localization.T("Loading");
			button.TextColor = Color.White;

			// Formats the start time using the channel zone's UTC offset at that start time.
			var timeString = SNUtils.ToEventShortString(model.StartTime, model.Channel.Zone.GetUtcOffset(model.StartTime));
			name.Text = model.Name;
			time.Text = " " + timeString;
			marker.TintColor = SNUtils.GetColor(model);

			// A token cancelled within these 200 ms skips all miniature work.
			await Task.Delay(200);
			if (token.IsCancellationRequested)
				return;

			var miniature = model.TryGetMiniature(MINIATURE_SIZE, MINIATURE_SIZE);
			if (miniature != null)
			{
				image.ImageSource = new GGImageSource(miniature);
				button.Text = "";
				return;
			}

			await Task.Delay(200);
			if (token.IsCancellationRequested)
				return;

			try
			{
				miniature = await model.GetMiniatureAsync(MINIATURE_SIZE, MINIATURE_SIZE);
				// Switches back to the UI scheduler before touching views after the async fetch.
				await GGDirector.UIScheduler;
				if (token.IsCancellationRequested)
					return;

				image.ImageSource = new GGImageSource(miniature);
				button.Text = "";
			}
			catch (Exception ex)
			{
				// On failure, posts to the main thread to show the red failure text, unless the
				// token was cancelled by then.
				GGDebug.LogException(ex);
				GGDirector.Instance.PostOnMainThread(() =>
				{
					if (token.IsCancellationRequested)
						return;

					button.Text = Localization.T("Load failed");
					button.TextColor = Color.Red;
				});
			}
		}
	}
}
