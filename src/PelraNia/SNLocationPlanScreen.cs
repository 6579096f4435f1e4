/*
 * Shows one zone's floor plans with its cameras pinned on top. OnEnter loads the plans, fills the
 * side menu when there is more than one (at least one in debug builds), and passes the remembered
 * or first plan to SelectPlan. SelectPlan rebuilds one PlanItemView per plan item inside
 * contentView and then downloads the plan image. The image's content size feeds
 * SNZoomableView.ContentSize, which resizes contentView, and a contentView size change reruns
 * UpdatePlanItemsPositions so the markers follow the fitted image. contentView's first subview is
 * always the plan image and every later one is a marker, an order the removal loops rely on.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia.Interfaces;
using static Localization;

namespace PelraNia {
    public class SNLocationPlanScreen: SNScreen {
        /// <summary>
        /// One camera marker: a grey ring with a white tappable disc, a camera icon tinted by the
        /// channel's online state, and a name label underneath; its fixed 100x63 box is placed by
        /// centre.
        /// </summary>
        class PlanItemView: GGView {
            readonly GGImageView imageView;
            readonly GGTextView textView;

            /// <summary>
            /// Backing field for Item; reading Item before it is first assigned gives null, and
            /// OnTap dereferences it.
            /// </summary>
            SNPlanItem _item;

            const float WIDTH = 100f;
            const float HEIGHT = 63f;
            const int RADIUS = 20;

            public SNPlanItem Item {
                get => _item;
                set {
                    // Drops the previous channel's subscription first, so a reused marker never
                    // recolours itself from the channel it showed before.
                    if(subscription != null) {
                        Disposables.Remove(subscription);
                        subscription = null;
                    }

                    _item = value;

                    // The channel's name, or an empty string through the Else fallback when there
                    // is no channel.
                    var name = _item.Channel.ToMonad(_ => _.Name).Else(() => "");
                    textView.Text = (string)name;
                    // Label width is the measured text width capped at WIDTH - 5, plus 5 of
                    // padding, so it never exceeds WIDTH: text measuring 40 gives 45, text
                    // measuring 200 gives 100 and is tail-truncated.
                    textView.SetSize(GGUtils.Min(GGTextView.MeasureStringWidth((string)name, textView.TextSize), WIDTH - 5) + 5, textView.Size.Height);
                    textView.SetCenter(WIDTH / 2, 51);
                    // The 90-degree offset is subtracted before the plan item's Angle is applied
                    // to the icon.
                    imageView.Rotation = _item.Angle - 90;
                    // Only a non-null channel is observed; the subscription is kept both in the
                    // field, so the next assignment can remove it, and in Disposables, so it ends
                    // with the view.
                    if(_item.Channel != null) Disposables.Add(subscription = _item.Channel.Observe().Subscribe(OnChannelChanged));
                }
            }

            /// <summary>
            /// All four layers share the icon centre (50, 20); the label is centred later by the
            /// Item setter at y 51, below the 40-high ring.
            /// </summary>
            public PlanItemView() : base(WIDTH, HEIGHT) {
                AutoresizingMask = Autoresizing.LeftRightTopBottom;
                SubViews.AddRange(
                    new GGView(40, 40) {
                        Center = new PointF(WIDTH / 2, 20),
                        AutoresizingMask = Autoresizing.WidthHeight,
                        CornerRadius = RADIUS,
                        BackgroundColor = Color.FromArgb(192, 192, 192)
                    },
                    new GGButtonView(38, 38) {
                        Action = this.OnTap,
                        Center = new PointF(WIDTH / 2, 20),
                        AutoresizingMask = Autoresizing.WidthHeight,
                        CornerRadius = 19,
                        BackgroundColor = Color.White
                    },
                    imageView = new GGImageView(Constants.ic_videocam_white_48dp, 32, 32) {
                        Center = new PointF(WIDTH / 2, 20),
                        AutoresizingMask = Autoresizing.WidthHeight,
                        TintColor = ONLINE_COLOR
                    },
                    textView = new GGTextView("", WIDTH, 23) {
                        AutoresizingMask = Autoresizing.WidthHeight,
                        BackgroundColor = Color.FromArgb(127, 0, 0, 0),
                        CornerRadius = 2,
                        TextColor = Color.White,
                        TextSize = 13,
                        TailTruncation = true
                    });
            }

            readonly static Color ONLINE_COLOR = Color.FromArgb(92, 184, 92);
            readonly static Color OFFLINE_COLOR = Color.FromArgb(127, 127, 127);

            /// <summary>
            /// Change notifications may arrive off the UI thread, so the method resumes on the UI
            /// scheduler before touching the tint.
            /// </summary>
            async void OnChannelChanged(ISNChannel channel) {
                await GGDirector.UIScheduler;
                if(channel.Online) {
                    imageView.TintColor = ONLINE_COLOR;
                } else {
                    imageView.TintColor = OFFLINE_COLOR;
                }
            }

            /// <summary>
            /// Shows an action sheet with Video and Events choices, passing the snapshot task so
            /// the sheet can show a preview, then runs the chosen action; a cancelled sheet ends
            /// silently and any other failure is only logged.
            /// </summary>
            async void OnTap() {
                if(Item.Channel == null) return;
                
                try {
                    var actions = new[] {
                        new { Icon = Constants.ic_videocam_white_48dp, Text = Localization.T("Video"), Action = (Action)OnVideo },
                        new { Icon = Constants.ic_search_white_48dp, Text = Localization.T("Events"), Action = (Action)OnEvents },
                    };

                    var act = await SNActionSheetView2.Show(this, actions, _ => _.Icon, _ => _.Text, DownloadSnapshot());
                    act.Action();
                } catch(TaskCanceledException) {
                } catch(Exception ex) {
                    GGDebug.LogException(ex);
                }
            }
            
            /// <summary>
            /// Picks the stream with the fewest pixels (1920x1080 = 2,073,600 loses to 640x360 =
            /// 230,400), fits its size into 240x240 and requests a snapshot of that size from the
            /// channel.
            /// </summary>
            async Task<byte[]> DownloadSnapshot() {
                var stream = Item.Channel.GetStreams().OrderBy(it => it.Width * it.Height).First();
                var streamSize = new SizeF(stream.Width, stream.Height);
                var snapshotSize = streamSize.ResizeToFitIn(240, 240).ToSize();
                return await Item.Channel.DownloadSnapshotAsync(snapshotSize.Width, snapshotSize.Height);
            }
            
            void OnVideo() {
                if(Item.Channel != null) OpenVideoAction.TryInvoke(Item.Channel);
            }

            void OnEvents() {
                if(Item.Channel != null) {
                    // Events view opens filtered to this one channel with a count of 120.
                    OpenEventsAction.TryInvoke(new SNEventFilter(count: 120, channels: new[] { Item.Channel }));
                }
            }
            
            /// <summary>
            /// Set by SNLocationPlanScreen when the marker is created; TryInvoke is used on both so
            /// an unset action is tolerated.
            /// </summary>
            public Action<ISNChannel> OpenVideoAction = null;
            public Action<SNEventFilter> OpenEventsAction = null;
            IDisposable subscription = null;
        }
        
        readonly ISNZone location;
        readonly SNZoomableView zoomableView;
        readonly GGView contentView;
        readonly GGImageView planImageView;
        readonly GGTextView noPlansTextView;
        readonly GGTextView errorLoadingView;
        readonly GGTextView titleView;
        readonly GGImageButtonView menuButton;
        readonly GGActivityLineView activityView;
        readonly SNSidemenu sidemenuView;

        public Action<ISNChannel> OpenVideoAction = null;
        public Action<SNEventFilter> OpenEventsAction = null;
        /// <summary>
        /// Plan image size scaled so its longer side is 2000; empty while no image is loaded, which
        /// UpdatePlanItemsPositions treats as no image.
        /// </summary>
        Size imageContentSize;
        /// <summary>
        /// Replaced on each OnEnter through NewCts and passed to DeleteCts in OnExit; its token is
        /// what StartCamerasState receives.
        /// </summary>
        CancellationTokenSource cts;

        /// <summary>
        /// Public so the last shown plan can be chosen again the next time the screen is entered;
        /// OnEnter falls back to the first plan when this id no longer matches.
        /// </summary>
        public string LastActivePlanId = null;
        
        public SNLocationPlanScreen(ISNZone location) {
            this.location = location;

            // Layout uses a 56-unit header; the zoomable area starts at y 56 and takes the rest of
            // the height.
            var w = Size.Width;
            var h = Size.Height;
            var headerH = 56;
            var contentH = h - 56;

            SubViews.AddRange(
                noPlansTextView = new GGTextView(Localization.T("No plans"), w, h) {
                    Center = new PointF(w/2, h/2),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    Visible = false,
                    TextColor = Color.Gray,
                },
                errorLoadingView = new GGTextView(Localization.T("Load failed"), w, h) {
                    Center = new PointF(w/2, h/2),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    Visible = false,
                },
                zoomableView = new SNZoomableView(w, contentH) {
                    Position = new PointF(0, 56),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    SubViews = {
                        (contentView = new GGView(w, contentH) {
                            Position = new PointF(0, 56),
                            AutoresizingMask = Autoresizing.LeftRightTopBottom,
                            SubViews = {
                                (planImageView = new GGImageView(w, contentH) {
                                    Center = new PointF(w/2, contentH/2),
                                    AutoresizingMask = Autoresizing.LeftRightTopBottom,
                                    ScaleType = GGImageView.ScaleTypes.Fit,
                                })
                            }
                        })
                    }
                },

                new GGView(w, 40) {
                    Position = new PointF(0, -35),
                    AutoresizingMask = Autoresizing.WidthBottom,
                    BackgroundColor = Constants.menu_color,
                },

                new GGView(w, headerH) {
                    AutoresizingMask = Autoresizing.WidthBottom,
                    BackgroundColor = Constants.menu_color,
                    SubViews = {
                        (titleView = new GGTextView(location.Name, w-100, headerH) {
                            Position = new PointF(50, 0),
                            AutoresizingMask = Autoresizing.WidthHeight,
                            TailTruncation = true,
                            TextSize = 22,
                            TextColor = Constants.menu_title_color,
                        }),

                        new GGImageButtonView(Constants.ic_arrow_back_white_48dp, 48, 48, () => this.BackAction.TryInvoke()) {
                            Center = new PointF(25, headerH/2),
                            AutoresizingMask = Autoresizing.RightBottom,
                            TintColor = Constants.main_action_color
                        },

                        (menuButton = new GGImageButtonView(Constants.ic_menu_white_48dp, 48, 48, () => this.sidemenuView.Show()) {
                            Center = new PointF(w-25, headerH/2),
                            AutoresizingMask = Autoresizing.LeftHeight,
                            TintColor = Constants.main_action_color,
                            Visible = false,
                        })
                    }
                },
                
                activityView = new GGActivityLineView(Constants.primary_color, w, 15) {
                    Position = new PointF(0, 56),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    Visible = false
                },
                
                sidemenuView = new SNSidemenu(w, h)
            );
            
            // The image's content-size stream drives the zoom content size, and contentView size
            // changes reposition the markers; both hookups are undone through Disposables.
            Disposables.Add(planImageView.ContentSize.Subscribe(PlanImageView_ContentSizeChange));
            contentView.SizeChanged += ContentView_SizeChanged;
            Disposables.Add(() => contentView.SizeChanged -= ContentView_SizeChanged);
        }

        /// <summary>
        /// Runs on every entry: clears the previous plan, starts camera state tracking under a
        /// fresh token, loads the plan list and selects one plan. Any failure in these steps is
        /// logged and shows the load-error text.
        /// </summary>
        public override async void OnEnter() {
            GGDebug.Trace();
            base.OnEnter();
            
            ClearPlan();

            try {
                var token = GGUtils.NewCts(ref cts).Token;
                location.StartCamerasState(token);
                errorLoadingView.Visible = false;
                activityView.Visible = true;

                // The Using scope hides the activity line when the block ends, including when
                // GetPlans or SelectPlan throws.
                using(GGUtils.Using(() => activityView.Visible = false)) {
                    var plans = await location.GetPlans();
                    sidemenuView.Hide();
                    sidemenuView.Items.Clear();
                    // Release builds show the menu only for two or more plans, because a single
                    // plan needs no switching; debug builds show it for one or more.
                    if(plans.Length > (GGUtils.IsDebug ? 0 : 1))  {
                        menuButton.Visible = true;
                        foreach(var plan in plans) {
                            // Each menu entry captures its own plan; SelectPlan is started without
                            // awaiting, and SelectPlan hides the side menu itself.
                            sidemenuView.Items.Add(new SNSidemenuItem(Constants.ic_map_white_48dp, plan.Name, () => SelectPlan(plan).DoNotAwait()));
                        }
                    } else {
                        menuButton.Visible = false;
                    }

                    // With no plans at all nextPlan is null, and SelectPlan then shows the "No
                    // plans" text.
                    var nextPlan = plans.FirstOrDefault(it => it.Id == LastActivePlanId) ?? plans.FirstOrDefault();
                    await SelectPlan(nextPlan);
                }
            } catch(Exception ex) {
                GGDebug.LogException(ex);
                errorLoadingView.Visible = true;
            }
        }

        public override void OnExit() {
            base.OnExit();
            
            GGUtils.DeleteCts(ref cts);
        }

        void ContentView_SizeChanged(object sender, EventArgs e) {
            UpdatePlanItemsPositions();
        }

        /// <summary>
        /// Scales the image so its longer side becomes exactly 2000, enlarging small images too,
        /// and pads the zoom content by 40: 1000x500 gives ratios 2 and 4, the smaller one 2 wins,
        /// so imageContentSize is 2000x1000 and the zoom content 2040x1040. An empty size restores
        /// the 1024x768 default.
        /// </summary>
        void PlanImageView_ContentSizeChange(Size size) {
            GGDebug.Trace(size.Width, size.Height);
            if(size.IsEmpty) {
                imageContentSize = size;
                zoomableView.ContentSize = new SizeF(1024, 768);
            } else {
                var w_ratio = 2000/(float)size.Width;
                var h_ratio = 2000/(float)size.Height;
                var ratio = GGUtils.Min(w_ratio, h_ratio);
                imageContentSize = new SizeF(size.Width * ratio, size.Height * ratio).ToSize();
                zoomableView.ContentSize = imageContentSize + new SizeF(40, 40);
            }
        }

        /// <summary>
        /// A null plan shows the "No plans" state; otherwise the markers are rebuilt before the
        /// image loads, so they are first laid out with whatever imageContentSize is current and
        /// are moved again when the new image's size arrives.
        /// </summary>
        async Task SelectPlan(ISNPlan plan) {
            sidemenuView.Hide();
            LastActivePlanId = plan?.Id;
            activityView.Visible = true;

            using(GGUtils.Using(() => activityView.Visible = false)) {
                while(contentView.SubViews.Count > 1) contentView.SubViews.RemoveAt(1);
                if(plan == null) {
                    titleView.Text = location.Name;
                    noPlansTextView.Visible = true;
                    zoomableView.Visible = false;
                    return;
                }

                titleView.Text = plan.Name;
                noPlansTextView.Visible = false;
                zoomableView.Visible = true;
                
                foreach(var item in plan.Items) {
                    // Markers start hidden until UpdatePlanItemsPositions places them; their
                    // actions read the screen's fields at tap time, so later assignments to them
                    // still take effect.
                    contentView.SubViews.Add(new PlanItemView {
                        Item = item,
                        Visible = false,
                        OpenVideoAction = it => OpenVideoAction.TryInvoke(it),
                        OpenEventsAction = it => OpenEventsAction.TryInvoke(it),
                    });
                }
                
                UpdatePlanItemsPositions();
                try {
                    var bytes = await plan.DownloadImageAsync();
                    planImageView.ImageSource = new GGImageSource(bytes);
                    // Zero is below any allowed scale, so SNZoomableView clamps it up to its
                    // minimum, showing the whole plan zoomed out.
                    zoomableView.CurrentScale = 0;
                } catch(Exception ex) {
                    GGDebug.LogException(ex);
                    // A failed image download leaves the markers in place over an empty image
                    // area; it is logged and not shown as a load error.
                    planImageView.ImageSource = null;
                }
            }
        }

        /// <summary>
        /// Resets to a blank screen before OnEnter loads again, keeping planImageView at index 0
        /// and removing only the markers.
        /// </summary>
        void ClearPlan() {
            while(contentView.SubViews.Count > 1) contentView.SubViews.RemoveAt(1);
            activityView.IsVisible = false;
            titleView.Text = "";
            noPlansTextView.IsVisible = false;
            planImageView.ImageSource = null;
        }
        
        /// <summary>
        /// Fits the image, keeping its aspect, into contentView less a 25 margin on each side,
        /// centres it, then places each marker at fractions Item.X and Item.Y of that rectangle.
        /// For example, in a 1040x1040 contentView with a fitted size of 990x495, x is 25 and y is
        /// 272.5, so an item at (0.5, 0.5) is centred at (520, 520).
        /// </summary>
        void UpdatePlanItemsPositions() {
            // The local copy shadows the field; both hold the same scaled image size.
            var imageContentSize = this.imageContentSize;
            var x = 25f;
            var y = 25f;
            var w = contentView.Size.Width - 2 * x;
            var h = contentView.Size.Height - 2 * y;
            if(imageContentSize.Width > 0 && imageContentSize.Height > 0) {
                planImageView.Visible = true;
                var fitted = GGUtils_Shared.ReaspectDown(
                    new SizeF(w, h),
                    imageContentSize.Width, imageContentSize.Height);
                w = fitted.Width;
                h = fitted.Height;
                x = (contentView.Size.Width - w) / 2;
                y = (contentView.Size.Height - h) / 2;
                planImageView.SetSize(w, h);
                planImageView.SetPosition(x, y);
            } else {
                // Without an image the markers are spread over the plain 25-inset rectangle
                // instead.
                planImageView.Visible = false;
            }

            foreach(var v in contentView.SubViews.OfType<PlanItemView>()) {
                v.SetCenter(x + w * v.Item.X, y + h * v.Item.Y);
                v.Visible = true;
            }
        }
    }
}
