/*
 * Header that shows the current server's first organization and user name, a busy line while the
 * server updates and a warning button while it reports an error. SetSource drops all earlier
 * subscriptions, so only the latest server drives these views. Tapping the warning looks the
 * server up again by SNServerScreen.LastServerId, reads its error and offers either re-entering
 * the password through UnauthorizedAction or a retry of server.Update, depending on the exception
 * type.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using TORVITRO;
using PelraNia.Interfaces;

namespace PelraNia
{
    class SNServerHeaderView : GGView
	{
		/// <summary>
		/// Called with the server when the user agrees to re-enter the password after an
		/// authorization error.
		/// </summary>
		public Action<ISNServer> UnauthorizedAction;

		private readonly GGActivityLineView activityView;
		private readonly GGTextView serverName;
		private readonly GGTextView serverNameAndUser;
		private readonly GGImageButtonView warningButton;
		/// <summary>
		/// Added to Disposables so the subscriptions are disposed together with the view.
		/// </summary>
		private readonly CompositeDisposable subscriptions = new CompositeDisposable();

		public SNServerHeaderView(bool onDarkBg) : base(300, 70)
		{
			Disposables.Add(subscriptions);
			float cellSize = 100;

			SubViews.Add(new GGGridView(300, 70)
			{
				Position = new PointF(0, 0),
				AutoresizingMask = GGView.Autoresizing.WidthHeight,
				RowDefinitions = new[] { new GGGridLength(15), GGGridLength.Auto },
				Cells =
				{
					{ activityView = new GGActivityLineView(Constants.primary_color, cellSize, cellSize) { Position = new PointF(0, 56), AutoresizingMask = GGView.Autoresizing.WidthBottom, IsVisible = false }, 0, 0 },
					{
						new GGGridView(298, 302)
						{
							ColumnDefinitions = new[] { GGGridLength.Auto, new GGGridLength(55) },
							Cells =
							{
								{ serverNameAndUser = new GGTextView("", cellSize, cellSize){ Margin = new GGThickness(10, 0), TextAlign = GGTextView.ALIGN_CENTER, TextColor = onDarkBg ? Color.White : Color.DarkGray }, 0, 0 },
								{ serverName = new GGTextView("", cellSize, cellSize){ Margin = new GGThickness(10, 0), TextAlign = GGTextView.ALIGN_CENTER, TextColor = Color.Black }, 0, 0 },
								{ warningButton = new GGImageButtonView(Constants.ic_warning_white_48dp, cellSize, cellSize, OnWarning){ Margin = new GGThickness(8), BackgroundColor = Color.Orange, CornerRadius = 5, IsVisible = false }, 1, 0 }
							}
						},
						0, 1
					}
				}
			});
		}

		public void SetSource(ISNServer server)
		{
			// Removing the old subscriptions first stops callbacks from a previous server from
			// overwriting the new server's state.
			subscriptions.Clear();

			if (server == null)
			{
				activityView.IsVisible = false;
				warningButton.IsVisible = false;
				serverNameAndUser.Text = "";
			}
			else
			{
				// Shows the first organization name followed by " - " and then the user name; for
				// organizations A and B and user bob this gives "A - bob". A null or empty list
				// shows only the user name.
				subscriptions.Add(server.ObservableOrganizations.SubscribeWithTryCatchOnMainThread((organizations) => serverNameAndUser.Text = (organizations == null ? "" : organizations.Select((it) => it.Name + " - ").FirstOrDefault()) + server.Username));
				// The warning is visible exactly while the latest error value is non-null.
				subscriptions.Add(server.ObservableError.SubscribeWithTryCatchOnMainThread((it) => warningButton.IsVisible = it != null));
				subscriptions.Add(server.ObservableIsUpdating.SubscribeWithTryCatchOnMainThread((it) => activityView.IsVisible = it));
			}
		}

		async void OnWarning()
		{
			ISNServer server = null;
			Exception error = null;

			try
			{
				// The server is found by LastServerId, which SNServerView.SetSource sets, not by
				// the server passed to SetSource here.
				server = (await SNServerCollection.GetAll()).FirstOrDefault(it => it.ServerId == SNServerScreen.LastServerId);

				if (server == null)
					return;

				// Waits for the first value that ObservableError emits.
				error = await server.ObservableError.FirstAsync();

				if (error == null)
					return;

				// Authorization failures are checked first, then message exceptions; anything else
				// is treated as an unknown error. Both retry branches call Update with the same
				// arguments.
				if (GGUtils.FindException<SNUnauthorizedException>(error) != null)
				{
					if (await new GGAlert() { Title = Localization.T("Authorization error"), Message = Localization.T("Would you like to try re-entering your password?"), PositiveButton = Localization.T("Yes"), NegativeButton = Localization.T("No") }.GetResult())
						GGUtils.TryInvoke(UnauthorizedAction, server);
				}
				else if (GGUtils.FindException<SNMessageException>(error) != null)
				{
					if (await new GGAlert() { Message = GGUtils.ExtractMessage(error, "") + "\n\n" + Localization.T("Retry") + "?", PositiveButton = Localization.T("Yes"), NegativeButton = Localization.T("No") }.GetResult())
						await server.Update(true, true, false, true);
				}
				else
				{
					if (await new GGAlert() { Title = Localization.T("Unknown error"), Message = GGUtils.ExtractMessage(error, "") + "\n\n" + Localization.T("Retry") + "?", PositiveButton = Localization.T("Yes"), NegativeButton = Localization.T("No") }.GetResult())
						await server.Update(true, true, false, true);
				}
			}
			catch (Exception ex)
			{
				// Any failure, including one from an alert or from Update, is only logged, because
				// an async void method cannot pass it to a caller.
				GGDebug.LogException(ex);
			}
		}
    }
}
