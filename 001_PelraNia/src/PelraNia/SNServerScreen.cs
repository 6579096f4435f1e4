using TORVITRO;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia
{
	class SNServerScreen : SNScreen
	{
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
		CancellationTokenSource cts;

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

				searchInputView.IsVisible = true;

				// Cancellation is checked after the delay; a cancelled entry makes no server
				// calls.
				if (token.IsCancellationRequested) return;

				// zeroing locations when loading data
				var ss0 = await SNServerCollection.GetAll();
				// Sends a location exit for every server before reselecting, resetting the
				// location state for the new load.
				foreach (var s in ss0)
				{
					SNRemoteLogger.SendLocationExit(s);
				}

				SNServerCollection ss = await SNServerCollection.GetAll();
				OnSelectServer(ss.FirstOrDefault(it => it.ServerId == LastServerId) ?? ss.FirstOrDefault());
			}
			catch (Exception ex) { ex.LogException(); }
		}

		private void OnSignOut()
		{
			GGUtils.AsyncVoid(async () =>
			{
				var f = await SNServerCollection.DeleteCurrentServer();

				if (f)
				{
					OnExit();
					OnEnter();
				}
			});
		}

		void OnSelectServer(ISNServer server)
		{
			sidemenuView.Hide();
			serverView.SetSource(server);
			searchInputView.Text = "";
			// The placeholder is shown only when there is no server to display.
			noServersView.IsVisible = server == null;
		}
	}
}
