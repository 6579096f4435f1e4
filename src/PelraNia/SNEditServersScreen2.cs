/*
 * A settings screen built as a scrolling column of white card sections, under a fixed header bar
 * with a back button and over a footer showing the app version. Buttons that lead elsewhere call
 * the public Action fields, which the owner is expected to assign. The decoder and resolution
 * checkboxes write straight to static settings. OnEnter re-reads the stored passcode state and the
 * global emergency number every time the screen is shown, so both are current after returning from
 * the screens those actions open.
 */
using System;
using System.Linq;
using System.Drawing;

using TORVITRO;
using PelraNia.Interfaces;

namespace PelraNia
{
	/// <summary>
	/// Settings screen: screen-lock toggle, global emergency number, decoder and resolution
	/// options, plus a hidden debug panel.
	/// </summary>
	public class SNEditServersScreen2 : SNScreen
	{
		/// <summary>
		/// Built with empty text; OnEnter fills it with the global number or a prompt.
		/// </summary>
		readonly SNSectionButtonView emergenryNumberButton;
		/// <summary>
		/// Kept so OnPasscodeChange and OnEnter can reset it from the stored passcode state.
		/// </summary>
		readonly SNSectionCheckboxView screenLockCheckbox;
		/// <summary>
		/// Hidden at first; the length of its text also serves as the count of taps on the version
		/// footer.
		/// </summary>
		readonly GGTextView debugInfo;

		/// <summary>
		/// Hooks for the owner to open the add-server, emergency-number and PIN screens; each
		/// starts as null.
		/// </summary>
		public Action OpenAddServerAction = null;
		public Action OpenEmergencyNumberAction = null;
		public Action OpenEditPasscodeAction = null;

		/// <summary>
		/// Cards stack vertically inside the scroll view; the top padding of 8+60 keeps the first
		/// card below the 56-high header bar, and the bottom padding of 48 clears the 36-high
		/// version footer.
		/// </summary>
		public SNEditServersScreen2()
		{
			var width = Size.Width;
			var height = Size.Height;
			var rowWidth = Size.Width - 32;

			SubViews.AddRange(new GGView[] {
				new GGScrollView(width, height) {
					AutoresizingMask = Autoresizing.WidthHeight,
					SubViews = {
						new GGStackView(GGOrientation.Vertical, width, height) {
							// workaround: header height
							Padding = new GGThickness(8, 8+60, 8, 48),

							Spacing = 8,
							SubViews =
							{
								new GGStackView(GGOrientation.Vertical, width, 10) {
									Padding = new GGThickness(8, -8, 8, 8),
									Spacing = 8,
									BackgroundColor = Color.White,
									CornerRadius = 4,
									SubViews = {
										new SNSectionHeaderView(Localization.T("Servers")),
										new SNSectionButtonView(L.AddServer) {
											TextColor = Constants.primary_color,
											OnAction = delegate {OpenAddServerAction.TryInvoke();}
										}
									}
								},
								new GGStackView(GGOrientation.Vertical, width, 10) {
									Padding = new GGThickness(8, -8, 8, 8),
									BackgroundColor = Color.White,
									CornerRadius = 4,
									SubViews = {
										new SNSectionHeaderView(Localization.T("Application security")),
										(screenLockCheckbox = new SNSectionCheckboxView(Localization.T("Screen lock") + " (PIN)", 
										                                                SNPasscodeScreen.HasPasscode, OnPasscodeChange))
									}
								},
								new GGStackView(GGOrientation.Vertical, width, 10) {
									Padding = new GGThickness(8, -8, 8, 8),
									Spacing = 8,
									BackgroundColor = Color.White,
									CornerRadius = 4,
									SubViews = {
										new SNSectionHeaderView(Localization.T("Emergency number")),
										(emergenryNumberButton = new SNSectionButtonView("") {
											TextColor = Constants.primary_color,
											OnAction = delegate {OpenEmergencyNumberAction.TryInvoke();}
										})
									}
								},
								new GGStackView(GGOrientation.Vertical, width, 10) {
									Padding = new GGThickness(8, -8, 8, 8),
									BackgroundColor = Color.White,
									CornerRadius = 4,
									SubViews =
									{
										new SNSectionHeaderView(Localization.T("Other")),
										new SNSectionCheckboxView
										(
											text: Localization.T("Use hardware decoder"),
											value: ffVideoSource.UseHardwareDecoder,
											change: OnHardware
										),
										new SNSectionCheckboxView
										(
											text: Localization.T("Use best resolution by default"),
											value: SNUtils.IsDefaultResolutionBiggest,
											change: OnDefaultStream
										)
									}
								},
								(debugInfo = new GGTextView("", width, 500) {
									TextColor = Color.Black.WithAlpha(127),
									TextAlign=TORVITRO.TextAlign.Left, TextLineAlign=TORVITRO.TextLineAlign.Top, TextSize=10,
									IsVisible=false
								}),
							}
						}
					}
				},
				new GGTextView(SNMobileDevice.AppVersion, width, 36) {
					Position = new PointF(0, height-36),
					AutoresizingMask = Autoresizing.WidthTop,
					TextAlign = TORVITRO.TextAlign.Center, TextLineAlign = TORVITRO.TextLineAlign.Middle, TextColor = Color.Gray, TextSize = 12,
					BackgroundColor = Color.White,
					Gestures = { new GGTapGesture(OnAppVersionTap) },
				},
                new GGView(width, 40) {
					Position = new PointF(0 ,-35),
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color
				},
				new GGView(width, 56) {
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color,
					SubViews =
					{
						new GGTextView(Localization.T("Settings"), width - 100, 56) {
							// Placed at x 50 with width `width - 100`, so the title keeps a
							// 50-pixel margin on each side and stays clear of the back button
							// centred at 25. At width 360, it spans 50 to 310.
							Position = new PointF(50, 0),
							AutoresizingMask= Autoresizing.WidthHeight,
							TailTruncation = true,
							TextSize = 22,
							TextColor = Constants.menu_title_color
						},
						new GGImageButtonView(Constants.ic_arrow_back_white_48dp, 48, 48, ()=>BackAction.TryInvoke()) {
							Center = new PointF(25, 28),
							AutoresizingMask = Autoresizing.RightHeight,
							TintColor = Constants.main_action_color
						}
					}
				}
			});
		}

