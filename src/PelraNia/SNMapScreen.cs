/*
 * Shows the zones of one selected server as map markers, with a search box that filters them by
 * name, a side menu for switching servers, signing in or out and opening settings, and buttons to
 * open a zone, recenter on the user and zoom out. Each visit to the screen loads every server and
 * selects the last used one, or the first if that one is gone. Selecting a server replaces the
 * subscription to its update stream, and that subscription rebuilds the zone list and the markers.
 * screenCts is renewed on each visit and sourceCts on each server selection, and SetMarkers
 * replaces the zone subscription so only the current set drives the map.
 */
using TORVITRO;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia
{

	class SNMapScreen : SNScreen
	{
		/// <summary>
		/// Forwarded from the server header view so the owner can react to an unauthorized server.
		/// </summary>
		public Action<ISNServer> UnauthorizedAction;
		readonly GGMapView mapView;
		readonly SNServersSidemenu sidemenuView;
		readonly GGGridView searchPanel;
		readonly GGTextInputView searchInputView;
		readonly SNServerHeaderView serverHeaderView;
		/// <summary>
		/// Renewed in OnEnter and deleted in OnExit, so work started during one visit is tied to
		/// that visit's token.
		/// </summary>
		CancellationTokenSource screenCts;
		CancellationTokenSource sourceCts;
		/// <summary>
		/// Full zone list of the current server; SetFilter always filters this list, and it stays
		/// null until the first update notification.
		/// </summary>
		ISNZone[] zones;
		/// <summary>
		/// When set, every SetMarkers call moves the map to it; searching and zooming out clear it.
		/// </summary>
		public ISNZone HighlightedLocation;
		public Action OpenServerAction;
		public Action OpenAddServerAction;
		public Action OpenSettingsAction;
		public Action<ISNZone> OpenLocationAction;
		readonly SerialDisposable serverSubscription;
		readonly SerialDisposable zonesSubscription;

		public SNMapScreen()
		{
			// The layout is computed from the size at construction, and the autoresizing masks
			// keep it aligned when the screen resizes.
			var width = Size.Width;
			var height = Size.Height;

			Disposables.Add(serverSubscription = new SerialDisposable());
			Disposables.Add(zonesSubscription = new SerialDisposable());

			// The top bar is 56 units tall, so the map and the header view both start at y = 56
			// and the map takes the remaining height.
			SubViews.AddRange(new GGView[] {
				(mapView = new GGMapView() {
					Position = new PointF(0, 56),
					Size = new SizeF(width, height - 56),
					AutoresizingMask = Autoresizing.WidthHeight
				}),
				(serverHeaderView = new SNServerHeaderView(false) {
					Position = new PointF(0, 56),
					Size = new SizeF(width, 70),
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Color.FromArgb(191, Color.White),
					UnauthorizedAction = (it) => GGUtils.TryInvoke(UnauthorizedAction, it)
				}),
				new GGImageButtonView(Constants.ic_gps_fixed_white_48pt_2x, 24, 48, 48, OnGotoMyLocation) {
					Center = new PointF(width - 34, height - 90),
					AutoresizingMask = Autoresizing.LeftTop,
					BackgroundColor = Constants.menu_color,
					CornerRadius = 24,
					TintColor = Constants.main_action_color
				},
				new GGImageButtonView(Constants.ic_zoom_out_map_white_48pt_2x, 24, 48, 48, OnZoomOut) {
					Center = new PointF(width - 34, height - 34),
					AutoresizingMask = Autoresizing.LeftTop,
					BackgroundColor = Constants.menu_color,
					CornerRadius = 24,
					TintColor = Constants.main_action_color
				},
				new GGButtonView(Localization.T("Open"), 120, 48, OnOpenLocation) {
					Center = new PointF(width / 2, height - 34),
					AutoresizingMask = Autoresizing.Left | Autoresizing.Right | Autoresizing.Top,
					TextSize = 16,
					CornerRadius = 4,
					BackgroundColor = Constants.menu_color,
					TextColor = Color.White
				},
				new GGView(width, 40) {
					Position = new PointF(0, -35),
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color
				},
				new GGView(width, 56) {
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color,
					SubViews = {
						new GGImageButtonView(Constants.ic_menu_white_48dp, 48, 48, () => sidemenuView.Show()) {
							Center = new PointF(25, 28),
							AutoresizingMask = Autoresizing.RightBottom,
							TintColor = Constants.main_action_color
						},
						(searchPanel = new GGGridView(width - 100, 40) {
							Center = new PointF(width / 2, 28),
							AutoresizingMask = Autoresizing.WidthBottom,
							BackgroundColor = Color.FromArgb(31, Color.White),
							CornerRadius = 4,
							Padding = new GGThickness(12, 0, 0, 0),
							ColumnDefinitions = new GGGridLength[] { GGGridLength.Star, 40f },
							Cells = {
								{ (searchInputView = new GGTextInputView("", Localization.T("Search"), 100, 40) {
									TextAlign = TORVITRO.TextAlign.Left,
									TextColor = Constants.main_action_color,
									HintColor = Constants.main_action_color_inactive,
									TextChanged = OnSearchTextChanged
								}), 0, 0 },
								{ new GGImageButtonView(Constants.ic_clear_white_48pt_2x, 40, 40, OnSearchClear) { TintColor = Constants.main_action_color }, 1, 0 }
							}
						}),
						new GGImageButtonView(Constants.ic_list_white_48pt_2x, 48, 48, () => GGUtils.TryInvoke(OpenServerAction)) {
							Center = new PointF(width - 25, 28),
							AutoresizingMask = Autoresizing.LeftBottom,
							TintColor = Constants.main_action_color
						}
					}
				},
				(sidemenuView = new SNServersSidemenu(width, height, 0) {
					OpenServerAction = (it) => OnSelectServer(it, screenCts.Token),
					SignInAction = () => GGUtils.TryInvoke(OpenAddServerAction),
					SignOutAction = OnSignOut,
					OpenSettingsAction = () => GGUtils.TryInvoke(OpenSettingsAction)
				})
			});

			// Tapping a marker and the Open button both end in MapView_MarkerClicked, so opening a
			// zone has a single path.
			mapView.MarkerClicked += MapView_MarkerClicked;
		}

		public override void OnEnter()
		{
			#region DEBUG
			GGDebug.Trace(this);
			#endregion

			base.OnEnter();

			// Each visit gets a fresh token, so a load still running from a previous visit cannot
			// select a server after the screen is left.
			var token = GGUtils.NewCts(ref screenCts).Token;

			GGUtils.DoNotAwait(OnEnterAsync(token));
		}

		public override void OnExit()
		{
			base.OnExit();
			GGUtils.DeleteCts(ref screenCts);
		}

		async Task OnEnterAsync(CancellationToken token)
		{
			try
			{
				await Task.Delay(50);

				// Checked after the short delay so an exit that follows right after entering skips
				// the server load.
				if (token.IsCancellationRequested) return;

				SNServerCollection servers = await SNServerCollection.GetAll();

				// Prefers the last used server and falls back to the first; with no servers at all
				// this passes null, which clears the map.
				OnSelectServer(servers.FirstOrDefault(it => it.ServerId == SNServerScreen.LastServerId) ?? servers.FirstOrDefault(), token);
			}
			catch (Exception ex) { ex.LogException(); }
		}

		private void OnSearchClear()
		{
			searchInputView.Text = "";
		}

		void OnSearchTextChanged(string filter)
		{
			SetFilter(filter);
		}

		private void OnSignOut()
		{
			GGUtils.AsyncVoid(async () =>
			{
				var deleted = await SNServerCollection.DeleteCurrentServer();

				// Leaving and re-entering the screen reruns the initial load, so the next
				// remaining server is selected.
				if (deleted)
				{
					OnExit();
					OnEnter();
				}
			});
		}

		void OnSelectServer(ISNServer server, CancellationToken screenToken)
		{
			SetSource(server, screenToken);
			// Clearing the search text runs SetFilter through TextChanged, which clears the
			// highlight along with the filter.
			searchInputView.Text = "";
			sidemenuView.Hide();
		}

		async void SetSource(ISNServer server, CancellationToken screenToken)
		{
			try
			{
				// A new source token for each selection, created from the screen token, so
				// starting the location state of one server does not share a token with an earlier
				// selection.
				var token = GGUtils.NewCts(ref sourceCts, screenToken).Token;

				SNServerScreen.LastServerId = server?.ServerId;
				// Both subscriptions are dropped before anything else so updates from the previous
				// server cannot rebuild the markers of the new one.
				serverSubscription.Disposable = null;
				zonesSubscription.Disposable = null;
				serverHeaderView.SetSource(server);

				if (server == null)
				{
					// With no server the map is emptied and no update is started.
					SetMarkers(new ISNZone[0]);
					return;
				}

				// The first notification always builds the zones; after that they are rebuilt only
				// when the value turns false, that is when an update has finished rather than
				// started.
				var first = true;

				serverSubscription.Disposable = server.ObservableIsUpdating.SubscribeWithTryCatchOnMainThread(it =>
				{
					if (first || !it)
					{
						first = false;
						zones = SNUtils.GetZones(server);
						SetMarkers(zones);
					}
				});

				// The update runs after subscribing, so its completion notification is already
				// observed.
				await server.Update(true, true, false, true);
				server.StartLocationsState(token);
			}
			catch (Exception ex) { ex.LogException(); }
		}

		void SetMarkers(ISNZone[] shownZones)
		{
			// The markers are cleared at once and redrawn only when some zone emits. Fifty
			// milliseconds of throttling turns a burst of zone changes into one redraw. An empty
			// array merges to a stream that never emits, so the map stays empty.
			zonesSubscription.Disposable = null;
			mapView.SetMarkers(new GGMapView.MarkerInfo[0]);
			zonesSubscription.Disposable = shownZones.Select(it => it.Observe()).Merge().Throttle(TimeSpan.FromMilliseconds(50)).SubscribeWithTryCatchOnMainThread(_ =>
			{
				GGDebug.Trace("mapView.SetMarkers");
				mapView.SetMarkers(shownZones.Select(it => new GGMapView.MarkerInfo
				{
					Latitude = it.Latitude,
					Longtitude = it.Longitude,
					Title = it.Name,
					Snippet = it.Organization.Name,
					UserData = it,
					Draw = fn => DrawMarker(fn, it)
				}).ToArray());
			});

			// Runs after every marker reset, so a highlighted zone stays centered when the marker
			// set changes.
			if (HighlightedLocation != null)
			{
				mapView.MoveTo(HighlightedLocation.Latitude, HighlightedLocation.Longitude);
			}
		}

		internal void SetFilter(string filter)
		{
			HighlightedLocation = null;

			// A blank filter shows all zones; a copy is passed so SetMarkers never holds the zones
			// array itself.
			if (string.IsNullOrWhiteSpace(filter))
			{
				SetMarkers((zones ?? new ISNZone[0]).ToArray());
				return;
			}

			// Matching is a case-insensitive substring test on the trimmed text; for example "
			// lab" matches a zone named "Main Lab", and a zone with a null name never matches a
			// non-blank filter.
			var f = filter.Trim().ToUpper();

			SetMarkers((zones ?? new ISNZone[0]).Where(it => (it.Name ?? "").ToUpper().Contains(f)).ToArray());
		}

		private void OnZoomOut()
		{
			HighlightedLocation = null;
			// Sets the same markers again and clears the highlight, so the map is not moved back
			// to a highlighted zone.
			mapView.SetMarkers(mapView.Markers);
		}

		private void OnOpenLocation()
		{
			// The selected marker may be null; the handler then does nothing.
			MapView_MarkerClicked(mapView.SelectedMarker);
		}

		void OnGotoMyLocation()
		{
			mapView.MoveToMyLocation();
		}

		void DrawMarker(Func<Size, Graphics> gFunc, ISNZone zone)
		{
			var red = new SolidBrush(Color.FromArgb(255, 124, 127));
			var green = new SolidBrush(Color.FromArgb(77, 198, 101));
			var white = new SolidBrush(Color.White);
			var shadow = new SolidBrush(Color.FromArgb(10, Color.Black));

			// Zones with security enabled get a 50-unit badge with a red ring between white rings
			// around the green dot; other zones get a 38-unit white disc with the green dot. The
			// two shadow ellipses sit 1 to 2 units lower than the disc below them.
			if(zone.SecurityEnabled)
			{
				var size = new Size(50, 50);
				var g = gFunc(size);
				var cx = size.Width * 0.5f;
				var cy = size.Height * 0.5f;
				g.FillEllipse(shadow, cx - 24, cy - 22, 48, 48);
				g.FillEllipse(shadow, cx - 23, cy - 22, 46, 46);
				g.FillEllipse(white, cx - 22, cy - 22, 44, 44);
				g.FillEllipse(red, cx - 18, cy - 18, 36, 36);
				g.FillEllipse(white, cx - 15, cy - 15, 30, 30);
				g.FillEllipse(green, cx - 10, cy - 10, 20, 20);
			}
			else
			{
				var size = new Size(38, 38);
				var g = gFunc(size);
				var cx = size.Width * 0.5f;
				var cy = size.Height * 0.5f;
				g.FillEllipse(shadow, cx - 17, cy - 15, 34, 34);
				g.FillEllipse(shadow, cx - 16, cy - 15, 32, 32);
				g.FillEllipse(white, cx - 15, cy - 15, 30, 30);
				g.FillEllipse(green, cx - 10, cy - 10, 20, 20);
			}
		}

		async void MapView_MarkerClicked(GGMapView.MarkerInfo marker)
		{
			try
			{
				if (marker != null && marker.UserData != null && marker.UserData is ISNZone zone)
				{
					// Yielding first lets the map's click callback return before the open action
					// runs.
					await Task.Yield();
					OpenLocationAction?.TryInvoke(zone);
				}
			}
			catch (Exception ex) { ex.LogException(); }
		}
	}

}
