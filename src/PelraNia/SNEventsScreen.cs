/*
 * Shows one event snapshot full-screen, with a header bar, a side menu and swipe navigation to
 * neighbouring events ordered by start time. The constructor builds the header and side menu,
 * subscribes to the channel's mute state and the user's role, and puts the first page beneath
 * them. Swipes choose the adjacent event, slide the old page out and slide a page built by
 * CreatePage in. UpdateHeaderTitle then matches the page overlays and zoom control to the header's
 * visibility. Header and menu actions always act on CurrentEvent, so it must change together with
 * the page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Drawing;
using TORVITRO;
using System.Reactive.Linq;

namespace PelraNia
{
	internal class SNEventsScreen : SNScreen, IMainWindowColor
	{
		public Color MainWindowColor()
		{
			return BackgroundColor;
		}
		readonly GGView headerView;
		readonly SNSidemenu sidemenuView;
		public Interfaces.ISNEvent[] Events;
		public Interfaces.ISNEvent CurrentEvent { get; private set; }
		/// <summary>
		/// Called by each page's play button with the event's channel and its start time shifted by
		/// Constants.event_add_start_sec; it is invoked through TryInvoke and starts as null.
		/// </summary>
		public Action<Interfaces.ISNChannel, DateTime> OpenVideoAction = null;
		/// <summary>
		/// The page now on screen; it is replaced on every successful swipe and read by
		/// UpdateHeaderTitle.
		/// </summary>
		GGView _currentEventView;

		readonly GGImageButtonView doNotDisturbButton;
		readonly SNSidemenuItem doNotDisturbMenuItem;

		public SNEventsScreen(Interfaces.ISNEvent currentEvent, Interfaces.ISNEvent[] events)
		{
			CurrentEvent = currentEvent;
			Events = events;

			var width = Size.Width;
			var height = Size.Height;

			BackgroundColor = Color.Black;
			// When the zone has a phone number, the call button takes x = width - 75 and the mute
			// indicator moves left to width - 125; otherwise the indicator takes width - 75.
			SubViews.AddRange(
				new[] {
					(headerView = new GGView(width, 56) {
							AutoresizingMask = GGView.Autoresizing.WidthBottom,
							BackgroundColor = Constants.menu_color_transparent,
				SubViews = {
				new GGTextView(currentEvent.Channel.Name, width - 200, 56) {
				  Position = new PointF(50, 0),
				  AutoresizingMask = GGView.Autoresizing.WidthHeight,
				  TailTruncation = true, 
				  TextSize = 22,
				  TextColor = Constants.menu_title_color,
				},
				new GGImageButtonView (Constants.ic_arrow_back_white_48dp, 48, 48, () => GGUtils.TryInvoke(BackAction)){
				  Center = new PointF(25, 28),
						AutoresizingMask = GGView.Autoresizing.RightHeight,
				  TintColor = Constants.main_action_color,
				},
				(doNotDisturbButton = new GGImageButtonView (Constants.ic_do_not_disturb_on_white_48pt_2x, 48, 48, () => OnMuteUntil()){
				  Center = new PointF(width - (currentEvent.Channel.Zone.HasAnyPhoneNumber() ? 125 : 75), 28),
				  AutoresizingMask = GGView.Autoresizing.LeftBottom,
				  TintColor = Color.FromArgb(0xd9, 0x53, 0x4f),
				}),
				new GGImageButtonView (Constants.ic_phone_white_48dp, 48, 48, OnCallTapped) {
				  Center = new PointF(width - 75, 28),
						AutoresizingMask = GGView.Autoresizing.LeftBottom,
				  TintColor = Color.FromArgb(0xd9, 0x53, 0x4f),
				  IsVisible = currentEvent.Channel.Zone.HasAnyPhoneNumber(),
				},
				new GGImageButtonView (Constants.ic_menu_white_48dp, 48, 48, () => sidemenuView.Show()){
				  Center = new PointF(width - 25, 28),
						AutoresizingMask = GGView.Autoresizing.LeftHeight,
				  TintColor = Constants.main_action_color,
				},
			}}),
				(sidemenuView = new SNSidemenu(width, height) {
				  Items = {
						(doNotDisturbMenuItem = new SNSidemenuItem(Constants.ic_do_not_disturb_on_white_48pt_2x, L.DoNotDisturb, OnMuteUntil) { IsVisible = false }),
				    new SNSidemenuItem (Constants.ic_file_download_white_48pt_2x, Localization.T("Save frame to gallery"), OnSave),
				    new SNSidemenuItem (Constants.ic_camera_alt_white_48dp, Localization.T("Share frame"), OnShareSnapshot),
				  }
			  }),
			}
			);

			var channel = currentEvent.Channel;

			Disposables.Add(
			  channel.MuteUntil.Subscribe(it =>
			  {
			    // The header button acts as an indicator: it shows only while the channel has a
			    // mute-until value.
			    doNotDisturbButton.IsVisible = it.HasValue;
			  }));

			// The continuation reads task.Result, so a failed role request throws here, is logged
			// and leaves the entry hidden; only admin and operator see the menu entry.
			GGDebug.LogException(channel.Zone.Organization.Server.GetUserRoleAsync().ContinueWith(task => 
			{
			  doNotDisturbMenuItem.IsVisible = task.Result == "admin" || task.Result == "operator";
			}, GGDirector.UIScheduler));
			  
			// Swiping left moves to the next earlier event and swiping right to the next later
			// one.
			Gestures.Add(GGSwipeGesture.SwipeToLeft(OnSwipeLeft));
			Gestures.Add(GGSwipeGesture.SwipeToRight(OnSwipeRight));
			Gestures.Add(new GGTapGesture(OnHideMenuTap));

			// Index 0 places the page under the header and side menu added above, so they stay on
			// top.
			_currentEventView = CreatePage(CurrentEvent, Size.Width, Size.Height);
			SubViews.Insert(0, _currentEventView);
			UpdateHeaderTitle();
		}

		/// <summary>
		/// A tap hides the header; UpdateHeaderTitle then hides the page overlays and shows the
		/// zoom control.
		/// </summary>
		void OnHideMenuTap()
		{
			headerView.Visible = false;
			UpdateHeaderTitle();
		}

		/// <summary>
		/// Passed to the zoom control as its callback, so the header comes back when that control
		/// reports a tap.
		/// </summary>
		void OnShowMenuTap(GGImageView imageView)
		{
			headerView.Visible = true;
			UpdateHeaderTitle();
		}

		void OnSwipeLeft()
		{
			var evnt = CurrentEvent;
			// Picks the latest event before the current one; with events at 9:00, 9:30 and 11:00
			// and the current at 10:00, it picks 9:30. It is null when none is earlier, and events
			// with the same start time are never reached.
			var nextEvnt = Events.Where(it => it.StartTime < evnt.StartTime).OrderByDescending(it => it.StartTime).FirstOrDefault();

			// Direction 1 slides the old page to x = -width and brings the new page in from x =
			// +width.
			SetNextEventAnimated(nextEvnt, 1, 0);
		}

		void OnSwipeRight()
		{
			var evnt = CurrentEvent;
			var nextEvnt = Events.Where(it => it.StartTime > evnt.StartTime).OrderBy(it => it.StartTime).FirstOrDefault();
			SetNextEventAnimated(nextEvnt, -1, 0);
		}

		void SetNextEventAnimated(Interfaces.ISNEvent nextEvent, float directionX, float directionY)
		{
			// With no neighbour, the page bounces 150 points against the swipe over 0.2 s and
			// returns over 0.1 s.
			if (nextEvent == null)
			{
				var a = GGAnimation.MoveTo(0.2f, new PointF(-150 * directionX, -100 * directionY))
				  + GGAnimation.MoveTo(0.1f, new PointF(0, 0));

				a.Start(_currentEventView);
				return;
			}


			var oldPageView = _currentEventView;
			var oldAnimation = GGAnimation.MoveTo(0.4f, new PointF(-Size.Width * directionX, -Size.Height * directionY));
			oldAnimation.Start(oldPageView);

			// Removal waits 0.5 s, past the 0.4 s slide, so the old page is disposed only after it
			// has left the screen; the work runs on the UI scheduler.
			GGDebug.LogException(
			  Task.Delay(TimeSpan.FromSeconds(0.5)).ContinueWith(task =>
			  {
			    SubViews.Remove(oldPageView);
			    oldPageView.Dispose();
			  }, GGDirector.UIScheduler));

			// Set before the new page is built so that header and menu actions at once target the
			// new event.
			CurrentEvent = nextEvent;
			_currentEventView = CreatePage(nextEvent, Size.Width, Size.Height);
			_currentEventView.SetPosition(Size.Width * directionX, Size.Height * directionY);

			GGAnimation.MoveTo(0.4f, new PointF(0, 0)).Start(_currentEventView);
		
			SubViews.Insert(0, _currentEventView);

			UpdateHeaderTitle();
		}

		/// <summary>
		/// Child order is image, spinner, zoom control, info bar, play button; UpdateHeaderTitle
		/// relies on the image being first.
		/// </summary>
		GGView CreatePage(Interfaces.ISNEvent evnt, float width, float height)
		{
			var page = new GGView(width, height) {
			  AutoresizingMask = GGView.Autoresizing.WidthHeight,
			};

			var imageView = new GGImageView(width, height) {
				Center = new PointF(width / 2, height / 2),
				AutoresizingMask = GGView.Autoresizing.LeftRightTopBottom,
				BackgroundColor = Color.Black,
			};
			page.SubViews.Add(imageView);

			var activityView = new GGActivityView(false, 50, 50) { Center = new PointF(width / 2, height / 2), AutoresizingMask = GGView.Autoresizing.LeftRightTopBottom };
			page.SubViews.Add(activityView);

			var zoomControl = new SNZoomControl(width, height, imageView, () => OnShowMenuTap(imageView)) { Position = new PointF(0, 0), AutoresizingMask = GGView.Autoresizing.WidthHeight, Visible = false };
			page.SubViews.Add(zoomControl);

			// The image is fitted inside the page. For a 1000x600 page and a 1920x1080 image,
			// scaleX 0.52 and scaleY 0.556 give scale 0.52, so the image is 1000x562.5 and
			// centred, with zoom bounds of 3840x2160.
			imageView.Disposables.Add(
			  imageView.ContentSize.Subscribe(it =>
			  {
				if (!it.IsEmpty)
				{
				  var scaleX = width / it.Width;
				  var scaleY = height / it.Height;
				  var scale = GGUtils.Min(scaleX, scaleY);
				  imageView.Size = new SizeF(it.Width * scale, it.Height * scale);
				  imageView.Center = new PointF(width / 2, height / 2);
				  zoomControl.MaxBounds = new SizeF(it.Width * 2, it.Height * 2);
				}
			  }));

			// The load is started without waiting, so the page appears at once with its spinner.
			GGUtils.DoNotAwait(StartLoadImage(imageView, activityView, evnt));

			AddEventInfo(evnt, page);

			// add play button
			page.SubViews.Add(new GGImageButtonView(Constants.ic_play_arrow_white_48dp, 56, 80, 80, () => GGUtils.TryInvoke(OpenVideoAction, evnt.Channel, evnt.StartTime.AddSeconds(Constants.event_add_start_sec))) {
					// The 80-point-wide button is centred horizontally and sits 20 points above
					// the bottom edge.
					Position = new PointF(width / 2 - 40, height - 80 - 20),
					AutoresizingMask = GGView.Autoresizing.Left | GGView.Autoresizing.Right | GGView.Autoresizing.Top // center
				});

			return page;
		}

		/// <summary>
		/// The using scope holds the lambda that hides the spinner, tied to the end of the scope
		/// whether the download returns data, returns null or throws.
		/// </summary>
		static async Task StartLoadImage(GGImageView imageView, GGActivityView activityView, Interfaces.ISNEvent evnt)
		{
		  using (GGUtils.Using(() => activityView.IsVisible = false))
		  {
		    byte[] bytes = await evnt.GetSnapshotAsync();

		    // A null snapshot leaves the image view empty.
		    if (bytes != null)
		    {
			    // The first request hands over the downloaded bytes and drops the local reference;
			    // later requests call TryGetSnapshot instead.
			    imageView.ImageSource = new GGImageSource(() =>{
					if (bytes != null) { var ret = bytes; bytes = null; return ret;}

					return evnt.TryGetSnapshot(); // retry
					});
		    }
		  }
		}

		/// <summary>
		/// Adds a bar at y = 56, just below the header. It shows the event name in the left half,
		/// the time in the right half less 40 points, and a dot tinted with the event colour at x =
		/// width - 20.
		/// </summary>
		public static void AddEventInfo(Interfaces.ISNEvent evnt, GGView page)
		{
			var width = page.Size.Width;
			var height = page.Size.Height;
			// The zone's UTC offset is taken at the event's own start time, not the current time.
			var timeText = evnt.StartTime.ToEventLongTwoString(evnt.Channel.Zone.GetUtcOffset(evnt.StartTime));
			page.SubViews.Add(new GGView(width, 56) {
				Position = new PointF(0, 56),
				AutoresizingMask = GGView.Autoresizing.WidthBottom,
				BackgroundColor = Constants.menu_color_transparent,
				SubViews = {
					new GGTextView (evnt.Name, width / 2, 56) {
						Position = new PointF(0, 0),
						AutoresizingMask = GGView.Autoresizing.Width | GGView.Autoresizing.Right | GGView.Autoresizing.Bottom,
					  TextColor = Color.White,
					  TextSize = 15,
					  TextAlign = TORVITRO.TextAlign.Left
					},
					new GGTextView (timeText, width / 2 - 40, 56) {
						Position = new PointF(width / 2, 0),
						AutoresizingMask = GGView.Autoresizing.Left | GGView.Autoresizing.Width | GGView.Autoresizing.Bottom,
					  TextColor = Color.White,
					  TextSize = 15,
					  TextAlign = TORVITRO.TextAlign.Right
					},
					new GGImageView(24, 24) {
						Center = new PointF(width - 20, 28),
						AutoresizingMask = GGView.Autoresizing.LeftBottom,
					  TintColor = evnt.GetColor(),
					  ImageSource = new GGImageSource(Constants.ic_lens_white_48dp)
					},
				}});
		}

		/// <summary>
		/// Skips the first child, the image, and leaves the spinner under its own control. The zoom
		/// control is set in the loop and then overridden below, so it is always the opposite of
		/// the header.
		/// </summary>
		void UpdateHeaderTitle()
		{
			foreach (var subView in _currentEventView.SubViews.Skip(1))
			{
				if (subView is GGActivityView)
					continue;
				subView.Visible = headerView.Visible;
			}

			var zoomControl = _currentEventView.SubViews.OfType<SNZoomControl>().FirstOrDefault();
			zoomControl.Visible = !headerView.Visible;
		}

		/// <summary>
		/// This is async void, so every failure is caught and logged here; when the zone gives no
		/// number, nothing happens.
		/// </summary>
		async void OnCallTapped()
		{
		  try
		  {
		    var zone = CurrentEvent.Channel.Zone;
		    var number = zone.GetAnyPhoneNumber();
		    if(number != null){
		      var alert = new GGAlert()
		      {
		        Title = null,
		        Message = Localization.T("Call:") + " " + number,
		        PositiveButton = Localization.T("Call"),
		        NegativeButton = Localization.T("Cancel")
		      };
		      
		      var yes = await alert.GetResult();
		      
		      if (yes)
			SNUtils.PhoneCall(number);
		    }
		    }
		  catch (Exception ex)
		  {
		    GGDebug.LogException(ex);
		  }
		}

		/// <summary>
		/// The role is fetched again on every use, and only admin or operator get the sheet.
		/// Disable is offered only while a mute is set, so an unmuted channel shows just the three
		/// durations. These durations are measured from DateTime.Now when the menu item is tapped.
		/// </summary>
		void OnMuteUntil()
		{
		  sidemenuView.Hide();
		  
		  GGUtils.AsyncVoid(async () =>  
		    {
		    var channel = CurrentEvent.Channel;

		    
		    var role = await channel.Zone.Organization.Server.GetUserRoleAsync();
		    
		    var muteUntil = await channel.MuteUntil.FirstAsync();
		    
		    if(role == "admin" || role == "operator"){
		      var items = new []{
			new { Icon = Constants.ic_do_not_disturb_off_white_48pt_2x, Text = L.Disable, DateTime = (DateTime?)null },
		      }.ToList();
		      
		      if(muteUntil == null) items.Clear();
		      
		      items.AddRange(new []{
			new { Icon = Constants.ic_do_not_disturb_on_white_48pt_2x, Text = L.FifteenMinutes, DateTime = (DateTime?)DateTime.Now.AddMinutes(15) },
			new { Icon = Constants.ic_do_not_disturb_on_white_48pt_2x, Text = L.OneHour, DateTime = (DateTime?)DateTime.Now.AddHours(1) },
			new { Icon = Constants.ic_do_not_disturb_on_white_48pt_2x, Text = L.TwoHours, DateTime = (DateTime?)DateTime.Now.AddHours(2) },
		      });
		      
		      var subtitle = muteUntil != null ? L.DoNotDisturbEnabledTo + "\n" + muteUntil.Value.ToHipsterString() : L.DoNotDisturbDisabled;
		      
		      var action = await SNActionSheetView2.Show(this,
							  subtitle,
							  items,
							  it => it.Icon,
							  it => it.Text,
							  null);
		      
		      // A null DateTime, from Disable, clears the mute; the channel list is then
		      // refreshed.
		      await channel.SetMuteUntilAsync(action.DateTime);
		      
		      await channel.Zone.Channels.UpdateAsync();
		    }
		  }, (ex) =>
		  {
		    // Cancellation is ignored without notice, and any other failure shows a generic alert.
		    ex.Match<OperationCanceledException>(it => {}, (it) => 
		      { GGUtils.DoNotAwait(new GGAlert(){ Title = "", Message = L.OperationFailed, NegativeButton = "OK"}.GetResult()); });
		  });
		}

		/// <summary>
		/// Downloads the snapshot again and saves it with a caption that joins the event, channel,
		/// zone and organization names with " / ".
		/// </summary>
		void OnSave()
		{
		  sidemenuView.Hide();
		  
		  SNUtils.WithMessageOnComplete(GGUtils.Async(async () =>
							       {
								 var ch = CurrentEvent.Channel;
								 await SNUtils.SaveToGallery(CurrentEvent.StartTime,
											     await CurrentEvent.GetSnapshotAsync(),
											     CurrentEvent.Name + " / " + ch.Name + " / " + ch.Zone.Name + " / " +ch.Zone.Organization.Name);
							       }),
						   null, Localization.T("Operation complete"), Localization.T("Operation failed"));
		}

		void OnShareLink()
		{
			sidemenuView.Hide();
			SNShareService.ShareText(CurrentEvent);
		}

		void OnShareSnapshot()
		{
			sidemenuView.Hide();
			SNShareService.ShareImage(CurrentEvent);
		}

		void OnShareByEmail()
		{
			sidemenuView.Hide();
			SNShareService.SendTextEmail(CurrentEvent);
		}
	}
}