		void OnAppVersionTap()
		{
			// The first eight taps each add a space to the hidden text; from the ninth tap on, a
			// test notification is posted and the debug panel shows push token, device details and
			// server ids.
			if ((debugInfo.Text ?? "").Length < 8)
			{
				debugInfo.Text += " ";
			}
			else
			{
				// The last argument is "0", "1" or "2", taken from the current tick count.
				GGUtils_Shared.CreateAndroidNotification(
					GGDirector.Instance.Activity,
					"the title", "the decs", null,
					(DateTime.Now.Ticks % 3).ToString()
				);


				// The panel is made visible before the awaits, and its text is filled once the
				// push id and server list arrive. The filled text always holds the "-----" line
				// and at least four newlines, so its length stays at 8 or more and later taps keep
				// coming here.
				GGUtils.AsyncVoid(async () =>
				{
					debugInfo.IsVisible = true;
					var pushToken = await SNMobileDevice.DevicePushNotificationId();
					// Lines are the push id, model name and device id, then the separator, then
					// one server id per line.
					debugInfo.Text = GGUtils.JoinStrings(new string[] { pushToken, SNMobileDevice.DeviceModelName, SNMobileDevice.DeviceId, "-----", GGUtils.JoinStrings((await SNServerCollection.GetAll()).Select(it=>it.ServerId), "\n") }, "\n");
				});
			}
		}

		/// <summary>
		/// The checkbox is reset to the stored state because the change only takes effect after the
		/// PIN screen confirms it; OnEnter refreshes it on return.
		/// </summary>
		void OnPasscodeChange(bool yes)
		{
			screenLockCheckbox.Checked = SNPasscodeScreen.HasPasscode;
			OpenEditPasscodeAction.TryInvoke();
		}

		/// <summary>
		/// Takes effect as soon as the box is toggled; there is no confirm step.
		/// </summary>
		void OnHardware(bool value)
		{
			ffVideoSource.UseHardwareDecoder = value;
		}

		void OnDefaultStream(bool value)
		{
			// Like OnHardware, this writes the static setting directly on each toggle.
			SNUtils.IsDefaultResolutionBiggest = value;
		}

		/// <summary>
		/// Runs on every show, so values changed on the PIN or number screen appear on return.
		/// </summary>
		public override void OnEnter()
		{
			base.OnEnter ();
			GGDebug.Trace();

			this.screenLockCheckbox.Checked = SNPasscodeScreen.HasPasscode;

			// A null zone reads the global default number.
			var emergencyNumber = SNEmergencyNumberScreen.GetNumber(null);
			// A missing number, which GetNumber returns as null, shows the "Enter number" prompt
			// instead of an empty button.
			this.emergenryNumberButton.Text = string.IsNullOrEmpty(emergencyNumber) ? Localization.T("Enter number") : emergencyNumber;
		}
	}
}
