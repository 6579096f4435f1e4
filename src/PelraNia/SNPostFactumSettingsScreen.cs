/*
 * Shows a channel's snapshot under a drawing overlay where the user marks a region with one of
 * three polygon tools, then returns the points through SaveRegionAction. The constructor lays out
 * a menu bar with back, apply and tool buttons, an activity line, the image view, and a grid over
 * the image that holds the tools. It also subscribes to the image's content size, so the tools are
 * built for the frame size. OnEnter loads the snapshot into the image view. The tool buttons keep
 * one tool visible, and OnApply reads the points of that tool.
 */
using TORVITRO;
using PelraNia.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;

namespace PelraNia
{
    public class SNPostFactumSettingsScreen : SNScreen
    {
        /// <summary>
        /// The tool views stay null until the first ContentSize value arrives, and OnApply and the
        /// tool buttons read them unchecked, so those handlers depend on that value having arrived
        /// first.
        /// </summary>
        private readonly GGImageView imageView;
        private readonly GGActivityLineView activityView;
        private readonly GGGridView contentGrid;
        private SNPolygonToolView tool2View;
        private SNPolygonToolView tool4View;
        private SNPolygonToolView toolAbandoned4View;

        private readonly ISNChannel channel;
        private readonly ISNChannelStream stream;
        private readonly DateTime time;

        public Action<SNPostFactumResult> SaveRegionAction = null;

        public SNPostFactumSettingsScreen(ISNChannel channel, DateTime time)
        {
            this.channel = channel;
            // The stream's dimensions serve as the frame size while the image has no size yet.
            this.stream = SNUtils.GetDefaultStream(channel);
            this.time = time;

            // Size is read once here, and the child frames below are computed from it; later size
            // changes are left to each view's AutoresizingMask.
            float width = Size.Width;
            float height = Size.Height;

            BackgroundColor = Color.Black;
            // The image view and the grid share position and size, both starting half a point
            // above the menu's bottom at menu_height - 0.5; the activity line at menu_height
            // covers their top 15.
            SubViews.AddRange(new GGView[] {
                new GGView(width, Constants.menu_height) {
                    AutoresizingMask = GGView.Autoresizing.WidthBottom,
                    BackgroundColor = Constants.menu_color,
                    SubViews =
                    {
                        new GGTextView(channel.Name, width - 50 - 210, Constants.menu_height) {
                            // The title is width - 50 - 210 wide: 50 on the left for the back
                            // button centred at 25, and 210 on the right for buttons reaching
                            // width - 185 - 24 = width - 209; width 400 gives 140.
                            Position = new PointF(50, 0),
                            AutoresizingMask = GGView.Autoresizing.WidthHeight,
                            TailTruncation = true,
                            TextSize = 22,
                            TextColor = Constants.menu_title_color
                        },
                        new GGImageButtonView(
                            Constants.ic_arrow_back_white_48dp,
                            Constants.button_size,
                            Constants.button_size,
                            () => GGUtils.TryInvoke(BackAction)) {
                                Center = new PointF(25, Constants.menu_height / 2),
                                AutoresizingMask = GGView.Autoresizing.RightHeight,
                                TintColor = Constants.main_action_color,
                            },
                        new GGImageButtonView(
                            Constants.ic_check_white_48dp,
                            Constants.button_size,
                            Constants.button_size,
                            OnApply) {
                                Center = new PointF(width - 25, Constants.menu_height / 2),
                                AutoresizingMask = GGView.Autoresizing.LeftHeight,
                                TintColor = Constants.main_action_color,
                            },

                        new GGView(2, 32) {
                            Center = new PointF(width - 55, Constants.menu_height / 2),
                            AutoresizingMask = GGView.Autoresizing.LeftHeight,
                            BackgroundColor = Color.FromArgb(0x3f, Color.White)
                        },
                        new GGImageButtonView(
                            Constants.tool_line,
                            Constants.button_size,
                            Constants.button_size,
                            OnLineTool) {
                                Center = new PointF(width - 10 - 75, Constants.menu_height / 2),
                                AutoresizingMask = GGView.Autoresizing.LeftHeight,
                                TintColor = Constants.main_action_color,
                            },
                        new GGImageButtonView(
                            Constants.tool_rectangle,
                            Constants.button_size,
                            Constants.button_size,
                            OnRectTool) {
                                Center = new PointF(width - 10 - 125, Constants.menu_height / 2),
                                AutoresizingMask = GGView.Autoresizing.LeftHeight,
                                TintColor = Constants.main_action_color,
                            },
                        new GGImageButtonView(
                            Constants.ic_work_white_48pt_2x,
                            Constants.button_size,
                            Constants.button_size,
                            OnAbandonedTool) {
                                Center = new PointF(width - 10 - 175, Constants.menu_height / 2),
                                AutoresizingMask = GGView.Autoresizing.LeftHeight,
                                TintColor = Constants.main_action_color,
                            },
                        }
                    },
                activityView = new GGActivityLineView(Color.White, width, 15) {
                    Position = new PointF(0, Constants.menu_height),
                    AutoresizingMask = GGView.Autoresizing.WidthHeight,
                    Visible = false
                },
                imageView = new GGImageView(width, height - Constants.menu_height) {
                    Position = new PointF(0, Constants.menu_height - 0.5f),
                    AutoresizingMask = GGView.Autoresizing.WidthHeight,
                },
                contentGrid = new GGGridView(width, height - Constants.menu_height) {
                    Position = new PointF(0, Constants.menu_height - 0.5f),
                    AutoresizingMask = GGView.Autoresizing.WidthHeight,
                }
                });

            imageView.ContentSize.Subscribe(size => {
                GGDebug.Trace(size);

                // A zero size means no image yet. The first time, the stream's size stands in;
                // once the tools exist, an empty size is ignored so drawn points are kept.
                if (size.Width == 0 || size.Height == 0)
                {
                    // initial case
                    if (tool2View != null) return;
                    size = new Size(stream.Width, stream.Height);
                }
                // If the frame size matches the current tools, nothing is rebuilt. Example: tools
                // built at 1920x1080 from the stream are rebuilt for a 1280x720 snapshot, and a
                // second 1280x720 value returns here.
                if (tool2View != null && size.Width == tool2View.frameWidth && size.Height == tool2View.frameHeight) return;

                // A rebuild replaces all three tools, discarding any points drawn and making the
                // line tool the visible one again.
                contentGrid.SubViews.Clear();
                // All three tools share cell 0,0 and the same frame size; only the 2-point tool
                // starts visible.
                contentGrid.Cells.Add(tool2View = new SNPolygonToolView(2, width, height - Constants.menu_height, size.Width, size.Height, Color.Red), 0, 0);
                contentGrid.Cells.Add(tool4View = new SNPolygonToolView(4, width, height - Constants.menu_height, size.Width, size.Height, Color.Red) { Visible = false }, 0, 0);
                contentGrid.Cells.Add(toolAbandoned4View = new SNPolygonToolView(4, width, height - Constants.menu_height, size.Width, size.Height, Color.Orange) { Visible = false }, 0, 0);
            });
        }

