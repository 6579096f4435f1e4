/*
 * Square tile that shows a plan's preview image with its name on a dark strip along the bottom,
 * and reports taps with the current plan. SetModel takes one of three paths: a placeholder icon
 * when there is no id, a cached image, or a download that is scaled to fit 256 by 256 on a worker
 * thread and cached by id. The cache is static, so every tile shares it, and nothing here removes
 * entries. Failures show a red message unless the load was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia.Interfaces;

namespace PelraNia
{
    public class SNPlanMiniatureView : GGView
    {
        private const int MINIATURE_SIZE = 256;
        /// <summary>
        /// Keyed by plan id and holding the scaled bytes, so a plan seen again skips both the
        /// download and the scaling.
        /// </summary>
        private static Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();

        private readonly GGImageView image;
        private readonly GGTextView name;
        private readonly GGButtonView button;

        private ISNPlan plan;

        /// <summary>
        /// Receives the plan last passed to SetModel, which may be null.
        /// </summary>
        public Action<ISNPlan> OpenPlanAction = null;

        public SNPlanMiniatureView() : base(200, 200)
        {
            SubViews.AddRange(new GGView[]{
                this.image = new GGImageView(200, 200)
                {
                    Center = new PointF(100, 100),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    BackgroundColor = Color.FromArgb(248, 248, 248)
                },

                this.button = new GGButtonView("", 200, 200, OnTap) { 
                    Center = new PointF(100, 100),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    TextColor = Color.Black,
                    TextSize = 12
                },

                new GGView(200, 32) {
                    Position = new PointF(0, 168),
                    AutoresizingMask = Autoresizing.WidthTop,
                    BackgroundColor = Color.FromArgb(190, 70, 70, 70)
                },

                this.name = new GGTextView("", 190, 32) { 
                    Position = new PointF(5, 168),
                    AutoresizingMask = Autoresizing.WidthTop,
                    TextColor = Color.White,
                    TextSize = 13,
                    TextAlign = TORVITRO.TextAlign.Left,
                    TextLineAlign = TORVITRO.TextLineAlign.Middle
                }
            });
        }

        /// <summary>
        /// Keeps the tile square: the measured height equals the width and the measured width
        /// equals the height.
        /// </summary>
        public override float MeasureHeight(float width)
        {
            return width;
        }
        public override float MeasureWidth(float height)
        {
            return height;
        }

        private void OnTap()
        {
            GGUtils.TryInvoke(OpenPlanAction, this.plan);
        }

        public void SetModel(ISNPlan plan, CancellationToken token)
        {
            GGUtils.AsyncVoid(async () =>
            {
                // Stored first, so a tap during loading already opens this plan.
                this.plan = plan;

                // A null plan, or a plan without an id, gets the placeholder icon; for a null plan
                // the name text becomes null.
                if (string.IsNullOrEmpty(plan?.Id))
                {
                    this.name.Text = plan?.Name;

                    this.button.Text = "";
                    this.button.TextColor = Color.Black;

                    this.image.ImageSource = new GGImageSource(Constants.ic_map_white_48dp);
                }
                else if (cache.ContainsKey(plan.Id))
                {
                    this.name.Text = plan?.Name;

                    this.button.Text = "";
                    this.button.TextColor = Color.Black;

                    this.image.ImageSource = new GGImageSource(cache[plan.Id]);
                }
                else
                {
                    this.name.Text = plan.Name;

                    this.button.Text = Localization.T("Loading");
                    this.button.TextColor = Color.Black;

                    image.ImageSource = new GGImageSource(Constants.ic_map_white_48dp);

                    // The 200 ms wait takes the token, which gives a tile that quickly gets a new
                    // model a chance to cancel before the download starts.
                    await GGUtils.TaskDelay(200, token);

                    byte[] bytes = await plan.DownloadImageAsync();
                    // A null download is neither scaled nor cached, so a later call tries again;
                    // the image source is then built from null.
                    if (bytes != null)
                    {
                        bytes = await Task.Run(() =>
                        {
                            return TORVITRO.GGUtils_Shared.ScaleImageToFit(bytes, MINIATURE_SIZE, MINIATURE_SIZE);
                        });

                        // Stored before the cancellation check below, so a cancelled load still
                        // fills the cache.
                        cache[plan.Id] = bytes;
                    }

                    // Checked after all the awaits, so a tile whose load was cancelled does not
                    // show this plan's image; the exception goes to the handler below.
                    token.ThrowIfCancellationRequested();

                    this.image.ImageSource = new GGImageSource(bytes);
                    this.button.Text = "";
                }
            }, ex =>
            {
                GGDebug.LogException(ex);

                // Cancellation is logged but shows no error text.
                if (ex is OperationCanceledException) return;

                GGDirector.Instance.PostOnMainThread(() =>
                {
                    // Checked again on the main thread, because the token may be cancelled between
                    // posting and running.
                    if (token.IsCancellationRequested) return;

                    this.button.Text = Localization.T("Load failed");
                    this.button.TextColor = Color.Red;
                });
            });
        }
    }
}
