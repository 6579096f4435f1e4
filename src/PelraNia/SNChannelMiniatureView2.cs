/*
 * A square channel thumbnail: a black image area, a centered play icon and a half-transparent "
 * LIVE" strip along the top, laid over a tap button. Each SetModel call replaces the tap action
 * and loads a 240x240 snapshot in the background. A CancellationToken stops a stale load from
 * writing its image and stops taps from opening the channel once it has been cancelled.
 */
namespace PelraNia {
    using System;
    using System.Drawing;
    using System.Threading;
    using System.Threading.Tasks;
    using TORVITRO;
    using PelraNia.Interfaces;

    public class SNChannelMiniatureView2 : GGView {
        public Action<ISNChannel> OpenVideoAction = null;

        readonly GGImageView imageView;
        readonly GGImageView playIcon;
        readonly GGTextView timeText;

        /// <summary>
        /// Shows or hides the play icon and the LIVE strip together. It is write-only.
        /// </summary>
        public bool IsInfoVisible {
            set {
                this.playIcon.IsVisible = value;
                this.timeText.IsVisible = value;
            }
        }

        public SNChannelMiniatureView2() : base(200, 200) {
            float w = 200, h = 200;

            base.SubViews.AddRange(
                new GGButtonView("", w - 0 - 0 + 6, h - 0 - 0 + 6, () => this.OnTap()) {
                    Center = new PointF(w/2, h/2),
                    AutoresizingMask = Autoresizing.WidthHeight
                },
                imageView = new GGImageView(w - 0 - 0, h - 0 - 0) {
                    Center = new PointF(w/2, h/2),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    BackgroundColor = Color.Black
                },
                playIcon = new GGImageView(w/4, h/4) {
                    Center = new PointF(w/2, h/2),
                    AutoresizingMask = Autoresizing.LeftRightTopBottom,
                    ImageSource = Constants.ic_play_arrow_white_48dp
                },
                timeText = new GGTextView(" " + Localization.T("LIVE"), w - 0 - 0, 22) {
                    Position      = new PointF(0, 0),
                    AutoresizingMask = Autoresizing.WidthBottom,
                    TextColor = Color.White,
                    BackgroundColor = Color.FromArgb(127, Color.Black),
                    TextSize = 13,
                    TextAlign = TextAlign.Left,
                    TextLineAlign = TextLineAlign.Top
                }
            );
        }

        /// <summary>
        /// Width equals height, and the next override returns height equal to width, which keeps
        /// the view square.
        /// </summary>
        public override float MeasureWidth(float height) {
            return height;
        }

        public override float MeasureHeight(float width) {
            return width;
        }

        /// <summary>
        /// Set by SetModel. A tap before the first SetModel does nothing.
        /// </summary>
        private Action action;

        private void OnTap() {
            if (null != this.action) {
                this.action();
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. Any exception in the load is logged rather than
        /// thrown.
        /// </summary>
        public async void SetModel(ISNChannel channel, CancellationToken token) {
            this.action = () => {
                // Captures the token, so taps after cancellation are ignored.
                if (!token.IsCancellationRequested) GGUtils.TryInvoke(this.OpenVideoAction, channel);
            };

            // Clears the previous image at once so a reused view does not show the old channel
            // while loading.
            this.imageView.ImageSource = null;
            this.playIcon.ImageSource = Constants.ic_play_arrow_white_48dp;

            try {
                await Task.Delay(100);
                if (token.IsCancellationRequested) return;

                // Tries a synchronous snapshot first. Only when it returns null does the method
                // wait another 100 ms and download one.
                var rawbytes = channel.TryGetSnapshot(240, 240);
                if (null != rawbytes) {
                    this.imageView.ImageSource = new GGImageSource(rawbytes);

                } else {
                    await Task.Delay(100);
                    if (token.IsCancellationRequested) return;

                    rawbytes = await channel.DownloadSnapshotAsync(240, 240);

                    // Resumes on the UI scheduler before checking the token and assigning the
                    // image.
                    await GGDirector.UIScheduler;
                    if (token.IsCancellationRequested) return;

                    this.imageView.ImageSource = new GGImageSource(rawbytes);
                    rawbytes = null;
                }

            } catch (Exception ex) {
                GGDebug.LogException(ex);
            }
        }

        /// <summary>
        /// Same flow as the other overload, but always fetches the snapshot for the given time
        /// through SNUtils.GetSnapshotAsync and does not reset the play icon.
        /// </summary>
        public async void SetModel(ISNChannel channel, DateTime time, CancellationToken token) {
            this.action = () => {
                if (!token.IsCancellationRequested) GGUtils.TryInvoke(this.OpenVideoAction, channel);
            };

            this.imageView.ImageSource = null;

            try {
                await Task.Delay(100);
                if (token.IsCancellationRequested) return;

                var bytes = await SNUtils.GetSnapshotAsync(channel, time, 240, 240);

                await GGDirector.UIScheduler;
                if (token.IsCancellationRequested) return;

                this.imageView.ImageSource = new GGImageSource(bytes);

            } catch (Exception ex) {
                GGDebug.LogException(ex);
            }
        }
    }
}
