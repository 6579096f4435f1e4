/*
 * Shows one row of a places list: either a zone, with push and lock status icons and a
 * more-actions menu, or an error message for a server, organization or empty place list.
 * SetViewModel stores the ViewModel, drops the previous row's subscriptions and fills the shared
 * subviews according to the model Type. A zone row subscribes to server subscription changes and
 * zone changes and updates its icons through the main thread. Taps and menu choices are reported
 * through the public Action fields, which the owner sets; the row only toggles arming and push
 * itself.
 */
using TORVITRO;
using PelraNia.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using RectangleF = System.Drawing.RectangleF;

namespace PelraNia
{
    public class SNPlaceView : GGView
    {
        public class ViewModel
        {
            public enum Types
            {
                AddPlace,
                RemovePlace,
                Unauthorized,
                Autorized,
                NoPlaces,
                HasPlaces,
                NoOrganizations,
                HasOrganizations,
                ServerNotAvailable,
                ServerAvailable
            }

            public readonly string Id;
            public readonly Types Type;
            public readonly ISNServer Server;
            public readonly ISNOrganization Organization;
            public readonly ISNZone Zone;

            /// <summary>
            /// True for the AddPlace type and for every failure or empty-list type.
            /// </summary>
            public bool IsAdding => Type == Types.AddPlace || Type == Types.Unauthorized || Type == Types.NoPlaces || Type == Types.NoOrganizations
                || Type == Types.ServerNotAvailable;

            public ViewModel(Types type, ISNServer server, ISNOrganization organization, ISNZone zone)
            {
                Type = type;
                Server = server;
                Organization = organization;
                Zone = zone;
                // Joins the server id, organization name and zone name with "#", each read through
                // ToMonad and ToResult, so a zone row looks like serverId#orgName#zoneName.
                Id = Server.ToMonad(it => it.ServerId).ToResult() + "#" + Organization.ToMonad(it => it.Name).ToResult()
                     + "#"
                     + Zone.ToMonad(it => it.Name).ToResult();
            }
        }

        private readonly GGTextView title;
        private readonly GGTextView detailsView;
        private readonly GGImageView smallIcon1;
        private readonly GGImageView smallIcon2;
        private readonly GGButtonView moreButton;
        private readonly GGImageView moreIcon;
        private const float heightMin = 74;
        /// <summary>
        /// 74 + 114 = 188.
        /// </summary>
        private const float heightMax = 74 + 114;
        public ViewModel Model { get; private set; }

        /// <summary>
        /// Any height below heightMax, including the initial heightMin of 74, counts as collapsed.
        /// </summary>
        public bool IsCollapsed => Size.Height < heightMax;

        public Action<ISNZone> OpenZoneDetailsAction = null;
        public Action<ISNZone> OpenZoneEventsAction = null;
        public Action<ISNZone> OpenZoneMapAction = null;
        public Action<ISNZone> OpenEmergencyNumberAction = null;
        private readonly CompositeDisposable subscribtions = new CompositeDisposable();

        public SNPlaceView() : base(300, heightMin)
        {
            // Registering the CompositeDisposable with the view's Disposables ties the zone
            // subscriptions added later to the view's disposal.
            Disposables.Add(subscribtions);

            var w = Size.Width;
            // Subviews are laid out for 300 by 72: the title gets 300 - 16 - 80 = 204 points of
            // width, and the more button, 90 wide centred at x 255, covers x 210 to 300 on the
            // right.
            var h = Size.Height - 2;

            SubViews.AddRange(new[]
            {
                new GGButtonView(String.Empty, w, h, OnTap)
                {
                    Position = new PointF(0, 0),
                    AutoresizingMask = Autoresizing.WidthBottom,
                    BackgroundColor = Color.White,
                    SubViews =
                    {
                        (title = new GGTextView(String.Empty, w - 16 - 80, h - 16)
                        {
                            Position = new PointF(8, 8),
                            AutoresizingMask = Autoresizing.WidthBottom,
                            TextSize = 20,
                            TextAlign = HorizontalPosition.Left,
                            TextLineAlign = VerticalPosition.Top,
                            TailTruncation = true,
                            BackgroundColor = Color.Transparent
                        }),
                        (detailsView = new GGTextView(String.Empty, w - 16 - 80, 24)
                        {
                            Position = new PointF(8, 8 + 32),
                            AutoresizingMask = Autoresizing.WidthBottom,
                            TextSize = 16,
                            TextAlign = HorizontalPosition.Left,
                            TextLineAlign = VerticalPosition.Middle,
                            TextColor = Color.Gray,
                            TailTruncation = true
                        }),
                        (moreButton = new GGButtonView(string.Empty, 90, h, OnMore)
                        {
                            Center = new PointF(w - 45, h / 2),
                            AutoresizingMask = Autoresizing.LeftBottom
                        }),
                        (moreIcon = new GGImageView(Constants.ic_more_vert_white_48dp, 24, 24)
                        {
                            Center = new PointF(w - 12, h / 2),
                            AutoresizingMask = Autoresizing.LeftBottom,
                            TintColor = Color.Gray
                        }),
                        (smallIcon1 = new GGImageView(20, 20)
                        {
                            Center = new PointF(w - 12 - 24, h / 2),
                            AutoresizingMask = Autoresizing.LeftTop,
                            TintColor = Color.Black
                        }),
                        (smallIcon2 = new GGImageView(20, 20)
                        {
                            Center = new PointF(w - 12 - 24 - 32, h / 2),
                            AutoresizingMask = Autoresizing.LeftTop,
                            TintColor = Color.Black
                        }),
                    }
                }
            });
        }

