/*
 * Edits one emergency number in a settings store shared by every instance. The constructor loads
 * the stored value into the field. Tapping the check button saves the field through SetNumber and
 * goes back, while the contacts button only fills the field. The static GetNumber and SetNumber
 * are also used elsewhere with a null zone to read the global default, and both build the same
 * per-zone key, so a value written for a zone is read back under that zone.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;

using TORVITRO;
using PelraNia.Interfaces;

namespace PelraNia
{
	/// <summary>
	/// Edits the emergency number for one zone, or the global default when zone is null.
	/// </summary>
	class SNEmergencyNumberScreen : SNScreen
	{
		/// <summary>
		/// Null selects the global default number instead of a zone entry.
		/// </summary>
		readonly ISNZone zone;
		readonly GGTextInputView numberInputView;
		/// <summary>
		/// Static, so all screens and the static accessors read and write one store.
		/// </summary>
		static GGSettings settings = new GGSettings("SNEmergencyNumberScreen");

		/// <summary>
		/// For a zone, a grey line also shows the global default, but only when one is stored; on
		/// the global screen that line stays hidden.
		/// </summary>
		public SNEmergencyNumberScreen(ISNZone zone)
		{
			this.zone = zone;

			var width = Size.Width;
			var height = Size.Height;
			var rowWidth = Size.Width - 32;

			SubViews.AddRange(new GGView[] {
				new GGScrollView(width, height) {
					AutoresizingMask = Autoresizing.WidthHeight,
					SubViews = {
						new GGStackView(GGOrientation.Vertical, width, height) {
							// The top padding of 16+56 keeps the input below the 56-high header
							// bar.
							Padding = new GGThickness(16, 16+56, 16, 16),
							Spacing = 8,
							SubViews =
							{
								(numberInputView = new GGTextInputView("", Localization.T("Enter number"), rowWidth, 48) {
									IsPhoneNumber = true,
								}),
								new GGButtonView(Localization.T("Select from Contacts"), rowWidth, 48, OnContactsTapped) {
									BackgroundColor = Color.White,
									CornerRadius = 4,
									TextColor = Constants.primary_color,
								},
								new GGTextView(Localization.T("Default number:") + " " + GetNumber(null), rowWidth, 48) {
									TextAlign = TORVITRO.TextAlign.Left,
									TextColor = Color.Gray,
									TextSize = 15,
									Visible = (zone != null && GetNumber(null) != null)
								}
							}
						}
					}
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
						new GGTextView(Localization.T("Emergency number"), width - 100, 56) {
							Center = new PointF(width/2, 28),
							AutoresizingMask= Autoresizing.WidthHeight,
							TailTruncation = true,
							TextSize = 22,
							TextColor = Constants.menu_title_color
						},
						new GGImageButtonView(Constants.ic_arrow_back_white_48dp, 48, 48, ()=>BackAction.TryInvoke()) {
							Center = new PointF(25, 28),
							AutoresizingMask = Autoresizing.RightBottom,
							TintColor = Constants.main_action_color
						},
						new GGImageButtonView(Constants.ic_check_white_48dp, 48, 48, OnApplyTapped) {
							Center = new PointF(width-25, 28),
							AutoresizingMask = Autoresizing.LeftBottom,
							Visible = true,
							TintColor = Constants.main_action_color
						}
					}
				}
			});

			// Filled only once, here; a blank or missing stored value leaves the field null.
			this.numberInputView.Text = GetNumber(this.zone);
		}

		void OnApplyTapped()
		{
			// The field is stored untrimmed; GetNumber trims on read, so "  112 " reads back as
			// "112", and a field of spaces reads back as null.
			SetNumber(zone, this.numberInputView.Text);
			BackAction.TryInvoke();
		}

		/// <summary>
		/// A failure while reading contacts is only logged, and the field keeps its old text.
		/// </summary>
		async void OnContactsTapped()
		{
			try
			{
				var numbers = await SNUtils.GetPhoneFromContacts();
				// Zero numbers sets the field to null and one sets it directly; only two or more
				// open a picker.
				if (numbers.Count < 2)
					this.numberInputView.Text = numbers.FirstOrDefault();
				else
				{
					// Each entry shows a phone icon with the number itself as its label; the
					// chosen value replaces the field text.
					this.numberInputView.Text = await SNActionSheetView2.Show(this, numbers,
						it => Constants.ic_phone_white_48dp,
						it => it,
						null);
				}
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		/// <summary>
		/// Nothing is reloaded here; the field keeps whatever was loaded in the constructor or
		/// typed since.
		/// </summary>
		public override void OnEnter()
		{
			base.OnEnter();
		}

		public static string GetNumber(ISNZone zone)
		{
			string result = null;
			if (zone != null)
			{
				// Key is "serverId#organizationId#zoneId", so zones with equal ids on different
				// servers or organizations stay separate.
				var key = zone.Organization.Server.ServerId + "#" + zone.Organization.Id + "#" + zone.Id;
				result = settings.GetString(key);
			}
			else
			{
				result = settings.GetString("DefaultNumber");
			}
			// Blank stored values read as null and others are trimmed, so callers can test for
			// null alone.
			return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
		}

		/// <summary>
		/// Writes under the same "serverId#organizationId#zoneId" or "DefaultNumber" key that
		/// GetNumber reads.
		/// </summary>
		public static void SetNumber(ISNZone zone, string value)
		{
			if (zone != null)
			{
				var key = zone.Organization.Server.ServerId + "#" + zone.Organization.Id + "#" + zone.Id;
				settings.PutString(key, value);
			}
			else
			{
				settings.PutString("DefaultNumber", value);
			}
		}

	}
}
