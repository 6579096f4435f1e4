/*
 * Shows one zone as a screen with a vertical list of cards: a plans card when the zone has plans,
 * then one card per channel sorted by name. While the screen is entered, OnEnter reloads plans,
 * zones and channels every 30 seconds and hands the list to the recycler, which builds cards with
 * CreateView and binds each with UpdateView. Each card runs its own 30-second event refresh until
 * the token passed at binding is cancelled. Navigation taps travel from the inner event views,
 * through the card's actions, up to this screen's public actions. A lock button toggles zone
 * security and takes its icon from Zone.SecurityEnabled.
 */
using TORVITRO;
using PelraNia.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia
{
	class SNZoneDetailsScreen2 : SNScreen
	{
		/// <summary>
		/// The zone whose plans, channels and security state the screen shows; every handler reads
		/// this field rather than a passed-in zone.
		/// </summary>
		readonly ISNZone Zone;
		readonly GGRecyclerView channelsView;
		readonly GGActivityLineView activityView;
		readonly GGActivityView armDisarmActivityView;
		readonly GGImageButtonView armDisarmButtonView;

		/// <summary>
		/// Source of the token for the current OnEnter refresh loop; OnEnter replaces it through
		/// GGUtils.NewCts and OnExit hands it to GGUtils.DeleteCts.
		/// </summary>
		CancellationTokenSource cts;

		/// <summary>
		/// Left null until the host sets them; every call goes through GGUtils.TryInvoke, including
		/// the copies passed down to each card.
		/// </summary>
		public Action<ISNPlan> OpenPlanAction = null;
		public Action<SNEventFilter> OpenEventsAction = null;
		public Action<ISNChannel> OpenVideoAction = null;
		public Action<ISNEvent, ISNEvent[]> OpenEventAction = null;

		/// <summary>
		/// Added to the base Disposables in the constructor, so the zone subscription is disposed
		/// together with the screen.
		/// </summary>
		readonly CompositeDisposable subscribtions = new CompositeDisposable();

		public SNZoneDetailsScreen2(ISNZone zone)
		{
			GGDebug.Trace();
			Zone = zone;
			var width = Size.Width; var height = Size.Height;
			// The header row is 56 high and the list's top padding of 66 clears it with a 10 gap;
			// the 40-high bar at y -35 fills the area above the header.
			SubViews.AddRange(new GGView[] {
				channelsView = new GGRecyclerView(GGOrientation.Vertical, CreateView, UpdateView) {
					Size = Size,
					Position = new PointF(0, 0),
					AutoresizingMask = Autoresizing.WidthHeight,
					Layout = new GGRecyclerView.StretchWidthLayout() {
						Padding = new GGThickness(10,66,10,10),
						ColumnSpacing = 10,
						RowSpacing = 10,
						ColumnMinCount = 1,
						ColumnMaxCount = 1,
						ItemWidth = 160,
						ItemHeight = 200
					}
				},
				new GGView(width, 40) {
					Position = new PointF(0,-35),
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color
				},

				new GGView(width, 56) {
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color,
					SubViews = {
						new GGTextView(Zone.Name, width - 150, 56) {
							// The title starts after the 50-wide back button area, and width - 150
							// leaves room for the lock and search buttons on the right.
							Position = new PointF(50,0),
							AutoresizingMask = Autoresizing.WidthHeight,
							TextColor = Constants.menu_title_color,
							TailTruncation = true,
							TextSize = 22
						},
						new GGImageButtonView(Constants.ic_arrow_back_white_48dp, 48, 48, () => GGUtils.TryInvoke(BackAction)) {
							Center = new PointF(25, 28),
							AutoresizingMask = Autoresizing.RightBottom,
							TintColor = Constants.main_action_color
						},
						(armDisarmButtonView = new GGImageButtonView(48, 48, OnArmDisarm) {
							Center = new PointF(width - 75, 28),
							AutoresizingMask = Autoresizing.LeftBottom,
							TintColor = Constants.main_action_color,
							Visible = false
						}),
						(armDisarmActivityView = new GGActivityView(false, 48, 48) {
							Center = new PointF(width - 75, 28),
							AutoresizingMask = Autoresizing.LeftBottom,
							Visible = false
						}),
						new GGImageButtonView(Constants.ic_search_white_48dp, 48, 48, OnFilter) {
							Center = new PointF(width - 25, 28),
							AutoresizingMask = Autoresizing.LeftHeight,
							TintColor = Constants.main_action_color
						}
					}
				},
				activityView = new GGActivityLineView(Constants.primary_color, width, 15) {
					Position = new PointF(0,56),
					AutoresizingMask = Autoresizing.WidthHeight
				},
			});
			Disposables.Add(subscribtions);
			// Rx Delay emits on a scheduler thread, so OnChangeZone moves the view updates onto
			// the UI factory.
			subscribtions.Add(Zone.Observe().Delay(TimeSpan.FromSeconds(0.1)).Subscribe(OnChangeZone));
			GGDebug.Trace("end");
		}

		/// <summary>
		/// Only the admin and operator roles can toggle; for any other role the tap does nothing.
		/// While the toggle runs, the spinner replaces the button in the same spot, and the icon is
		/// then reset from the zone's new SecurityEnabled value.
		/// </summary>
		async void OnArmDisarm()
		{
			GGUtils.AsyncVoid(async () =>
			{
				var userRole = await Zone.Organization.Server.GetUserRoleAsync();
				if (userRole == "admin" || userRole == "operator")
				{
					armDisarmButtonView.Visible = false;
					armDisarmActivityView.Visible = true;
					await GGUtils.SafeCallAsync(() => Zone.ToggleSecurityAsync());
					armDisarmButtonView.ImageSource = Zone.SecurityEnabled ? Constants.ic_lock_white_48dp : Constants.ic_lock_open_white_48dp;
					armDisarmButtonView.Visible = true;
					armDisarmActivityView.Visible = false;
				}
			});
		}

		private void OnFilter()
		{
			try
			{
				var filter = new SNEventFilter(120, Zone);
				GGUtils.TryInvoke(OpenEventsAction, filter);
			}
			catch (Exception ex) { GGDebug.LogException(ex); }
		}

		/// <summary>
		/// The emitted zone is ignored; the icon is read from the Zone field. The button first
		/// becomes visible here, after the first emission.
		/// </summary>
		void OnChangeZone(ISNZone zone)
		{
			GGDirector.UIFactory.StartNew(() =>
			{
				armDisarmButtonView.Visible = true;
				armDisarmButtonView.ImageSource = Zone.SecurityEnabled ? Constants.ic_lock_white_48dp : Constants.ic_lock_open_white_48dp;
			});
		}

		GGView CreateView()
		{
			return new SNZoneChannelView2() {
				OpenVideoAction = (it) => GGUtils.TryInvoke(OpenVideoAction, it),
				OpenEventAction = (e,ee) => GGUtils.TryInvoke(OpenEventAction, e, ee),
				OpenEventsAction = (it) => GGUtils.TryInvoke(OpenEventsAction, it),
				OpenPlanAction = (it) => GGUtils.TryInvoke(OpenPlanAction, it)
			};
		}
		/// <summary>
		/// A model is either the ISNPlan[] that OnEnter places first or one ISNChannel. The channel
		/// case is tried first, and the token is the one the recycler gives for this binding.
		/// </summary>
		void UpdateView(GGView view, object model, CancellationToken token)
		{
			var channelView = view as SNZoneChannelView2;
			var channel = model as ISNChannel;
			var plans = model as ISNPlan[];
			GGDebug.Assert(channelView != null);
			GGDebug.Assert(channel != null || plans != null);
			if (channel != null) channelView.SetChannel(channel, token);
			else if (plans != null) channelView.SetPlans(plans, token);
		}

		public override async void OnEnter()
		{
			base.OnEnter();
			try
			{
				// Each entry gets a fresh token, and the camera and location state starters share
				// it with the loop.
				var token = GGUtils.NewCts(ref cts).Token;
				SNRemoteLogger.SendLocationEnter(Zone);
				Zone.StartCamerasState(token);
				Zone.Organization.Server.StartLocationsState(token);
				while (!token.IsCancellationRequested)
				{
					activityView.Visible = true;
					// The activity line is hidden when the block ends, whether it ends normally or
					// by an exception.
					using (GGUtils.Using(() => activityView.Visible = false))
					{
						var models = new List<object>();

						// An exception from GetPlans reaches the outer catch and ends the loop;
						// the two list updates are awaited through GGUtils.DoNotThrow instead.
						var plans = await Zone.GetPlans();
						// An empty plans array adds no card, so the list then starts with the
						// channels.
						if (plans.Length > 0) models.Add(plans);

						await GGUtils.DoNotThrow(Zone.Organization.Zones.UpdateAsync());
						await GGUtils.DoNotThrow(Zone.Channels.UpdateAsync());
						models.AddRange(Zone.Channels.OrderBy(it => it.Name));

						channelsView.ItemsSource = models;
					}
					if (token.IsCancellationRequested) break;
					// The delay does not take the token, so the loop may notice a cancellation up
					// to 30 seconds late.
					await Task.Delay(TimeSpan.FromSeconds(30));
				}
			}
			catch (Exception e) { GGDebug.LogException(e); }
		}
		public override void OnExit()
		{
			base.OnExit();
			GGUtils.DeleteCts(ref cts);
		}
	}

	/// <summary>
	/// One card in the zone list, 400 by 200: a title row with an Events button and a horizontal
	/// strip below. SetChannel and SetPlans can both be called on the same card when the recycler
	/// reuses it.
	/// </summary>
	public class SNZoneChannelView2 : GGView
	{
		readonly GGRecyclerView recyclerView;
		readonly GGTextView channelName;
		readonly GGTextView messageView;
		readonly GGTextView errorMessageView;
		readonly GGButtonView moreEventsButton;
		/// <summary>
		/// Every view below the title starts at this height, and 200 - 35 gives the 165 height of
		/// the strip and message views.
		/// </summary>
		const int titleHeight = 35;

		public Action<ISNChannel> OpenVideoAction = null;
		public Action<ISNEvent, ISNEvent[]> OpenEventAction = null;
		public Action<SNEventFilter> OpenEventsAction = null;
		public Action<ISNPlan> OpenPlanAction = null;
		/// <summary>
		/// Set by SetChannel so that Events opens a filter for the channel most recently bound.
		/// </summary>
		Action onMoreEventsTap = null;


		public SNZoneChannelView2()
			: base(400, 200)
		{
			BackgroundColor = Color.White;
			CornerRadius = 4;
			// The Events button is sized to its localized text plus 10; the title takes the rest
			// of the 400 width, less the 8 left inset and 4 spare. For a 60-wide label: button
			// width 70, title width 392 - 70 - 4 = 318.
			float eventsButtonWidth = GGTextView.MeasureStringWidth(Localization.T("Events"), 20) + 10;
			SubViews.AddRange(new GGView[] {
				channelName = new GGTextView("", 392-eventsButtonWidth-4, titleHeight) {
					Position = new PointF(8,0),
					AutoresizingMask = Autoresizing.WidthBottom,
					TailTruncation = true,
					TextAlign = GGView.ViewAlign.LEFT,
					TextLineAlign = GGTextView.LINE_CENTER
				},
				moreEventsButton = new GGButtonView(Localization.T("Events"), eventsButtonWidth, titleHeight, OnMoreEvents) {
					Position = new PointF(400-eventsButtonWidth, 0),
					AutoresizingMask = Autoresizing.LeftBottom,
					TextAlign = GGTextView.ALIGN_CENTER,
					TextLineAlign = GGTextView.LINE_CENTER,
                    TextSize = 20,
					TextColor = Constants.menu_color
				},
				messageView = new GGTextView("", 235, 165) {
					Position = new PointF(165,titleHeight),
					AutoresizingMask = Autoresizing.WidthHeight,
					TextAlign = GGTextView.ALIGN_CENTER,
					TextLineAlign = GGTextView.LINE_CENTER,
					TextColor = Color.Gray
				},
				errorMessageView = new GGTextView("", 235, 165) {
					Position = new PointF(165, titleHeight),
					AutoresizingMask = Autoresizing.WidthHeight,
					TextAlign = GGTextView.ALIGN_CENTER,
					TextLineAlign = GGTextView.LINE_CENTER,
					TextColor = Color.DarkRed
				},

				recyclerView = new GGRecyclerView(GGOrientation.Horizontal, OnCreateView, OnFillView) {
					Size = new SizeF(400, 165),
					Position = new PointF(0, titleHeight),
					AutoresizingMask = Autoresizing.WidthHeight,
					Layout = new GGRecyclerView.AspectHorizontalLayout {
						Padding = 8,
						ColumnSpacing = 8
					}
				}
			});
		}

		/// <summary>
		/// Channel change notifications may arrive off the UI thread, so the views are changed only
		/// after awaiting GGDirector.UIScheduler. The token is checked again afterwards, because
		/// the binding may have been cancelled in the meantime.
		/// </summary>
		async void OnChannelChangeSafe(ISNChannel channel, CancellationToken token)
		{
			try { await GGDirector.UIScheduler; if (!token.IsCancellationRequested) OnChannelChange(channel, token); }
			catch (Exception e) { GGDebug.LogException(e); }
		}
		void OnChannelChange(ISNChannel channel, CancellationToken token)
		{
			if (token.IsCancellationRequested) return;
			// An offline channel gets the localized Offline suffix and a red title; an online one
			// gets no suffix and black text.
			var status = channel.Online ? "" : (" " + Localization.T("Offline"));
			channelName.Text = channel.Name + status;
			channelName.TextColor = channel.Online ? Color.Black : Color.Red;
		}

		GGView OnCreateView()
		{
			return new SNChannelEventComboView() {
				OpenVideoAction = (it) => GGUtils.TryInvoke(OpenVideoAction, it),
				OpenEventAction = (e,ee) => GGUtils.TryInvoke(OpenEventAction, e, ee),
				OpenPlanAction = (it) => GGUtils.TryInvoke(OpenPlanAction, it)
			};
		}
		void OnFillView(GGView v, object model, CancellationToken token)
		{
			var view = v as SNChannelEventComboView;
			// The same model is cast three ways; only the cast that matches its type is non-null.
			view.SetModel(model as ISNEvent, model as ISNChannel, model as ISNPlan, token);
		}
		void OnMoreEvents()
		{
			GGUtils.SafeCall(onMoreEventsTap);
		}
		/// <summary>
		/// A null message or error hides its view, so both views can show at once and passing null
		/// for both clears them; a cancelled token leaves both unchanged.
		/// </summary>
		void SetMessage(CancellationToken token, string message, string error)
		{
			if (token.IsCancellationRequested) return;
			if (message != null)
			{
				messageView.Text = message;
				messageView.Visible = true;
			}
			else
			{
				messageView.Visible = false;
			}

			if (error != null)
			{
				errorMessageView.Text = error;
				errorMessageView.Visible = true;
			}
			else
			{
				errorMessageView.Visible = false;
			}
		}

		/// <summary>
		/// Reused cards keep state from an earlier channel binding, so the Events button, the
		/// scroll offset and any messages are reset here.
		/// </summary>
		public void SetPlans(ISNPlan[] plans, CancellationToken token)
		{
			channelName.Text = Localization.T("Plans");
			channelName.TextColor = Color.Black;
			moreEventsButton.IsVisible = false;
			recyclerView.ContentOffset = new PointF(0,0);
			recyclerView.ItemsSource = plans;
			SetMessage(token, null, null);
		}

		public async void SetChannel(ISNChannel channel, CancellationToken token)
		{
			try
			{
				moreEventsButton.IsVisible = true;
				onMoreEventsTap = () => GGUtils.TryInvoke(OpenEventsAction, new SNEventFilter(120, null, channel));

				// The subscription lasts until the loop below ends, which happens after the token
				// is cancelled.
				using (channel.Observe().Subscribe((it) => OnChannelChangeSafe(it, token)))
				{
					OnChannelChange(channel, token);
					recyclerView.ContentOffset = new PointF(0,0);
					// The channel itself is the first strip item, followed by its cached events
					// with the newest first.
					recyclerView.ItemsSource = (new object[] { channel }).Concat(channel.Events16.OrderByDescending(it => it.StartTime)).ToList();
					SetMessage(token, channel.Events16.Any() ? null : Localization.T("Loading") + "...", null);
					await Task.Delay(300);
					while (!token.IsCancellationRequested)
					{
						if (IsDisplay)
						{
							try
							{
								// Cancellation is checked after the update, so a binding that has
								// been replaced does not apply the late result; the empty catch
								// below absorbs that.
								await channel.Events16.UpdateAsync(); token.ThrowIfCancellationRequested();
								recyclerView.ItemsSource = (new object[] { channel }).Concat(channel.Events16.OrderByDescending(it => it.StartTime)).ToList();
								SetMessage(token, channel.Events16.Any() ? null : Localization.T("No events"), null);
							}
							catch (OperationCanceledException) { }
							catch (Exception e) { GGDebug.LogException(e); SetMessage(token, null, channel.Events16.Any() ? null : Localization.T("Load failed")); }
						}
						// This wait also runs while the card is not displayed, so an off-screen
						// card skips refreshes but keeps looping.
						await Task.Delay(TimeSpan.FromSeconds(30));
					}
				}
			}
			catch (Exception e) { GGDebug.LogException(e); }
		}
	}
}