        /// <summary>
        /// Only a row with server, organization and zone set opens zone details; in every other
        /// case the tap has no effect.
        /// </summary>
        private void OnTap()
        {
            if (Model.Server != null && Model.Organization != null && Model.Zone != null)
            {
                OpenZoneDetailsAction.TryInvoke(Model.Zone);
            }
            else if (Model.Server != null && Model.Organization != null)
            {
                return;
            }
            else if (Model.Server != null && !Model.Server.IsAutorized)
            {
            }
        }

        /// <summary>
        /// An async void handler, so both catch blocks keep exceptions from leaving this method; a
        /// TaskCanceledException from the sheet is ignored and anything else is logged.
        /// </summary>
        private async void OnMore()
        {
            try
            {
                var zone = Model.Zone;
                // The Arm and Push labels and icons reflect the zone state when the menu opens.
                // The search, map and emergency actions read Model.Zone again only when chosen.
                var actions = new[]
                {
                    (Icon: zone.SecurityEnabled ? Constants.ic_lock_white_48dp : Constants.ic_lock_open_white_48dp, Text: zone.SecurityEnabled ? Localization.T("Disarm") : Localization.T("Arm"), Action: (Action)OnArm), 
                    (Icon: zone.IsPushNotificationsEnabled ? Constants.ic_notifications_on_white_48dp : Constants.ic_notifications_off_white_48dp, Text: zone.IsPushNotificationsEnabled ? Localization.T("Push off") : Localization.T("Push on"), Action: (Action)OnPush),
                    (Icon: Constants.ic_search_white_48dp, Text: Localization.T("Event search"), Action: (Action)(() => OpenZoneEventsAction.TryInvoke(Model.Zone))),
                    (Icon: Constants.ic_map_white_48dp, Text: Localization.T("Show on the map"), Action: (Action)(() => OpenZoneMapAction.TryInvoke(Model.Zone))),
                    (Icon: Constants.ic_phone_white_48dp, Text: Localization.T("Emergency number"), Action: (Action)(() => OpenEmergencyNumberAction.TryInvoke(Model.Zone))),
                };

                // The sheet returns the chosen tuple, and its Action is run here after the await.
                var act = await SNActionSheetView2.Show(this, actions, it => it.Icon, it => it.Text);
                act.Action();
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                GGDebug.LogException(ex);
            }
        }

        private void OnPush()
        {
            var zone = Model.Zone;
            // Toggles from the current flag; the icon changes later through the subscription set
            // up in InitZoneView, not here.
            if (zone.IsPushNotificationsEnabled)
                zone.Unsubscribe();
            else
                zone.Subscribe();
        }

        /// <summary>
        /// Another async void handler: any failure of ToggleSecurityAsync is logged and does not
        /// propagate; the lock icon follows through the zone subscription.
        /// </summary>
        private async void OnArm()
        {
            var zone = Model.Zone;
            try
            {
                await zone.ToggleSecurityAsync();
            }
            catch (Exception ex)
            {
                GGDebug.LogException(ex);
            }
        }

