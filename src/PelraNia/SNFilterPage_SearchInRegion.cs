/*
 * A filter page for searching inside a drawn region of one channel's view. The camera button calls
 * openDrawRegion, waits for the drawn region, downloads a channel snapshot and shows it with the
 * region outlined, then keeps the region for GetFilter. GetFilter builds a new filter from the
 * source's count, zone and channel, adds the sort direction from the radio pair and places the
 * region in either the trajectories slot or the abandoned slot. Clear resets the radios, the
 * region and the button image.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia.Interfaces;

namespace PelraNia
{
    class SNFilterPage_SearchInRegion : SNFilterPage
    {
        public Action ChangeTypeCommand;
        public Action ChangeSubTypeCommand;

		/// <summary>
		/// Given a callback, opens region drawing; the callback receives the drawn result.
		/// </summary>
		readonly Action<Action<SNPostFactumResult>> openDrawRegion;

        readonly ISNChannel channel;

        readonly TORVITRO.GGImageButtonView imageView;
        readonly SNSectionRadioView futureToPass;
        readonly SNSectionRadioView passToFuture;

        /// <summary>
        /// Null until a region has been drawn, and null again after Clear.
        /// </summary>
        SNPostFactumResult region;

        public SNFilterPage_SearchInRegion(ISNChannel channel, bool showTime, Action<Action<SNPostFactumResult>> openDrawRegion)
        {
            this.channel = channel;
            this.openDrawRegion = openDrawRegion;

            SubViews.AddRange(new TORVITRO.GGView[]
            {
                new SNNewSectionHeader(L.Filter.SearchType),
                new SNNewSectionBody
                {
                    SubViews =
                    {
                        new SNSectionButtonView(L.Filter.SearchInRegion)
                        {
                            OnAction = () => GGUtils.SafeCall(ChangeTypeCommand)
                        }
                    }
                },
                imageView = new TORVITRO.GGImageButtonView(Constants.ic_camera_alt_white_48dp, 100, 250, OnDrawRegion) { Margin = new TORVITRO.GGThickness(12f, 24), BackgroundColor = Color.DarkGray },
                new SNNewSectionHeader(L.Filter.Sorting) { IsVisible = showTime },
				new SNNewSectionBody
				{
                    IsVisible = showTime,
                    SubViews =
                    {
                        (futureToPass = new SNSectionRadioView(L.Filter.ByDescendingTime, true)),
                        (passToFuture = new SNSectionRadioView(L.Filter.ByAscendingTime, false)),
                        new SNNewSectionLine(250, 1),
                    },
				},
            });
        }

        void OnDrawRegion()
        {
            TORVITRO.GGUtils.AsyncVoid(async () =>
            {
                // The TaskCompletionSource turns the callback into something that can be awaited.
                // TrySetResult keeps a second callback from throwing, and the code below waits
                // until the callback first fires.
                var completion = new TaskCompletionSource<SNPostFactumResult>();
                TORVITRO.GGUtils.TryInvoke(openDrawRegion, it => completion.TrySetResult(it));
                region = await completion.Task;

                // The snapshot size is the region's default frame size fitted into 400 by 400 by
                // ResizeToFitIn.
                var size = GGUtils_Shared.ResizeToFitIn(new SizeF(region.DefaultFrameWidth, region.DefaultFrameHeight), 400, 400);
                var bytes = await channel.DownloadSnapshotAsync((int)size.Width, (int)size.Height); 

                // overlay region
                var points = TORVITRO.GGUtils.JoinStrings(region.Points.Select(it => it[0].ToString().Replace(',', '.') + "," + it[1].ToString().Replace(',', '.')), " ");
                // Abandoned regions and other regions get different outline colours.
                var color = region.IsAbandoned ? "ffa500" : "ff0000";
                // Single quotes are used for readability, then turned into double quotes for the
                // SVG. The stroke is one pixel of the image, not one viewBox unit, and the region is
                // not filled.
                var svg = ("<svg viewBox='0 0 1 1'><polygon points='" + points + "' stroke='#" + color + "' stroke-width='1' fill='none' vector-effect='non-scaling-stroke'/></svg>").Replace('\'', '"');
                // The viewBox is the unit square, so the polygon points, written as "x,y" pairs
                // with a dot decimal separator in any culture, are read as fractions of the
                // snapshot's width and height.
                var overlaid = SNUtils.RenderSvg(bytes, svg);

                // A black background and an ImageSize equal to the button's size make the snapshot
                // fill the button, rather than the small icon size that Clear sets.
                imageView.BackgroundColor = Color.Black;
                imageView.ImageSource = new GGImageSource(overlaid);
                imageView.ImageSize = imageView.Size;
            });
        }

        void OnSearchTypeTapped()
        {
            TORVITRO.GGUtils.TryInvoke(ChangeTypeCommand);
        }

        public override SNEventFilter GetFilter(SNEventFilter source)
        {
            // The new filter carries only the source's count, zone and channel; no other source
            // fields are copied.
            var result = new SNEventFilter(source.Count, source.Zone, new[] { source.Channel });
            // If neither radio is checked, PassToFuture keeps the value the new filter starts
            // with.
            if (passToFuture.Checked)
                result.PassToFuture = true;
            else if (futureToPass.Checked)
                result.PassToFuture = false;
            // At most one of the two region slots is set: abandoned regions go to AbandonedRegion,
            // other regions to TrajectoriesRegion, and with no region both are null.
            result.TrajectoriesRegion = region == null || region.IsAbandoned ? null : region.Points;
            result.AbandonedRegion = region != null && region.IsAbandoned ? region.Points : null;
            return result;
        }

        /// <summary>
        /// Returns to the starting state: descending time checked, no region, grey background, and
        /// the camera icon at 24 by 24.
        /// </summary>
        public override void Clear()
        {
            futureToPass.Checked = true;
            passToFuture.Checked = false;
            region = null;
            imageView.BackgroundColor = Color.DarkGray;
            imageView.ImageSource = Constants.ic_camera_alt_white_48dp;
            imageView.ImageSize = new SizeF(24f, 24f);
        }
    }
}
