/*
 * Screen body for one server, with the header on top and a vertical list of the server's zones
 * that can be filtered by name. SetSource records the server as SNServerScreen.LastServerId,
 * rebinds the header, subscribes to the server's updating flag to reload the zones, then runs an
 * update and starts location state under a token from GGUtils.NewCts. SetFilter rebuilds the list
 * items from the cached zones whenever the filter or the zones change.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using TORVITRO;
using PelraNia.Interfaces;

namespace PelraNia
{
	class SNServerView : GGView
	{
		public Action<ISNZone> OpenLocationAction;
		public Action<ISNZone> OpenLocationEventsAction;
		public Action<ISNZone> OpenLocationMapAction;
		public Action<ISNZone> OpenEmergencyNumberAction;
		public Action<ISNServer> UnauthorizedAction;

		private readonly GGRecyclerView locationList;
		private CancellationTokenSource cts;
		private ISNZone[] zones;
		private string filter;
		private readonly SNServerHeaderView serverHeaderView;
		private readonly CompositeDisposable subscriptions = new CompositeDisposable();

		public SNServerView() : base(300, 300)
		{
			Disposables.Add(subscriptions);

			SubViews.Add(new GGGridView(300, 300)
			{
				Position = new PointF(0, 0),
				AutoresizingMask = GGView.Autoresizing.WidthHeight,
				RowDefinitions = new[] { new GGGridLength(70), new GGGridLength(1, true) },
				Cells =
				{
					{
						serverHeaderView = new SNServerHeaderView(false) { UnauthorizedAction = (it) => GGUtils.TryInvoke(UnauthorizedAction, it) },
						0, 0
					},
					{ locationList = new GGRecyclerView(GGOrientation.Vertical, OnCreateView, OnFillView)
					                                   {
						                                   Layout = new GGRecyclerView.StretchWidthLayout()
						                                   {
							                                   Padding = 0,
							                                   ColumnSpacing = 0,
							                                   RowSpacing = 1,
							                                   ColumnMinCount = 1,
							                                   ColumnMaxCount = 1,
							                                   ItemWidth = 160,
							                                   ItemHeight = 75,
						                                   }
					                                   },
					  0,
					  1
					}
				}
			});
		}

		/// <summary>
		/// Each row is an SNPlaceView whose callbacks read this view's public actions at tap time,
		/// so actions assigned after the row was created still take effect.
		/// </summary>
		GGView OnCreateView()
		{
			return new SNPlaceView()
			{
				OpenZoneDetailsAction = (it) => GGUtils.TryInvoke(OpenLocationAction, it),
				OpenZoneEventsAction = (it) => GGUtils.TryInvoke(OpenLocationEventsAction, it),
				OpenZoneMapAction = (it) => GGUtils.TryInvoke(OpenLocationMapAction, it),
				OpenEmergencyNumberAction = (it) => GGUtils.TryInvoke(OpenEmergencyNumberAction, it),

			};
		}

		/// <summary>
		/// Expects every item to be an ISNZone whose Organization and Server are set; each row uses
		/// the AddPlace model type.
		/// </summary>
		void OnFillView(GGView view, object model, CancellationToken token)
		{
			var placeView = view as SNPlaceView;
			var zone = model as ISNZone;

			placeView.SetViewModel(new SNPlaceView.ViewModel(SNPlaceView.ViewModel.Types.AddPlace, zone.Organization.Server, zone.Organization, zone));
		}

		public async void SetSource(ISNServer server)
		{
			var token = GGUtils.NewCts(ref cts).Token;

			try
			{
				// Set before any await, so the header's warning lookup and the side menu see the
				// new server at once.
				SNServerScreen.LastServerId = server?.ServerId;

				subscriptions.Clear();

				serverHeaderView.SetSource(server);

				if (server == null)
				{
					zones = new ISNZone[0];
					locationList.ItemsSource = new object[0];
				}
				else
				{
					bool first = true;

					subscriptions.Add(server.ObservableIsUpdating.SubscribeWithTryCatchOnMainThread((it) =>
					{
						// Zones are reloaded on the first value received and each time updating
						// turns false; for the sequence true, true, false the zones are reloaded
						// on the first value and on the last.
						if (first || !it)
						{
							first = false;
							// Zones are sorted by name; SetFilter works on this array and keeps the
							// filter last set.
							zones = server.GetZones().OrderBy(z => z.Name).ToArray();
							SetFilter(filter);
						}
					}));

					// If Update throws, the catch below logs the exception and StartLocationsState
					// is not called.
					await server.Update(true, true, true, true);
					server.StartLocationsState(token);
				}
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		/// <summary>
		/// Matches the trimmed filter as a case-insensitive substring of the zone name, so " lob "
		/// matches "Main Lobby"; a null or blank filter shows every zone, and null zones count as
		/// an empty list.
		/// </summary>
		internal void SetFilter(string filter)
		{
			this.filter = filter;
			if (string.IsNullOrWhiteSpace(filter))
			{
				locationList.ItemsSource = (zones ?? new ISNZone[0]).Cast<object>().ToArray();
			}
			else
			{
				string f = filter.Trim().ToUpper();
				locationList.ItemsSource = (zones ?? new ISNZone[0]).Where(it => (it.Name ?? "").ToUpper().Contains(f)).Cast<object>().ToArray();
			}
		}
    }
}