        /// <summary>
        /// async void, so the caller cannot await the load; the try/catch keeps an exception from
        /// the snapshot load from escaping.
        /// </summary>
        public override async void OnEnter()
        {
            base.OnEnter();

            try
            {
                activityView.Visible = true;

                var bytes = await SNUtils.GetSnapshotAsync(channel);

                // A null snapshot leaves the image empty with no error; the lambda returns the
                // same captured array each time it is called.
                if (bytes != null)
                    imageView.ImageSource = new GGImageSource(() => bytes);

                // Skipped when the load throws; the catch then hides the activity line.
                activityView.Visible = false;
            }
            catch (Exception ex)
            {
                GGDebug.LogException(ex);
                activityView.Visible = false;
            }
        }

        private void OnApply()
        {
            // Checks the line tool, then the rectangle tool; if both are hidden, the abandoned
            // tool's points are used.
            var points = tool2View.Visible
                ? tool2View.Points
                : tool4View.Visible
                ? tool4View.Points
                : toolAbandoned4View.Points;

            // Each point becomes a two-element [X, Y] array, so points (10,20) and (30,40) give
            // [[10,20],[30,40]].
            var arr = points.Select(it => new[] { it.X, it.Y }).ToArray();

            // The frame size comes from the abandoned tool, which is built with the same frame
            // size as the other two, so it matches whichever tool was used.
            GGUtils.TryInvoke(SaveRegionAction, new SNPostFactumResult
            {
                Points = arr,
                IsAbandoned = toolAbandoned4View.IsVisible,
                DefaultFrameWidth = toolAbandoned4View.frameWidth,
                DefaultFrameHeight = toolAbandoned4View.frameHeight
            });
            
            // BackAction runs after SaveRegionAction, so the caller has the result before the
            // screen is left.
            GGUtils.TryInvoke(BackAction);
        }
        /// <summary>
        /// Each tool handler shows its own tool and hides the other two, the state that OnApply
        /// relies on.
        /// </summary>
        private void OnLineTool()
        {
            tool2View.Visible = true;
            tool4View.Visible = false;
            toolAbandoned4View.Visible = false;
        }
        private void OnRectTool()
        {
            tool2View.Visible = false;
            tool4View.Visible = true;
            toolAbandoned4View.Visible = false;
        }
        private void OnAbandonedTool()
        {
            tool2View.Visible = false;
            tool4View.Visible = false;
            toolAbandoned4View.Visible = true;
        }
    }
}
