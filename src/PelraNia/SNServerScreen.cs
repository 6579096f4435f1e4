/*
 * Shows the selected server's details, with a search box, a top bar, a side menu, and a
 * placeholder when there is no server. Each entry makes a fresh cancellation token, waits briefly,
 * shows the search input, and sends a location exit for every server. It then reloads the server
 * list and selects the remembered server, or else the first one. Selecting a server hides the
 * menu, passes the server to the server view, clears the search and toggles the placeholder. Most
 * button and view callbacks go through GGUtils.TryInvoke to public action fields that the owner
 * sets.
 */
using TORVITRO;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia
{
	class SNServerScreen : SNScreen
	{
		/// <summary>
		/// Declared before _lastServerId because static initializers run in textual order, and that
		/// field's initializer reads from this store.
		/// </summary>
		static readonly GGSettings _settings = new GGSettings(nameof(SNServerScreen));
		readonly GGView searchPanel;
		readonly GGTextInputView searchInputView;
		readonly SNServerView serverView;
		readonly SNServersSidemenu sidemenuView;
		readonly SNNoServersView noServersView;
		/// <summary>
		/// Remembered server id, persisted in settings so the choice survives restarts; the map
		/// screen shares it.
		/// </summary>
		static string _lastServerId = _settings.GetString(nameof(LastServerId), null);
		public static string LastServerId
		{
			get { return _lastServerId; }
			// The assignment updates the cached field and writes the same value to settings in one
			// step, so reads never touch settings again.
			set { _settings.PutString(nameof(LastServerId), _lastServerId = value); }
		}
		public Action OpenSettingsAction;
		public Action<ISNZone> OpenLocationAction;
		public Action<ISNZone> OpenLocationEventsAction;
		public Action<ISNZone> OpenLocationMapAction;
		public Action<ISNZone> OpenEmergencyNumberAction;
		public Action<ISNServer> UnauthorizedAction;
		public Action OpenAddServerAction;
		public Action OpenMapAction;
		/// <summary>
		/// Replaced on every entry and deleted on exit; its token is the only signal the entry load
		/// checks.
		/// </summary>
		CancellationTokenSource cts;

		public SNServerScreen()
		{
			var width = Size.Width;
			var height = Size.Height;

			SubViews.AddRange(new GGView[] {
				(serverView = new SNServerView() {
					Position = new PointF(0, 56),
					Size = new SizeF(width, height - 56),
					AutoresizingMask = Autoresizing.WidthHeight,
					OpenLocationAction = (it) => GGUtils.TryInvoke(OpenLocationAction, it),
					OpenLocationEventsAction = (it) => GGUtils.TryInvoke(OpenLocationEventsAction, it),
					OpenLocationMapAction = (it) => GGUtils.TryInvoke(OpenLocationMapAction, it),
					OpenEmergencyNumberAction = (it) => GGUtils.TryInvoke(OpenEmergencyNumberAction, it),
					UnauthorizedAction = (it) => GGUtils.TryInvoke(UnauthorizedAction, it)
				}),
				(noServersView = new SNNoServersView(() => GGUtils.TryInvoke(OpenAddServerAction)) {
					Center = new PointF(width / 2, height / 2),
					AutoresizingMask = Autoresizing.LeftRightTopBottom,
					IsVisible = false
				}),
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
						(searchPanel = new GGView(width - 100, 40) {
							Center = new PointF(width / 2, 28),
							AutoresizingMask = Autoresizing.WidthBottom,
							BackgroundColor = Color.FromArgb(31, Color.White),
							CornerRadius = 4,
							SubViews = {
								// Shown by OnEnterAsync after its short delay.
								(searchInputView = new GGTextInputView("", Localization.T("Search"), width - 152, 40) {
									Position = new PointF(12, 0),
									AutoresizingMask = Autoresizing.WidthHeight,
									TextAlign = TORVITRO.TextAlign.Left,
									TextColor = Constants.main_action_color,
									HintColor = Constants.main_action_color_inactive,
									IsVisible = false,
									TextChanged = OnSearchTextChanged
								}),
								new GGImageButtonView(Constants.ic_clear_white_48pt_2x, 40, 40, OnSearchClear) {
									Position = new PointF(width - 140, 0),
									AutoresizingMask = Autoresizing.LeftHeight,
									TintColor = Constants.main_action_color
								}
							}
						}),
						new GGImageButtonView(Constants.ic_public_white_48pt_2x, 48, 48, () => GGUtils.TryInvoke(OpenMapAction)) {
							Center = new PointF(width - 25, 28),
							AutoresizingMask = Autoresizing.LeftBottom,
							TintColor = Constants.main_action_color
						}
					}
				},
				(sidemenuView = new SNServersSidemenu(width, height, 0) {
					OpenServerAction = OnSelectServer,
					SignInAction = () => GGUtils.TryInvoke(OpenAddServerAction),
					SignOutAction = OnSignOut,
					OpenSettingsAction = () => GGUtils.TryInvoke(OpenSettingsAction)
				})
			});
		}

		private void OnSearchClear()
		{
			searchInputView.Text = "";
		}

		void OnSearchTextChanged(string text)
		{
			// Filter is trimmed and upper-cased here, before it reaches the server view.
			serverView.SetFilter((text ?? "").Trim().ToUpper());
		}

		public override void OnEnter()
		{
			GGDebug.Trace(this);

			base.OnEnter();

			var token = GGUtils.NewCts(ref cts).Token;
			// The load is started without being awaited; OnEnterAsync catches and logs its own
			// exceptions.
			GGDebug.LogException(OnEnterAsync(token));
		}

		public override void OnExit()
		{
			base.OnExit();
			GGUtils.DeleteCts(ref cts);
		}

		async Task OnEnterAsync(System.Threading.CancellationToken token)
		{
			try
			{
				await Task.Delay(50);

				// The input becomes visible before the cancellation check, so it shows even for an
				// entry that was already cancelled.
				searchInputView.IsVisible = true;

				// Cancellation is checked after the delay; a cancelled entry makes no server
				// calls.
				if (token.IsCancellationRequested) return;

				// zeroing locations when loading data
				var allServers = await SNServerCollection.GetAll();
				// Sends a location exit for every server before reselecting, resetting the
				// location state for the new load.
				foreach (var server in allServers)
				{
					SNRemoteLogger.SendLocationExit(server);
				}

				// The collection is fetched again after the exit notifications, and the selection
				// uses this second result.
				SNServerCollection servers = await SNServerCollection.GetAll();
				// If the remembered id matches no server, for example after that server was
				// deleted, the first server is chosen; an empty collection yields null, which
				// shows the placeholder.
				OnSelectServer(servers.FirstOrDefault(it => it.ServerId == LastServerId) ?? servers.FirstOrDefault());
			}
			catch (Exception ex) { ex.LogException(); }
		}

		private void OnSignOut()
		{
			GGUtils.AsyncVoid(async () =>
			{
				var deleted = await SNServerCollection.DeleteCurrentServer();

				if (deleted)
				{
					// Restarting the screen after a successful delete selects from the servers
					// that remain, or shows the placeholder when none are left; nothing happens if
					// the delete reports false.
					OnExit();
					OnEnter();
				}
			});
		}

		void OnSelectServer(ISNServer server)
		{
			sidemenuView.Hide();
			// The server view gets the server before the search is cleared, so the resulting empty
			// filter applies to the new source.
			serverView.SetSource(server);
			searchInputView.Text = "";
			// The placeholder is shown only when there is no server to display.
			noServersView.IsVisible = server == null;
		}
	}
}
