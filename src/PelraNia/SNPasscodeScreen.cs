/*
 * Shows a full-screen PIN pad over an SNScreen and removes itself once the four digits typed match
 * the stored passcode, shaking the panel and clearing the input after a wrong entry. The static
 * part decides whether a screen needs the overlay: SNScreen calls PasscodeOnEnter and
 * PasscodeOnExit, a correct PIN or a newly set passcode sets passCodeFlag, and the flag survives
 * an exit only if the next enter comes within 15 seconds.
 */
using TORVITRO;
using PelraNia.Implementations;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace PelraNia
{
	class SNPasscodeScreen : GGView
	{
		readonly GGView panel;
		readonly GGTextView passText;

		/// <summary>
		/// Every assignment also refreshes the masked text, one asterisk per digit joined by
		/// spaces, so "12" shows as "* *".
		/// </summary>
		string currentPasscode
		{
			get { return _currentPasscode; }
			set
			{
				_currentPasscode = value;
				passText.Text = _currentPasscode.Select(it => "*").JoinStrings(" ");
			}
		}
		string _currentPasscode = "";

		public SNPasscodeScreen(float width, float height) : base(width, height)
		{
			Position = new PointF(0, 0);
			AutoresizingMask = Autoresizing.WidthHeight;
			Gestures.Add(new GGGesture());

			BackgroundColor = Color.WhiteSmoke;

			var availableWidth = Size.Width - 70;
			var availableHeight = Size.Height - 50;
			// Each key cell is a fifth of the smaller usable side, capped at 100; for a 400 by 700
			// screen that is min(330/5, 650/5, 100) = 66, giving a 198 by 330 panel and 56-unit
			// keys.
			var itemWidth = GGUtils.Min(GGUtils.Min(availableWidth / 5, availableHeight / 5), 100);
			var panelWidth = itemWidth * 3;
			var panelHeight = itemWidth * 5;
			var buttonWidth = itemWidth - 10;

			// The panel is split into 6 columns and 10 rows, so odd multiples land on the centers
			// of the 3 by 5 item cells, for example x = 33, 99, 165 for the 198-unit panel.
			var gridCell = panelWidth / 6;
			var gridCellV = panelHeight / 10;

			SubViews.Add(panel = new GGView(panelWidth, panelHeight)
			{
				Center = new PointF(Size.Width / 2, Size.Height / 2),
				AutoresizingMask = Autoresizing.LeftRightTopBottom,
				SubViews =
				{
					new GGTextView(Localization.T("Enter your PIN"), panelWidth, buttonWidth / 2) { Center = new PointF(3f * gridCell, 0.5f * gridCellV), TextSize = 16 },
					(passText = new GGTextView("", panelWidth, buttonWidth / 2) { Center = new PointF(3f * gridCell, 1.5f * gridCellV), TextSize = 25 }),

					new SNPasscodeKeyView("1", buttonWidth, OnKey1) { Center = new PointF(1f * gridCell, 3f * gridCellV) },
					new SNPasscodeKeyView("2", buttonWidth, OnKey2) { Center = new PointF(3f * gridCell, 3f * gridCellV) },
					new SNPasscodeKeyView("3", buttonWidth, OnKey3) { Center = new PointF(5f * gridCell, 3f * gridCellV) },
					new SNPasscodeKeyView("4", buttonWidth, OnKey4) { Center = new PointF(1f * gridCell, 5f * gridCellV) },
					new SNPasscodeKeyView("5", buttonWidth, OnKey5) { Center = new PointF(3f * gridCell, 5f * gridCellV) },
					new SNPasscodeKeyView("6", buttonWidth, OnKey6) { Center = new PointF(5f * gridCell, 5f * gridCellV) },
					new SNPasscodeKeyView("7", buttonWidth, OnKey7) { Center = new PointF(1f * gridCell, 7f * gridCellV) },
					new SNPasscodeKeyView("8", buttonWidth, OnKey8) { Center = new PointF(3f * gridCell, 7f * gridCellV) },
					new SNPasscodeKeyView("9", buttonWidth, OnKey9) { Center = new PointF(5f * gridCell, 7f * gridCellV) },
					new SNPasscodeKeyView("0", buttonWidth, OnKey0) { Center = new PointF(3f * gridCell, 9f * gridCellV) }
				}
			});
		}

		private void OnKey1() { KeyPressed("1"); }
		private void OnKey2() { KeyPressed("2"); }
		private void OnKey3() { KeyPressed("3"); }
		private void OnKey4() { KeyPressed("4"); }
		private void OnKey5() { KeyPressed("5"); }
		private void OnKey6() { KeyPressed("6"); }
		private void OnKey7() { KeyPressed("7"); }
		private void OnKey8() { KeyPressed("8"); }
		private void OnKey9() { KeyPressed("9"); }
		private void OnKey0() { KeyPressed("0"); }

		private async void KeyPressed(string key)
		{
			try
			{
				// Input stops at four digits; after a wrong PIN the text stays at four until the
				// shake animation resets it, so taps during the shake are ignored.
				if (currentPasscode.Length >= 4) return;

				currentPasscode += key;

				// A correct PIN sets the static flag that lets PasscodeOnEnter skip the overlay on
				// a quick return.
				passCodeFlag = currentPasscode == Passcode;
				if (passCodeFlag)
				{
					((SNScreen)SuperView).passcodeView = null;
					// The owning screen's reference is cleared before the overlay is removed, so
					// its back button works again and PasscodeOnEnter may add a new overlay later.
					SuperView.SubViews.Remove(this);
				}
				else
				if (currentPasscode.Length >= 4)
				{
					await AnimatePanel();
				}
			}
			catch (Exception ex) { ex.LogException(); }
		}

		async Task AnimatePanel()
		{
			await Task.Delay(150);

			float step = 1 / 60f;
			float time = 0.4f;
			// 6π over 0.4 s gives three full sine swings of 10 units, sampled about every 1/60 s,
			// about 24 steps.
			float power = (float)(6 * Math.PI / time);
			for (float t = 0; t < time; t += step)
			{
				await Task.Delay(TimeSpan.FromSeconds(step));
				var dx = (float)(Math.Sin(t * power) * 10);
				panel.SetCenter(Size.Width / 2 + dx, Size.Height / 2);
			}
			panel.SetCenter(Size.Width / 2, Size.Height / 2);
			// The input is cleared only after the panel is back in the center.
			currentPasscode = "";
		}

		static readonly GGSettings _settings = new GGSettings("SNPasscodeScreen");

		public static string Passcode
		{
			get
			{
				return _settings.GetString("Passcode", "");
			}
			set
			{
				_settings.PutString("Passcode", value);
				// Setting a passcode counts as unlocked, so the user is not asked for the new PIN
				// at once.
				_passCodeFlag = true;
			}
		}

		public static bool HasPasscode
		{
			get
			{
				// Only a stored value of exactly four digits turns the lock on; an empty or
				// malformed value leaves every screen unlocked.
				return Passcode.Length == 4 && Passcode.Count(it => char.IsDigit(it)) == 4;
			}
		}

		static DateTime passCodeTime
		{
			get { return _passCodeTime; }
			set { _passCodeTime = value; GGDebug.Trace("passCodeTime:" + _passCodeTime); }
		}
		static DateTime _passCodeTime = DateTime.MinValue;

		static bool passCodeFlag
		{
			get { return _passCodeFlag; }
			set { _passCodeFlag = value;GGDebug.Trace("passCodeFlag:" + _passCodeFlag); }
		}
		static bool _passCodeFlag = false;

		public static async void PasscodeOnEnter(SNScreen screen)
		{
			if (screen.passcodeView != null) return;

			if (!HasPasscode) return;

			// The unlocked state lasts only if less than 15 seconds passed since the last exit
			// while unlocked; passCodeTime starts at DateTime.MinValue, which always counts as
			// expired.
			if (passCodeFlag) passCodeFlag = DateTime.Now - passCodeTime < TimeSpan.FromSeconds(15);

			if (!passCodeFlag)
			{
				await Task.Delay(5); // to block previous screen because Xamarin can make 2 OnEnter and OnExits calls...
				if (screen.passcodeView != null) return;

				screen.passcodeView = new SNPasscodeScreen(screen.Size.Width, screen.Size.Height);
				screen.SubViews.Add(screen.passcodeView);
			}
		}

		public static void PasscodeOnExit()
		{
			// The time is recorded only while unlocked, so the 15 seconds run from leaving an
			// unlocked screen.
			if (passCodeFlag) passCodeTime = DateTime.Now;
		}
	}
}