        public void SetViewModel(ViewModel viewModel)
        {
            // Clearing disposes the previous row's subscriptions, so icon updates for an old zone
            // stop before this row shows a new model.
            subscribtions.Clear();
            Model = viewModel;
            // Autorized, HasPlaces, HasOrganizations, ServerAvailable and RemovePlace match no
            // branch, so those models only replace Model and the subviews keep their previous
            // content.
            if (viewModel.Type == ViewModel.Types.AddPlace)
                InitZoneView();
            else if (viewModel.Type == ViewModel.Types.NoPlaces)
                InitNoPlacesView();
            else if (viewModel.Type == ViewModel.Types.Unauthorized)
                InitServerNotAuthView();
            else if (viewModel.Type == ViewModel.Types.NoOrganizations)
                InitNoOrganizationsView();
            else if (viewModel.Type == ViewModel.Types.ServerNotAvailable)
                InitServerNotAvailableView();
        }

        /// <summary>
        /// Rows are reused for different model types, so this resets everything InitError changes:
        /// title colour, details text, icon visibility and tint, and the more controls.
        /// </summary>
        private void InitZoneView()
        {
            var server = Model.Server;
            var zone = Model.Zone;
            title.Text = zone.Name;
            title.TextColor = Color.Black;
            detailsView.Text = "";

            moreButton.Visible = true;
            moreIcon.Visible = true;

            smallIcon1.Visible = true;
            smallIcon1.TintColor = Color.Black;
            smallIcon1.ImageSource = zone.IsPushNotificationsEnabled ? Constants.ic_notifications_on_white_48dp : Constants.ic_notifications_off_white_48dp;
            // Only changes whose Item1.ZoneId equals this zone's Id update the row, and the icon
            // is recomputed from zone.IsPushNotificationsEnabled rather than from the change
            // itself.
            subscribtions.Add(server.Subscriptions.Observe().Where(it => it.Item1.ZoneId == zone.Id)
                    .Subscribe(change => GGDirector.Instance.PostOnMainThread(() => smallIcon1.ImageSource =
                        (zone.IsPushNotificationsEnabled ? Constants.ic_notifications_on_white_48dp : Constants.ic_notifications_off_white_48dp))));

            smallIcon2.Visible = true;
            smallIcon2.TintColor = Color.Black;
            smallIcon2.ImageSource = zone.SecurityEnabled ? Constants.ic_lock_white_48dp : Constants.ic_lock_open_white_48dp;
            // Any notification from the zone recomputes the lock icon from SecurityEnabled; both
            // updates are posted through GGDirector.Instance.PostOnMainThread rather than applied
            // in the callback.
            subscribtions.Add(zone.Observe().Subscribe(it => GGDirector.Instance.PostOnMainThread(() => smallIcon2.ImageSource =
                        (zone.SecurityEnabled ? Constants.ic_lock_white_48dp : Constants.ic_lock_open_white_48dp))));
        }

        /// <summary>
        /// Error rows show a warning icon in the first slot and hide the lock icon and the more
        /// controls; no subscriptions are added, so the row stays static.
        /// </summary>
        private void InitError(string text, string details)
        {
            title.Text = text;
            title.TextColor = Constants.error_text_color;
            detailsView.Text = details;

            smallIcon1.Visible = true;
            smallIcon1.ImageSource = Constants.ic_warning_white_48dp;
            smallIcon1.TintColor = Color.FromArgb(255, 220, 10);

            smallIcon2.Visible = false;
            moreButton.Visible = false;
            moreIcon.Visible = false;
        }

        private void InitNoOrganizationsView()
        {
            var server = Model.Server;
            // Server-level errors show the server address as the detail line.
            InitError(Localization.T("Organizations not found"), server.ServerAddress);
        }

        private void InitServerNotAuthView()
        {
            var server = Model.Server;
            InitError(Localization.T("Authorization error"), server.ServerAddress);
        }

        private void InitServerNotAvailableView()
        {
            var server = Model.Server;
            InitError(Localization.T("Server not available"), server.ServerAddress);
        }

        private void InitNoPlacesView()
        {
            var organization = Model.Organization;
            // This error is about an organization, so its detail line is the organization name
            // rather than a server address.
            InitError(Localization.T("Places not found"), organization.Name);
        }
    }
}
