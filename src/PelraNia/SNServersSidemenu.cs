/*
 * Side menu that slides in with the signed-in servers and items for sign-in, sign-out and
 * settings. Show reloads the server list, marks the server whose ServerId equals
 * SNServerScreen.LastServerId, sizes the panel, puts it just off-screen to the left and animates
 * it in while the backdrop darkens. Hide runs both animations in reverse and only then hides the
 * view. Every menu item calls Hide before it invokes its action.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia.Interfaces;

namespace PelraNia
{
    class SNServersSidemenu : GGView
	{
		public Action<ISNServer> OpenServerAction;
		public Action SignInAction;
		public Action SignOutAction;
		public Action OpenSettingsAction;

		private readonly GGGridView panelView;
		private readonly GGRecyclerView serversList;
		private readonly SNSidemenuItemLight signOutView;

		public SNServersSidemenu(float width, float height, float toolbalHeight) : base(width, height)
		{
			float aw = 100;

			// A tap on the full-screen overlay closes the menu.
			Gestures.Add(new GGTapGesture(Hide));
			AutoresizingMask = GGView.Autoresizing.WidthHeight;
			// Starts hidden; only Show makes it visible.
			Visible = false;

			SubViews.Add(panelView = new GGGridView(200, height)
			{
				Position = new PointF(0, 0),
				AutoresizingMask = GGView.Autoresizing.LeftHeight,
				Gestures = { new GGTapGesture() },
				BackgroundColor = Color.FromArgb(238, 238, 238),
				RowDefinitions = new[] { new GGGridLength(56 + toolbalHeight), GGGridLength.Auto, new GGGridLength(1), new GGGridLength(56), new GGGridLength(56), new GGGridLength(56) },
				Cells =
				{
					{ new GGView(aw, 56 + toolbalHeight)
					  {
					      BackgroundColor = Constants.menu_color,
					      SubViews =
					      {
						      new GGImageView(Constants.obbevio_logo, 85, 20)
						      {
							      Position = new PointF(20, toolbalHeight + 18),
							      AutoresizingMask = GGView.Autoresizing.Right | GGView.Autoresizing.Bottom | GGView.Autoresizing.Top
						      }
					      }
					  },
					  0,
					  0
					},

					{ serversList = new GGRecyclerView(GGOrientation.Vertical
					                                   , OnCreateView, OnFillView)
					                                   { Layout = new GGRecyclerView.StretchWidthLayout { ColumnMaxCount = 1, ColumnMinCount = 1, ItemHeight = 56, Padding = 0 } },
					  0,
					  1
					},

					{ new GGView(aw, aw){ BackgroundColor = GGUtils_Shared.WithAlpha(Color.Black, 31) }, 0, 2 },

					{ new SNSidemenuItemLight(){Icon = Constants.ic_ak_sign_in_white, Text = L.SignIn, TapAction = () => {Hide(); GGUtils.TryInvoke(SignInAction) ;} }, 0, 3 },
					{ signOutView = new SNSidemenuItemLight(){Icon = Constants.ic_ak_sign_out_white, Text = L.SignOut, TapAction = () => {Hide(); GGUtils.TryInvoke(SignOutAction);} }, 0, 4 },
					{ new SNSidemenuItemLight(){Icon = Constants.ic_settings_white_48dp, Text = L.Settings, TapAction = () => {Hide(); GGUtils.TryInvoke(OpenSettingsAction);} }, 0, 5 }
				}
			});
		}

		GGView OnCreateView()
		{
			return new SNSidemenuItemLight();
		}

		void OnFillView(GGView aView, object anItem, System.Threading.CancellationToken token)
		{
			var v = aView as SNSidemenuItemLight;
			var item = anItem as ISNServer;
			// The current server gets the filled radio icon and the highlight.
			var isItemCurrent = item?.ServerId == SNServerScreen.LastServerId;

            v.Title = item?.Username;
            v.Details = item?.ServerHost;
            v.Icon = isItemCurrent ? Constants.ic_radio_button_on_white_48dp : Constants.ic_radio_button_off_white_48dp;
			v.IsHighlighted = isItemCurrent;
			// The closure captures this item, so a recycled row opens the server it was last
			// filled with.
			v.TapAction = () => { Hide(); GGUtils.TryInvoke(OpenServerAction, item); };
		}

		public void Show()
		{
			GGUtils.AsyncVoid(async () =>
			{
				// Empties the list while the servers load.
				serversList.ItemsSource = null;

				var servers = (await SNServerCollection.GetAll()).ToList();
				serversList.ItemsSource = servers;

				var current = servers.FirstOrDefault(it => it.ServerId == SNServerScreen.LastServerId);

				if (current != null)
				{
					signOutView.IsVisible = true;
					// The sign-out item appears only when a current server exists, and its text
					// names that server's host.
					signOutView.Text = L.SignOutOf + " " + current.ServerHost;
				}
				else
				{
					signOutView.IsVisible = false;
				}

				// Panel width is the view width minus 56, capped at 320: a 360-wide view gives 304
				// and a 500-wide view gives 320.
				panelView.SetSize(GGUtils.Min(Size.Width - 56, 320), panelView.Size.Height);
				panelView.AutoresizingMask = GGView.Autoresizing.RightHeight;
				// The panel starts fully off-screen to the left; MoveTo then slides it to (0,0)
				// over 0.2 s while the backdrop fades to black at alpha 127.
				panelView.Position = new PointF(-panelView.Size.Width, 0);

				Visible = true;

				await Task.WhenAll(
					    GGAnimation.MoveTo(0.2f, new PointF(0, 0)).Start(panelView),
					    GGAnimation.ColorTo(0.2f, Color.FromArgb(127, Color.Black)).Start(this)
				    );
			});
		}

		public void Hide()
		{
			GGUtils.AsyncVoid(async () =>
			{
				await Task.WhenAll(
					    GGAnimation.MoveTo(0.2f, new PointF(-panelView.Size.Width, 0)).Start(panelView),
					    GGAnimation.ColorTo(0.2f, Color.FromArgb(0, Color.Black)).Start(this)
				    );
				// The view is hidden only after both animations finish, so the overlay keeps
				// catching touches until then.
				Visible = false;
			});
		}
	}
}
