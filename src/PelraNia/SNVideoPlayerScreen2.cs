/*
 * Plays one channel's video full screen, either live or from the archive, with a timeline, PTZ
 * camera control, a strip of nearby cameras, an event filter and a side menu for snapshots and
 * sharing. Taps and video-loop reports become triggers for a state machine. Its start actions put
 * a (time, token) request in a queue, and a long-running loop takes each request, connects the
 * player, and reports progress back as more triggers. Each state change is mapped to control
 * visibility in one place. OnEnter must run before any trigger is posted, because it creates the
 * screen token that start actions use; OnExit cancels that token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Disposables;

using Android.Views;

using TORVITRO;

using Machine = PelraNia.SNStateMachine<PelraNia.SNVideoPlayerScreen2.States, PelraNia.SNVideoPlayerScreen2.TriggerTypes, PelraNia.SNVideoPlayerScreen2.Trigger>;

namespace PelraNia
{
	public class SNVideoPlayerScreen2 : SNScreen, IMainWindowColor
	{
		/// <summary>
		/// Set by the owner of the screen; called with a nearby camera and its event time plus
		/// Constants.event_start_timespan when that camera's miniature is opened.
		/// </summary>
		public Action<Interfaces.ISNChannel, DateTime> OpenAnotherChannelAction;

		/// <summary>
		/// Set by the owner; the filter view's draw-region request is forwarded here through
		/// GGUtils.TryInvoke, so nothing happens while it is unset.
		/// </summary>
		internal Action<Action<SNPostFactumResult>> OpenDrawRegionAction;

		/// <summary>
		/// Playback mode that outlives one OnEnter/OnExit cycle: OnEnter turns it into the first
		/// trigger, and StartStateMachine uses it to choose between the two cancelled states.
		/// </summary>
		enum SavedStates
		{
			PlayingLive,
			PlayingTime,
			PausedTime,
			PlayingPtz
		}

		/// <summary>
		/// Each state except Initial and the cancelled pair comes in a normal form and a PTZ form,
		/// and the normal forms also split on whether the header and archive controls are shown.
		/// CancelledPtz and Cancelled appear in no transition; they are only applied directly once
		/// the machine stops.
		/// </summary>
		internal enum States
		{
			Initial,  

			RestartingUiVisible, RestartingPtz,
			ConnectingUiVisible, ConnectingPtz,
			PlayingUiVisible, PlayingUiHidden, PlayingPtz,
			FailedUiVisible, FailedPtz,
			FinishedUiVisible, FinishedUiHidden,
			CancelledPtz, Cancelled      
		}

		/// <summary>
		/// The Tap triggers come from controls and the Video triggers from StartVideoPlayingLoop.
		/// </summary>
		internal enum TriggerTypes
		{
			TapPlay,
			TapPause,
			TapTimeline,
			TapToggleUIVisibility,
			TapPtzOpen,
			TapPtzClose,

			VideoConnecting, VideoPlaying, VideoFinished, VideoFailed
		}

		/// <summary>
		/// Payload of a trigger: Time is read by ActionStartVideoTimeline, and Text carries a
		/// failure message to ActionSetErrorMessage; the unused field keeps its default.
		/// </summary>
		internal class Trigger
		{
			internal DateTime Time;
			internal string Text;
		}

		readonly SNStateMachine<States, TriggerTypes, Trigger> machine;
		/// <summary>
		/// Wall-clock start of the current stream; the shown playing time is always this plus
		/// videoView.PlayingPTS. It is first set from GetUriForTime and then replaced by the
		/// stream's own playback-since value once that arrives.
		/// </summary>
		DateTime playbackSince;

		readonly Interfaces.ISNChannel channel;
		readonly Interfaces.ISNPtz ptz;

		readonly GGView headerView;
		readonly GGView notHiddeableView;

		readonly GGTextView timeTextView;
		readonly GGImageButtonView noAudioView;
		readonly GGImageButtonView ptzCloseButton;
		readonly GGImageButtonView ptzHomeButton;

		readonly SNPtzControl ptzControl;
		readonly SNZoomControl zoomControl;

		readonly GGOpenglCustomView canvasView;
		readonly GGVideoView2 videoView;

		readonly SNSidemenu sidemenuView;
		readonly GGImageButtonView playButton, pauseButton;
		readonly SNTimelineView2 timelineView;
		readonly GGView archiveControls;

		readonly GGActivityView activityIndicator;
		readonly GGTextView errorView, errorMessageView;

		/// <summary>
		/// Shared with the filter view. CreateTimelineSource copies it before each query, so its
		/// Since, Until and Count are never changed by loading.
		/// </summary>
		Interfaces.SNEventFilter timelineFilter;

		/// <summary>
		/// cts lives from OnEnter to OnExit and ends all three loops. videoCts belongs to the
		/// current connection attempt and is created from cts.Token, so leaving the screen also
		/// ends an attempt.
		/// </summary>
		CancellationTokenSource cts, videoCts;
		/// <summary>
		/// Hands start requests from state-machine actions to StartVideoPlayingLoop.
		/// DateTime.MaxValue means live, and GetNextAwaitableTime drops any entry whose token is
		/// already cancelled.
		/// </summary>
		readonly ConcurrentQueue<Tuple<DateTime, CancellationToken>> awaitableTime;

		readonly GGButtonView filterViewBack;
		readonly SNFilterView filterView;

		readonly GGRecyclerView nearestCamerasView;
		readonly GGActivityView activityNearestCamerasView;
		readonly GGTextView noDataTextView;

		readonly GGImageButtonView nearestCamerasShowButton;
		readonly GGImageButtonView nearestCamerasHideButton;

		SavedStates savedState;

		public SNVideoPlayerScreen2(Interfaces.ISNChannel channel, DateTime? time)
		{
			this.channel = channel;
			// May be null; the header button then shows the not-available icon, and OnPtzOpen and
			// OnPtzHome do nothing.
			ptz = channel.GetPtz();
			awaitableTime = new ConcurrentQueue<Tuple<DateTime, CancellationToken>>();
			timelineFilter = new Interfaces.SNEventFilter(120, null, channel);
			// No time means live; a time plays the archive from there.
			savedState = time.HasValue ? SavedStates.PlayingTime : SavedStates.PlayingLive;
			playbackSince = time ?? DateTime.Now.ToUniversalTime();

			// Every child view is sized from this screen's size and kept in place by autoresizing
			// masks, so positions below are offsets in these units.
			var width = Size.Width;
			var height = Size.Height;
			// Height of the timeline strip. It is used both to place the timeline and to lift the
			// play and pause buttons 50 above it.
			var timelineHeight = 110f;

			BackgroundColor = Color.Black;
			SubViews.AddRange(
				new GGView[] {
					(videoView = new GGVideoView2(width, height) {
						AutoresizingMask = Autoresizing.WidthHeight
					}),
					(canvasView = new GGOpenglCustomView(width, height) {
						AutoresizingMask = Autoresizing.WidthHeight,
						Gestures = { new GGTapGesture(OnToggleUITap) }
					}),
					(zoomControl = new SNZoomControl(width, height, OnZoomTransform, OnToggleUITap) {
						AutoresizingMask = Autoresizing.WidthHeight,
						SubViews = {
							new GGImageButtonView(Constants.ic_fullscreen_white_48pt_2x, 48, 48, OnCloseZoomTap) {
								// Exit button for zoom mode, in the bottom-right corner 25 units
								// in from each edge of the zoom layer.
								Center = new PointF(width - 25, height - 25),
								AutoresizingMask = Autoresizing.LeftTop,
								TintColor = Constants.main_action_color
							}
						}
					}),
					(ptzControl = new SNPtzControl(ptz, width, height) {
						AutoresizingMask = Autoresizing.WidthHeight
					}),
					(notHiddeableView = new GGView(width, height) {
						AutoresizingMask = Autoresizing.WidthHeight,
						SubViews = {
							(timeTextView = new GGTextView("", width / 2 - 32, 44) {
								Position = new PointF(8, 0),
								AutoresizingMask = Autoresizing.RightBottom,
								TextAlign = GGView.ViewAlign.LEFT,
								TextSize = 13,
								TextColor = Color.White
							}),
							(noAudioView = new GGImageButtonView(Constants.ic_volume_off_white_48dp, 48, 48, null) {
								Center = new PointF(width - 25, 28),
								AutoresizingMask = Autoresizing.LeftBottom,
								TintColor = Constants.main_action_color,
								Visible = false
							}),
							(ptzCloseButton = new GGImageButtonView(Constants.icon_ptz_on, 48, 48, OnPtzClose) {
								Center = new PointF(25, 28),
								AutoresizingMask = Autoresizing.RightBottom
							}),
							(ptzHomeButton = new GGImageButtonView(Constants.ic_home_white_48dp, 48, 48, OnPtzHome) {
								Center = new PointF(75, 28),
								AutoresizingMask = Autoresizing.RightBottom,
								TintColor = Constants.main_action_color
							}),
							(activityIndicator = new GGActivityView(false, 50, 50) {
								Center = new PointF(width / 2, height / 2),
								AutoresizingMask = Autoresizing.LeftRightTopBottom
							}),
							// The message sits inside the error view, so both show and hide together.
							(errorView = new GGTextView(Localization.T("Error of playing video"), width, 100) {
								Center = new PointF(width / 2, height / 2),
								AutoresizingMask = Autoresizing.Width | Autoresizing.TopBottom,
								TextLineAlign = TORVITRO.TextLineAlign.Top,
								TextSize = 18,
								TextColor = Constants.error_text_color,
								SubViews = {
									(errorMessageView = new GGTextView("", width, 70) {
										Position = new PointF(0, 30),
										AutoresizingMask = Autoresizing.WidthHeight,
										TextLineAlign = TORVITRO.TextLineAlign.Top,
										TextSize = 14,
										TextColor = Color.White
									})
								}
							})
						}
					}),
					// Full-screen in screen coordinates: the timeline at the bottom, where
					// CanvasView_Drawing draws it, and the nearby-cameras strip under the header.
					(archiveControls = new GGView(width, height) {
						AutoresizingMask = Autoresizing.WidthHeight,
						SubViews = {
							(timelineView = new SNTimelineView2(width, timelineHeight, playbackSince, channel.Zone.GetUtcOffset) {
								Position = new PointF(0, height - timelineHeight),
								AutoresizingMask = Autoresizing.WidthTop
							}),
							(playButton = new GGImageButtonView(Constants.ic_play_arrow_white_48dp, 56, 80, 80, OnPlayTap) {
								Center = new PointF(width / 2, height - timelineHeight - 50),
								AutoresizingMask = Autoresizing.Left | Autoresizing.Right | Autoresizing.Top
							}),
							(pauseButton = new GGImageButtonView(Constants.ic_pause_white_48dp, 56, 80, 80, OnPauseTap) {
								Center = new PointF(width / 2, height - timelineHeight - 50),
								AutoresizingMask = Autoresizing.Left | Autoresizing.Right | Autoresizing.Top
							}),
							(nearestCamerasView = new GGRecyclerView(GGOrientation.Horizontal, OnNearestCameraCreate, OnNearestCameraFill) {
								Size = new SizeF(width, 100),
								Position = new PointF(0, -44),
								AutoresizingMask = Autoresizing.WidthBottom,
								BackgroundColor = Constants.menu_color_transparent,
								IsVisible = false,
								Layout = new GGRecyclerView.AspectHorizontalLayout {
									Padding = 0,
									ColumnSpacing = 0
								}
							}),
							(activityNearestCamerasView = new GGActivityView(false, 40, 40) {
								Center = new PointF(width / 2, 106),
								AutoresizingMask = Autoresizing.Left | Autoresizing.Right | Autoresizing.Bottom,
								IsVisible = false
							}),
							(noDataTextView = new GGTextView(Localization.T("No nearby cameras"), width, 100) {
								Position = new PointF(0, 56),
								AutoresizingMask = Autoresizing.WidthBottom,
								TextSize = 15,
								TextColor = Color.White,
								IsVisible = false
							}),
							(nearestCamerasShowButton = new GGImageButtonView(Constants.ic_expand_more_white_48dp, 48, 48, OnShowNearestCameras) {
								Position = new PointF(width / 2 - 24, 56),
								AutoresizingMask = Autoresizing.Left | Autoresizing.Right | Autoresizing.Bottom,
								TintColor = Constants.main_action_color
							}),
							(nearestCamerasHideButton = new GGImageButtonView(Constants.ic_expand_less_white_48dp, 48, 48, OnHideNearestCameras) {
								Position = new PointF(width / 2 - 24, 56),
								AutoresizingMask = Autoresizing.Left | Autoresizing.Right | Autoresizing.Bottom,
								TintColor = Constants.main_action_color,
								IsVisible = false
							})
						}
					}),
					(headerView = new GGView(width, 56) {
						AutoresizingMask = Autoresizing.WidthBottom,
						BackgroundColor = Constants.menu_color_transparent,
						SubViews = {
							new GGTextView(channel.Name, width - 150, 56) {
								// The title starts after the 50-unit back button and is 150
								// narrower than the header, leaving room for the two right-hand
								// buttons at width-75 and width-25.
								Position = new PointF(50, 0),
								AutoresizingMask = Autoresizing.WidthHeight,
								TailTruncation = true,
								TextSize = 22,
								TextColor = Constants.menu_title_color
							},
							new GGImageButtonView(Constants.ic_arrow_back_white_48dp, 48, 48, () => GGUtils.TryInvoke(BackAction)) {
								Center = new PointF(25, 28),
								AutoresizingMask = Autoresizing.RightBottom,
								TintColor = Constants.main_action_color
							},
							new GGImageButtonView(ptz != null ? Constants.icon_ptz_off : Constants.icon_ptz_not_available, 48, 48, OnPtzOpen) {
								Center = new PointF(width - 75, 28),
								AutoresizingMask = Autoresizing.LeftBottom
							},
							new GGImageButtonView(Constants.ic_menu_white_48dp, 48, 48, () => sidemenuView.Show()) {
								Center = new PointF(width - 25, 28),
								AutoresizingMask = Autoresizing.LeftBottom,
								TintColor = Constants.main_action_color
							}
						}
					}),
					(sidemenuView = new SNSidemenu(width, height) {
						Items = {
							new SNSidemenuItem(Constants.ic_file_download_white_48pt_2x, Localization.T("Save frame to gallery"), OnSnapshot),
							new SNSidemenuItem(Constants.ic_camera_alt_white_48dp, Localization.T("Share frame"), OnShareSnapshot),
							new SNSidemenuItem(Constants.ic_link_white_48pt_2x, Localization.T("Share link"), OnShareLink),
							new SNSidemenuItem(Constants.ic_mail_outline_white_48pt_2x, Localization.T("Share by email"), OnShareByEmail),
							new SNSidemenuItem(Constants.ic_videocam_white_48dp, Localization.T("Resolution"), OnStream),
							new SNSidemenuItem(Constants.ic_filter_list_white_48dp, Localization.T("Filter"), OnShowFilterView)
						}
					}),
					(filterViewBack = new GGButtonView(width, height, OnHideFilterView) {
						AutoresizingMask = Autoresizing.WidthHeight,
						IsVisible = false,
						BackgroundColor = Color.FromArgb(192, Color.Black)
					}),
					(filterView = new SNFilterView(timelineFilter, false) {
						Size = new SizeF(300, height),
						Position = new PointF(width - 300, 0),
						AutoresizingMask = Autoresizing.LeftHeight,
						IsVisible = false,
						ApplyFilterCommand = OnFilterChanged,
						CloseViewCommand = OnHideFilterView,
						OpenDrawRegionAction = (it) => GGUtils.TryInvoke(OpenDrawRegionAction, it)
					})
				}
			);

			// The video view does not draw itself: it asks the OpenGL canvas to render, and the
			// canvas's Drawing handler draws the video.
			videoView.RequestRender += canvasView.RequestRender;
			canvasView.Drawing += CanvasView_Drawing;
			canvasView.Destroying += CanvasView_Destroying;
			// Set before the first draw so the timeline cursor starts at the requested time.
			// StartInfoUpdatingLoop takes over after OnEnter.
			timelineView.PlayingTime = playbackSince;
			// The subscription is kept in Disposables, so timeline taps stop reaching
			// OnTimelineTap once the screen is disposed.
			Disposables.Add(timelineView.TimeChanged.Subscribe(OnTimelineTap));

			// PTZ is always live: a stream that ends or fails there is reconnected after a pause,
			// while outside PTZ the play button restarts it.
			machine = new Machine();
			machine.StateChanged += ApplyState;
			// Each entry lists a source state, a trigger, a target state and the actions to run
			// for it. TapTimeline and TapPtzOpen restart the video from almost every normal state.
			// TapPause only stops it, and TapPlay resumes at the timeline's current time. Leaving
			// PTZ changes the state but starts nothing new, so a running live stream keeps
			// playing. Example: in PlayingPtz a VideoFailed trigger sets the error text, waits
			// 3000 ms, queues a live start and lands in FailedPtz, which goes to ConnectingPtz
			// when the loop reports VideoConnecting.
			machine.Transitions.AddRange(new[] {
				Machine.Create(States.Initial, TriggerTypes.TapTimeline, States.RestartingUiVisible, ActionStartVideoTimeline),
				Machine.Create(States.Initial, TriggerTypes.TapPtzOpen, States.RestartingPtz, ActionStartVideoLive),
				Machine.Create(States.Initial, TriggerTypes.TapPause, States.FinishedUiVisible, ActionStopVideo),

				Machine.Create(States.RestartingUiVisible, TriggerTypes.TapPause, States.FinishedUiVisible, ActionStopVideo),
				Machine.Create(States.RestartingUiVisible, TriggerTypes.TapTimeline, States.RestartingUiVisible, ActionStartVideoTimeline),
				Machine.Create(States.RestartingUiVisible, TriggerTypes.TapPtzOpen, States.RestartingPtz, ActionStartVideoLive),
				Machine.Create(States.RestartingUiVisible, TriggerTypes.VideoConnecting, States.ConnectingUiVisible),

				Machine.Create(States.ConnectingUiVisible, TriggerTypes.TapPause, States.FinishedUiVisible, ActionStopVideo),
				Machine.Create(States.ConnectingUiVisible, TriggerTypes.TapTimeline, States.RestartingUiVisible, ActionStartVideoTimeline),
				Machine.Create(States.ConnectingUiVisible, TriggerTypes.TapPtzOpen, States.RestartingPtz, ActionStartVideoLive),
				Machine.Create(States.ConnectingUiVisible, TriggerTypes.VideoPlaying, States.PlayingUiVisible),
				Machine.Create(States.ConnectingUiVisible, TriggerTypes.VideoFinished, States.FinishedUiVisible),
				Machine.Create(States.ConnectingUiVisible, TriggerTypes.VideoFailed, States.FailedUiVisible, ActionSetErrorMessage),

				Machine.Create(States.PlayingUiVisible, TriggerTypes.TapPause, States.FinishedUiVisible, ActionStopVideo),
				Machine.Create(States.PlayingUiVisible, TriggerTypes.TapTimeline, States.RestartingUiVisible, ActionStartVideoTimeline),
				Machine.Create(States.PlayingUiVisible, TriggerTypes.TapToggleUIVisibility, States.PlayingUiHidden),
				Machine.Create(States.PlayingUiVisible, TriggerTypes.TapPtzOpen, States.RestartingPtz, ActionStartVideoLive),
				Machine.Create(States.PlayingUiVisible, TriggerTypes.VideoFinished, States.FinishedUiVisible),
				Machine.Create(States.PlayingUiVisible, TriggerTypes.VideoFailed, States.FailedUiVisible, ActionSetErrorMessage),

				Machine.Create(States.PlayingUiHidden, TriggerTypes.TapToggleUIVisibility, States.PlayingUiVisible),
				Machine.Create(States.PlayingUiHidden, TriggerTypes.VideoFinished, States.FinishedUiHidden),
				Machine.Create(States.PlayingUiHidden, TriggerTypes.VideoFailed, States.FailedUiVisible, ActionSetErrorMessage),

				Machine.Create(States.FailedUiVisible, TriggerTypes.TapPlay, States.RestartingUiVisible, ActionStartVideo),
				Machine.Create(States.FailedUiVisible, TriggerTypes.TapPause, States.FinishedUiVisible, ActionStopVideo),
				Machine.Create(States.FailedUiVisible, TriggerTypes.TapTimeline, States.RestartingUiVisible, ActionStartVideoTimeline),
				Machine.Create(States.FailedUiVisible, TriggerTypes.TapPtzOpen, States.RestartingPtz, ActionStartVideoLive),

				Machine.Create(States.FinishedUiVisible, TriggerTypes.TapPlay, States.RestartingUiVisible, ActionStartVideo),
				Machine.Create(States.FinishedUiVisible, TriggerTypes.TapTimeline, States.RestartingUiVisible, ActionStartVideoTimeline),
				Machine.Create(States.FinishedUiVisible, TriggerTypes.TapToggleUIVisibility, States.FinishedUiHidden),
				Machine.Create(States.FinishedUiVisible, TriggerTypes.TapPtzOpen, States.RestartingPtz, ActionStartVideoLive),

				Machine.Create(States.FinishedUiHidden, TriggerTypes.TapToggleUIVisibility, States.FinishedUiVisible),

				Machine.Create(States.RestartingPtz, TriggerTypes.TapPtzClose, States.RestartingUiVisible),
				Machine.Create(States.RestartingPtz, TriggerTypes.VideoConnecting, States.ConnectingPtz),

				Machine.Create(States.ConnectingPtz, TriggerTypes.TapPtzClose, States.ConnectingUiVisible),
				Machine.Create(States.ConnectingPtz, TriggerTypes.VideoPlaying, States.PlayingPtz),
				Machine.Create(States.ConnectingPtz, TriggerTypes.VideoFinished, States.RestartingPtz, ActionWaitForReconect, ActionStartVideoLive),
				Machine.Create(States.ConnectingPtz, TriggerTypes.VideoFailed, States.FailedPtz, ActionSetErrorMessage, ActionWaitForReconect, ActionStartVideoLive),

				Machine.Create(States.PlayingPtz, TriggerTypes.TapPtzClose, States.PlayingUiVisible),
				Machine.Create(States.PlayingPtz, TriggerTypes.VideoFinished, States.RestartingPtz, ActionWaitForReconect, ActionStartVideoLive),
				Machine.Create(States.PlayingPtz, TriggerTypes.VideoFailed, States.FailedPtz, ActionSetErrorMessage, ActionWaitForReconect, ActionStartVideoLive),

				// The reconnect is already queued when a close tap gets here.
				Machine.Create(States.FailedPtz, TriggerTypes.TapPtzClose, States.RestartingUiVisible),
				Machine.Create(States.FailedPtz, TriggerTypes.VideoConnecting, States.ConnectingPtz),
			});
			// Any other trigger keeps the state: a tap on a control that state hides, or a report
			// from an attempt that a newer one has replaced.
			foreach (States state in Enum.GetValues(typeof(States)))
			{
				// Ignore rules are added for every state and trigger pair, including pairs that
				// already have a transition above, so they must come after the explicit ones.
				foreach (TriggerTypes type in Enum.GetValues(typeof(TriggerTypes)))
				{
					machine.Transitions.Add(Machine.Ignore(state, type));
				}
			}
			// Initial is in none of ApplyState's lists, so every optional control is hidden until
			// the first trigger arrives.
			ApplyState(States.Initial);
		}

		/// <summary>
		/// The new filter only affects the timeline: the source is rebuilt for the current default
		/// stream, and the running video is not restarted.
		/// </summary>
		void OnFilterChanged(Interfaces.SNEventFilter filter)
		{
			var defaultStream = channel.GetDefaultStream();
			timelineFilter = filter;
			timelineView.Source = CreateTimelineSource(channel, defaultStream, timelineFilter);
			OnHideFilterView();
		}

		void OnShowFilterView()
		{
			sidemenuView.Hide();
			filterView.IsVisible = true;
			filterViewBack.IsVisible = true;
		}

		void OnHideFilterView()
		{
			filterView.IsVisible = false;
			filterViewBack.IsVisible = false;
		}

		/// <summary>
		/// Releasing the player here ties its resources to the OpenGL surface that draws it.
		/// </summary>
		void CanvasView_Destroying()
		{
			videoView.Release();
		}

		/// <summary>
		/// The video and the timeline are drawn on the same canvas, each in its own try block, so
		/// an exception in one is logged and the other still draws. The timeline is drawn through a
		/// shifted graphics whose origin is moved down by height minus the timeline height, for
		/// example 800 - 110 = 690.
		/// </summary>
		void CanvasView_Drawing(float width, float height, Graphics g)
		{
			try
			{
				videoView.Draw(width, height, g);
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}

			try
			{
				using (GGDebug.Measure("timelineView.Draw"))
				{
					timelineView.Draw(width, height, new SNShiftGraphics(g, 0, height - timelineView.Size.Height));
				}
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		/// <summary>
		/// Steps run in order: the timeline source is set up, a fresh screen token is made, then
		/// the machine is started so it can take triggers. The video loop starts next, so it is
		/// waiting on the queue before the first trigger from savedState queues a start. Live mode
		/// is restarted with TapTimeline and the current time, which GetUriForTime treats as live.
		/// The info loop starts last.
		/// </summary>
		public override void OnEnter()
		{
			base.OnEnter();

			try
			{
				var defaultStream = channel.GetDefaultStream();

				// OnExit keeps the filter, so this only matters if the field was set to null
				// elsewhere.
				if (timelineFilter == null)
				{
					timelineFilter = new Interfaces.SNEventFilter(120, null, channel);
				}
				timelineView.Source = CreateTimelineSource(channel, defaultStream, timelineFilter);

				var token = GGUtils.NewCts(ref cts).Token;

				StartStateMachine(token);
				StartVideoPlayingLoop(token);

				if (savedState == SavedStates.PlayingTime)
					PostNextTrigger(TriggerTypes.TapTimeline, timelineView.PlayingTime);
				else if (savedState == SavedStates.PlayingPtz)
					PostNextTrigger(TriggerTypes.TapPtzOpen);
				else if (savedState == SavedStates.PlayingLive)
					PostNextTrigger(TriggerTypes.TapTimeline, DateTime.Now.ToUniversalTime());
				else if (savedState == SavedStates.PausedTime)
					PostNextTrigger(TriggerTypes.TapPause);

				StartInfoUpdatingLoop(token);
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		/// <summary>
		/// Cancelling cts ends the machine, the video loop and the info loop. savedState is kept,
		/// so the next OnEnter resumes in the same mode.
		/// </summary>
		public override void OnExit()
		{
			base.OnExit();

			GGUtils.DeleteCts(ref cts);
			timelineView.Source = null;
		}

		/// <summary>
		/// Three overloads wrap the trigger type in a Trigger with either no data, a Time, or a
		/// failure Text.
		/// </summary>
		void PostNextTrigger(TriggerTypes type)
		{
			machine.Fire(type, new Trigger());
		}

		void PostNextTrigger(TriggerTypes type, DateTime time)
		{
			machine.Fire(type, new Trigger(){ Time = time });
		}

		void PostNextTrigger(TriggerTypes type, string text)
		{
			machine.Fire(type, new Trigger(){ Text = text });
		}

		public Color MainWindowColor()
		{
			return BackgroundColor;
		}

		/// <summary>
		/// The start actions only queue a request with a new attempt token and return null, meaning
		/// no asynchronous work. The connection itself happens in StartVideoPlayingLoop. This one
		/// starts at the time carried by the trigger.
		/// </summary>
		Task ActionStartVideoTimeline(Trigger trigger)
		{
			awaitableTime.Enqueue(Tuple.Create(trigger.Time, GGUtils.NewCts(ref videoCts, cts.Token).Token));
			return null;
		}

		/// <summary>
		/// Resumes from the timeline's playing time, which the info loop keeps moving with
		/// playback.
		/// </summary>
		Task ActionStartVideo(Trigger trigger)
		{
			awaitableTime.Enqueue(Tuple.Create(timelineView.PlayingTime, GGUtils.NewCts(ref videoCts, cts.Token).Token));
			return null;
		}

		/// <summary>
		/// DateTime.MaxValue is later than now minus 4 seconds, so GetUriForTime always picks the
		/// live URI for it.
		/// </summary>
		Task ActionStartVideoLive(Trigger trigger)
		{
			awaitableTime.Enqueue(Tuple.Create(DateTime.MaxValue, GGUtils.NewCts(ref videoCts, cts.Token).Token));
			return null;
		}

		/// <summary>
		/// Deleting the attempt token makes the loop treat whatever that attempt reports next as
		/// stale.
		/// </summary>
		Task ActionStopVideo(Trigger trigger)
		{
			GGUtils.DeleteCts(ref videoCts);
			return null;
		}

		/// <summary>
		/// The only action that returns a real task; it sets the pause between a PTZ stream ending
		/// or failing and the live restart listed after it.
		/// </summary>
		async Task ActionWaitForReconect(Trigger trigger)
		{
			await Task.Delay(3000);
		}

		Task ActionSetErrorMessage(Trigger trigger)
		{
			errorMessageView.Text = trigger.Text;
			return null;
		}

		/// <summary>
		/// All visibility is derived from the state alone, so each control's rule lives here in one
		/// place. Example: PlayingUiHidden shows the time text and the zoom layer but hides the
		/// header, archive controls and pause button. The zoom layer is shown only in the two
		/// hidden states, where its tap brings the controls back.
		/// </summary>
		void ApplyState(States state)
		{
			SetUIVisibility(state.IsAnyOf(
				States.ConnectingUiVisible,
				States.RestartingUiVisible, States.PlayingUiVisible,
				States.FailedUiVisible, States.FinishedUiVisible,
				States.CancelledPtz, States.Cancelled));

			timeTextView.Visible = state.IsAnyOf(
				States.ConnectingUiVisible,
				States.RestartingUiVisible, States.PlayingUiVisible, States.PlayingUiHidden,
				States.FailedUiVisible, States.FinishedUiVisible, States.FinishedUiHidden,
				States.CancelledPtz, States.Cancelled);

			zoomControl.Visible = state.IsAnyOf(
				States.PlayingUiHidden, States.FinishedUiHidden);

			playButton.Visible = state.IsAnyOf(
				States.FailedUiVisible, States.FinishedUiVisible,
				States.CancelledPtz, States.Cancelled);

			pauseButton.Visible = state.IsAnyOf(
				States.PlayingUiVisible);

			ptzControl.Visible = state.IsAnyOf(
				States.PlayingPtz);

			ptzCloseButton.Visible = state.IsAnyOf(
				States.ConnectingPtz, States.RestartingPtz, States.PlayingPtz, States.FailedPtz);

			ptzHomeButton.Visible = state.IsAnyOf(
				States.ConnectingPtz, States.PlayingPtz, States.FailedPtz);

			activityIndicator.Visible = state.IsAnyOf(
				States.ConnectingUiVisible, States.RestartingUiVisible, States.ConnectingPtz);

			errorView.Visible = state.IsAnyOf(
				States.FailedUiVisible, States.FailedPtz);
		}

		/// <summary>
		/// Run returns once the token ends, which is after OnExit. Then a cancelled state is shown,
		/// with the PTZ form chosen when savedState says PTZ.
		/// </summary>
		async void StartStateMachine(CancellationToken token)
		{
			await machine.Run(States.Initial, token);
			ApplyState(savedState == SavedStates.PlayingPtz ? States.CancelledPtz : States.Cancelled);
			GGDebug.Trace(".......................... State Machine finished");
		}

		/// <summary>
		/// Every 15 ms the loop recomputes the playing time, shows it as text, moves the timeline
		/// cursor and asks for a redraw, until the screen token ends.
		/// </summary>
		async void StartInfoUpdatingLoop(CancellationToken token)
		{
			try
			{
				while (!token.IsCancellationRequested)
				{
					var playingTime = playbackSince + videoView.PlayingPTS;
					// A playing time before 2001 means playbackSince was never set or is wrong;
					// the assert only reports it.
					GGDebug.Assert(playingTime.Year > 2000, null);

					timeTextView.Text = SNUtils.ToEventLongTwoString(playingTime, channel);
					timelineView.PlayingTime = playingTime;

					canvasView.RequestRender();

					await Task.Delay(15);
				}
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		/// <summary>
		/// Picks the live or the archive stream and returns the URI, the start time actually used,
		/// and a function that later fetches the stream's own playback-since time. Any time later
		/// than now minus 4 seconds counts as live and is replaced by now. Example: a request for 3
		/// s ago plays live, while one for 10 s ago asks the archive for that moment.
		/// </summary>
		async Task<Tuple<string, DateTime, Func<Task<DateTime>>>> GetUriForTime(DateTime time, CancellationToken token)
		{
			var stream = channel.GetDefaultStream();
			var now = DateTime.Now.ToUniversalTime();

			string uri;
			Func<Task<DateTime>> ws;
			if (time > now.AddSeconds(-4))
			{
				uri = stream.GetRtmpLiveUri();
				time = now;
				ws = () => stream.GetLiveWsPlaybackSince(token);
			}
			else
			{
				uri = await stream.GetRtmpArchiveUri(time);
				ws = () => stream.GetArchiveWsPlaybackSince(token);
			}

			return Tuple.Create(uri, time, ws);
		}

		/// <summary>
		/// When the header is shown, the always-visible layer moves down 56 units so the time text
		/// and PTZ buttons sit below it.
		/// </summary>
		void SetUIVisibility(bool visible)
		{
			headerView.Visible = visible;
			archiveControls.Visible = visible;
			notHiddeableView.Position = headerView.Visible ? new PointF(0, 56) : PointF.Empty;
		}

		/// <summary>
		/// Takes one start request at a time and connects it. After each await the attempt token is
		/// checked, so a superseded attempt never posts a trigger. The screen is kept awake only
		/// during an attempt, because the Disposable turns that off when the using block ends,
		/// including on continue.
		/// </summary>
		async void StartVideoPlayingLoop(CancellationToken token)
		{
			try
			{
				while (!token.IsCancellationRequested)
				{
					GGDebug.Trace("Video player await time");

					var timeAndToken = await GetNextAwaitableTime(token);
					var time = timeAndToken.Item1;

					SNUtils.SetKeepScreenOn(true);

					using (Disposable.Create(() => SNUtils.SetKeepScreenOn(false)))
					{
						GGDebug.Trace("Video player connecting");
						PostNextTrigger(TriggerTypes.VideoConnecting);

						var videoToken = timeAndToken.Item2;
						try
						{
							// Only the time returned by GetUriForTime is used from here on, so a
							// live request starts at the current time.
							var uriTime = await GetUriForTime(time, videoToken);
							time = uriTime.Item2;
							playbackSince = time;

							var connect = await videoView.ConnectReconnectPlay(uriTime.Item1, TimeSpan.FromSeconds(0.5), time, videoToken);
							// ConnectReconnectPlay is given the attempt token and 0.5 s as a
							// TimeSpan argument; after it returns, a replaced attempt is dropped
							// before touching any views.
							if (videoToken.IsCancellationRequested)
								continue;

							GGDebug.Trace("Video player playing", connect.Width + "x" + connect.Height);
							noAudioView.Visible = !connect.HasAudioStream;

							// The PTZ control is told the real frame size of the connected stream.
							ptzControl.SetVideoSize(connect.Width, connect.Height);

							if (videoToken.IsCancellationRequested)
								continue;

							PostNextTrigger(TriggerTypes.VideoPlaying);

							// Runs without being awaited, so playback is not held up. When the
							// stream reports its own start time it replaces playbackSince, which
							// corrects the time shown by the info loop.
							GGUtils.AsyncVoid(async () =>
								{
									var pl = await uriTime.Item3();
									playbackSince = pl;
									GGDebug.Trace("playbackSince:" + playbackSince.ToString());
								});

							// Completes when playback of this connection ends.
							await connect.PlayTask;

							if (videoToken.IsCancellationRequested)
								continue;

							PostNextTrigger(TriggerTypes.VideoFinished);
						}
						catch (OperationCanceledException)
						{
							if (videoToken.IsCancellationRequested)
								continue;

							PostNextTrigger(TriggerTypes.VideoFinished);
						}
						catch (Exception ex)
						{
							var msg = ex.ExtractMessage("");

							GGDebug.Trace("Video player failed", msg);

							if (videoToken.IsCancellationRequested)
								continue;

							// The message reaches the error view through ActionSetErrorMessage on
							// the failure transitions.
							PostNextTrigger(TriggerTypes.VideoFailed, msg);
						}
					}

					GGDebug.Trace("Video player disconnected");
				}
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
			GGDebug.Trace("Video player finished");
		}

		/// <summary>
		/// Polls the queue every 5 ms and skips entries whose token is cancelled, so only the
		/// newest live request is returned. When the screen token ends it throws
		/// OperationCanceledException, which ends StartVideoPlayingLoop through its outer catch.
		/// </summary>
		async Task<Tuple<DateTime, CancellationToken>> GetNextAwaitableTime(CancellationToken token)
		{
			Tuple<DateTime, CancellationToken> time;
			while (!awaitableTime.TryDequeue(out time) || time.Item2.IsCancellationRequested)
			{
				token.ThrowIfCancellationRequested();
				await Task.Delay(5);
			}

			return time;
		}

		/// <summary>
		/// A tap at least 5 seconds in the past is remembered as archive playback, and anything
		/// newer as live. Example: now minus 5 s gives PlayingTime, and now minus 4 s gives
		/// PlayingLive.
		/// </summary>
		void OnTimelineTap(DateTime time)
		{
			savedState = (time.AddSeconds(5) <= DateTime.Now.ToUniversalTime()) ?
				SavedStates.PlayingTime : SavedStates.PlayingLive;

			PostNextTrigger(TriggerTypes.TapTimeline, time);
		}

		/// <summary>
		/// The shift is stored in scaled units. The shift is converted to unscaled units before the
		/// scale changes and then rescaled, so the offset grows with the zoom. Example: shift 100
		/// at scale 2 with a new factor 1.5 gives 50 unscaled, scale 3, and shift 150.
		/// </summary>
		void OnZoomTransform(SizeF shift, float scale)
		{
			videoView.Shift += shift;
			var dx = videoView.Shift.Width / videoView.Scale;
			var dy = videoView.Shift.Height / videoView.Scale;
			videoView.Scale *= scale;
			videoView.Shift = new SizeF(dx * videoView.Scale, dy * videoView.Scale);
			canvasView.RequestRender();
		}

		GGView OnNearestCameraCreate()
		{
			return new GGGridView(298, 302)
			{
				BackgroundColor = Color.White,
				Cells =
				{
					{ new SNChannelMiniatureView2() { Margin = 1.5f, IsInfoVisible = false }, 0, 0 }
				}
			};
		}

		/// <summary>
		/// Cells are reused, so the open action is replaced on each fill to point at the current
		/// model. Models that are not a channel and time pair leave the cell unchanged.
		/// </summary>
		void OnNearestCameraFill(GGView v, object m, CancellationToken token)
		{
			var view = v.Find<SNChannelMiniatureView2>();
			var model = m as Tuple<Interfaces.ISNChannel, DateTime>;
			if (view != null && model != null)
			{
				view.SetModel(model.Item1, model.Item2, token);
				view.OpenVideoAction = it =>
				{
					OpenAnotherChannelAction.TryInvoke(model.Item1, model.Item2.Add(Constants.event_start_timespan));
				};
			}
		}

		/// <summary>
		/// Slides the strip back to its hidden offset and the hide button to its resting spot, and
		/// swaps the buttons only after both animations finish.
		/// </summary>
		void OnHideNearestCameras()
		{
			var camerasTop = -44f;
			var hideButtonTop = 56f;
			var hideButtonLeft = archiveControls.Size.Width / 2 - nearestCamerasHideButton.Size.Width / 2;

			GGUtils.AsyncVoid(async () =>
				{
					await Task.WhenAll(
						GGAnimation.MoveTo(0.2f, new PointF(0, camerasTop)).Start(nearestCamerasView),
						GGAnimation.MoveTo(0.2f, new PointF(hideButtonLeft, hideButtonTop)).Start(nearestCamerasHideButton)
					);

					activityNearestCamerasView.IsVisible = false;
					noDataTextView.IsVisible = false;
					nearestCamerasView.IsVisible = false;
					nearestCamerasHideButton.IsVisible = false;
					nearestCamerasShowButton.IsVisible = true;
				});
		}

		/// <summary>
		/// Two tasks run side by side and share shouldShowIndication: one slides the strip in, the
		/// other loads the cameras. If loading ends first it clears the flag, so the slide does not
		/// bring the spinner back after the animation.
		/// </summary>
		void OnShowNearestCameras()
		{
			var camerasTop = 56f;
			// The hide button ends 100 units below the strip's top, which matches the strip's
			// height.
			var hideButtonTop = 156f;
			var hideButtonLeft = archiveControls.Size.Width / 2 - nearestCamerasHideButton.Size.Width / 2;
			var shouldShowIndication = true;

			GGUtils.AsyncVoid(async () =>
				{
					// A strip that is not already shown starts fully above its parent, so it
					// slides in from the top.
					if (!nearestCamerasView.IsVisible)
						nearestCamerasView.Position = new PointF(0, -nearestCamerasView.Size.Height);

					noDataTextView.IsVisible = false;
					nearestCamerasView.IsVisible = true;
					nearestCamerasHideButton.IsVisible = true;
					nearestCamerasShowButton.IsVisible = false;

					await Task.WhenAll(
						GGAnimation.MoveTo(0.2f, new PointF(0, camerasTop)).Start(nearestCamerasView),
						GGAnimation.MoveTo(0.2f, new PointF(hideButtonLeft, hideButtonTop)).Start(nearestCamerasHideButton)
					);

					activityNearestCamerasView.IsVisible = shouldShowIndication;
				});

			GGUtils.AsyncVoid(async () =>
				{
					var isEmpty = true;
					try
					{
						activityNearestCamerasView.IsVisible = shouldShowIndication;

						// Cameras are fetched for the moment shown on the timeline, not for live
						// time.
						var result = await channel.GetContextCamerasAsync(timelineView.PlayingTime);
						nearestCamerasView.ItemsSource = result;

						isEmpty = result.Count == 0;
					}
					finally
					{
						shouldShowIndication = false;
						activityNearestCamerasView.IsVisible = shouldShowIndication;
						// "No data" appears only if the strip is still open; closing it during the
						// load hides the hide button and so keeps this text hidden. A failed load
						// leaves isEmpty true.
						noDataTextView.IsVisible = isEmpty && nearestCamerasHideButton.IsVisible;
					}
				});
		}

		void OnToggleUITap()
		{
			PostNextTrigger(TriggerTypes.TapToggleUIVisibility);
		}

		/// <summary>
		/// Leaving zoom resets the video to no shift and scale 1 before the controls come back.
		/// </summary>
		void OnCloseZoomTap()
		{
			videoView.Shift = default(SizeF);
			videoView.Scale = 1;
			PostNextTrigger(TriggerTypes.TapToggleUIVisibility);
		}

		/// <summary>
		/// Recording PausedTime first means a later OnEnter posts TapPause instead of restarting
		/// playback.
		/// </summary>
		void OnPauseTap()
		{
			savedState = SavedStates.PausedTime;
			PostNextTrigger(TriggerTypes.TapPause);
		}

		void OnPlayTap()
		{
			savedState = SavedStates.PlayingTime;
			PostNextTrigger(TriggerTypes.TapPlay);
		}

		void OnPtzOpen()
		{
			if (ptz != null)
			{
				savedState = SavedStates.PlayingPtz;
				PostNextTrigger(TriggerTypes.TapPtzOpen);
			}
		}

		/// <summary>
		/// PTZ is left as live playback, and the state machine keeps the live stream running
		/// without a restart.
		/// </summary>
		void OnPtzClose()
		{
			savedState = SavedStates.PlayingLive;
			PostNextTrigger(TriggerTypes.TapPtzClose);
		}

		void OnPtzHome()
		{
			if (ptz != null)
				ptz.GoHome();
		}

		/// <summary>
		/// Static, so it depends only on its arguments and holds the stream and filter given at
		/// creation; callers build a new source when either one changes. Each loader works on a
		/// shallow copy of the filter, so the shared filter is not changed. The past loader asks
		/// for at most count events up to date, and the future loader for count events from date.
		/// </summary>
		internal static SNTimelineView2.TimelineSource CreateTimelineSource(Interfaces.ISNChannel channel, Interfaces.ISNChannelStream stream, Interfaces.SNEventFilter filter)
		{
			GGDebug.Assert(filter != null, null);

			return new SNTimelineView2.TimelineSource()
			{
				LoadFromDateToPass = async (date, count) =>
				{
					var f = filter.ShallowCopy();
					f.PassToFuture = false;
					f.Since = null;
					f.Until = date;
					f.Count = count;

					var events = channel.GetEvents(f);
					await events.UpdateAsync();

					return events.Select(it => new SNTimelineView2.MarkerSource()
						{
							Start = it.StartTime,
							End = it.EndTime,
							Level = it.Level,
							GetMiniatureAction = it.GetMiniatureAsync
						}).ToArray();
				},

				LoadFromDateToFuture = async (date, count) =>
				{
					var f = filter.ShallowCopy();
					f.PassToFuture = true;
					f.Since = date;
					f.Until = null;
					f.Count = count;

					var events = channel.GetEvents(f);
					await events.UpdateAsync();

					return events.Select(it => new SNTimelineView2.MarkerSource()
						{
							Start = it.StartTime,
							End = it.EndTime,
							Level = it.Level,
							GetMiniatureAction = it.GetMiniatureAsync
						}).ToArray();
				},

				LoadImage = (time, w, h) =>
				{
					return stream.GetSnapshotAsync(time, w, h);
				},

				LoadDepth = () =>
				{
					return stream.GetTimelineAsync();
				}
			};
		}

		/// <summary>
		/// Pausing first stops the stream; the shared time is read afterwards from playbackSince
		/// plus the player position.
		/// </summary>
		void OnShareLink()
		{
			OnPauseTap();
			sidemenuView.Hide();

			var playingTime = playbackSince + videoView.PlayingPTS;
			SNShareService.ShareText(channel, playingTime);
		}

		async void OnShareSnapshot()
		{
			try
			{
				OnPauseTap();
				sidemenuView.Hide();

				var playingTime = playbackSince + videoView.PlayingPTS;

				// The snapshot request is limited to 20 seconds, and any failure is only logged.
				var bytes = await channel.GetSnapshotAsync(playingTime, new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
				SNShareService.ShareImage(channel, playingTime, bytes);
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		async void OnShareByEmail()
		{
			try
			{
				OnPauseTap();
				sidemenuView.Hide();

				var playingTime = playbackSince + videoView.PlayingPTS;

				var bytes = await channel.GetSnapshotAsync(playingTime, new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
				SNShareService.SendTextEmail(channel, playingTime, bytes);
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		/// <summary>
		/// The completion or failure message comes from WithMessageOnComplete, not from
		/// OnSnapshotAsync.
		/// </summary>
		void OnSnapshot()
		{
			OnPauseTap();
			sidemenuView.Hide();

			OnSnapshotAsync().WithMessageOnComplete(null, Localization.T("Operation complete"), Localization.T("Operation failed"));
		}

		async Task OnSnapshotAsync()
		{
			var playingTime = playbackSince + videoView.PlayingPTS;

			var bytes = await channel.GetSnapshotAsync(playingTime);
			// The gallery label joins the channel, zone and organization names with slashes.
			await SNUtils.SaveToGallery(playingTime, bytes, channel.Name + " / " + channel.Zone.Name + " / " + channel.Zone.Organization.Name);
		}

		/// <summary>
		/// Shows every stream of the channel with the current default marked. Choosing a different
		/// one makes it the default, restarts playback at the timeline's current time, and rebuilds
		/// the timeline source for the new stream.
		/// </summary>
		async void OnStream()
		{
			sidemenuView.Hide();

			try
			{
				var stream = channel.GetDefaultStream();
				var selectedStream = await SNActionSheetView2.Show(this, channel.GetStreams(),
					it => (it == stream) ? Constants.ic_radio_button_on_white_48dp : Constants.ic_radio_button_off_white_48dp,
					it => it.Width + "x" + it.Height);

				if (stream != selectedStream)
				{
					stream = channel.SetDefaultStream(selectedStream);
					PostNextTrigger(TriggerTypes.TapTimeline, timelineView.PlayingTime);
					timelineView.Source = CreateTimelineSource(channel, stream, timelineFilter);
				}
				else
				{
					// when selecting the same stream - set it as default
					channel.SetDefaultStream(selectedStream);
				}
			}
			catch (Exception ex)
			{
				GGDebug.LogExceptionMessage(ex);
			}
		}
	}
}
