/*
 * Lets the user set or clear the PIN held in SNPasscodeScreen.Passcode with an on-screen keypad.
 * Key views append digits through KeyPressed, and the currentPasscode setter redraws the masked
 * text. OnEnter runs a loop that waits on CurrentPasscodeComplete for each 4-digit entry, then
 * confirms the existing PIN to clear it or takes a new PIN twice to store it. Mismatches shake the
 * panel and start over, and OnExit cancels the loop through the shared cts.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TORVITRO;

namespace PelraNia
{
	class SNPasscodeEditScreen : SNScreen
	{
		readonly GGView panel;
		readonly GGTextView messageView;
		readonly GGTextView passText;

		/// <summary>
		/// Setting this redraws passText with one star per digit, separated by spaces, so "123"
		/// shows as "* * *".
		/// </summary>
		private string currentPasscode
		{
			get
			{
				return _currentPasscode;
			}
			set
			{
				_currentPasscode = value;
				passText.Text = GGUtils.JoinStrings(_currentPasscode.Select(it => "*"), " ");
			}
		}
		/// <summary>
		/// Starts empty so that Length and Select work before any key is pressed.
		/// </summary>
		private string _currentPasscode = "";

		public SNPasscodeEditScreen()
		{
			float width = Size.Width;
			float height = Size.Height;

			// Key size is a fifth of the smaller free dimension, capped at 100. Example: a 400×800
			// screen gives min(64, 144, 100) = 64, so the panel is 192×320, gridCell and gridCellV
			// are 32, and the 54-wide keys are centered at x 32, 96 and 160.
			var itemWidth = Math.Min(Math.Min((Size.Width - 80) / 5, (Size.Height - 80) / 5), 100);
			float panelWidth = itemWidth * 3;
			float panelHeight = itemWidth * 5;
			float buttonWidth = itemWidth - 10;
			// Keys are centered on odd multiples of gridCell (1, 3, 5) and of gridCellV (3, 5, 7,
			// 9); the message and the masked text use the top two half-rows.
			float gridCell = panelWidth / 6;
			float gridCellV = panelHeight / 10;

			SubViews.AddRange(new GGView[] {
				(panel = new GGView(panelWidth, panelHeight) {
					Center = new PointF(this.Size.Width/2, this.Size.Height/2 + gridCellV),
					AutoresizingMask = Autoresizing.LeftRightTopBottom,
					SubViews =
					{
						(messageView = new GGTextView("", panelWidth, buttonWidth) {
							Center = new PointF(gridCell * 3, gridCellV * 0.5f),
							TextSize = 16,
						}),
						(passText = new GGTextView("", panelWidth, buttonWidth) {
							Center = new PointF(gridCell * 3, gridCellV * 1.5f),
							TextSize = 25,
						}),

						new SNPasscodeKeyView("1", buttonWidth, OnKey1) {
							Center = new PointF(gridCell * 1, gridCellV * 3)
						},
						new SNPasscodeKeyView("2", buttonWidth, OnKey2) {
							Center = new PointF(gridCell * 3, gridCellV * 3)
						},
						new SNPasscodeKeyView("3", buttonWidth, OnKey3) {
							Center = new PointF(gridCell * 5, gridCellV * 3)
						},

						new SNPasscodeKeyView("4", buttonWidth, OnKey4) {
							Center = new PointF(gridCell * 1, gridCellV * 5)
						},
						new SNPasscodeKeyView("5", buttonWidth, OnKey5) {
							Center = new PointF(gridCell * 3, gridCellV * 5)
						},
						new SNPasscodeKeyView("6", buttonWidth, OnKey6) {
							Center = new PointF(gridCell * 5, gridCellV * 5)
						},

						new SNPasscodeKeyView("7", buttonWidth, OnKey7) {
							Center = new PointF(gridCell * 1, gridCellV * 7)
						},
						new SNPasscodeKeyView("8", buttonWidth, OnKey8) {
							Center = new PointF(gridCell * 3, gridCellV * 7)
						},
						new SNPasscodeKeyView("9", buttonWidth, OnKey9) {
							Center = new PointF(gridCell * 5, gridCellV * 7)
						},

						new SNPasscodeKeyView("0", buttonWidth, OnKey0) {
							Center = new PointF(gridCell * 3, gridCellV * 9)
						},
					}
				}),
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
						new GGTextView(Localization.T("Screen lock"), width - 100, 56) {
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
						}
					}
				}
			});
		}

		void OnKey1() { KeyPressed("1"); }
		void OnKey2() { KeyPressed("2"); }
		void OnKey3() { KeyPressed("3"); }

		void OnKey4() { KeyPressed("4"); }
		void OnKey5() { KeyPressed("5"); }
		void OnKey6() { KeyPressed("6"); }

		void OnKey7() { KeyPressed("7"); }
		void OnKey8() { KeyPressed("8"); }
		void OnKey9() { KeyPressed("9"); }

		void OnKey0() { KeyPressed("0"); }

		/// <summary>
		/// Keys are ignored once four digits are entered, so the length stops at the 4 that
		/// CurrentPasscodeComplete waits for.
		/// </summary>
		void KeyPressed(string key)
		{
			if (currentPasscode.Length < 4)
				currentPasscode += key;
		}

		void OnRemovePass()
		{
			SNPasscodeScreen.Passcode = "";
			BackAction.TryInvoke();
		}

		/// <summary>
		/// Shakes the panel sideways after a 150 ms pause, taking steps of 1/60 s over 0.4 s with
		/// three full sine cycles of amplitude 10. It then re-centers the panel a tenth of its
		/// height below the screen center, as the constructor does, and clears any digits typed
		/// during the shake.
		/// </summary>
		async Task AnimatePanel()
		{
			await Task.Delay(150);
			var step = 1f / 60;
			var time = 0.4f;
			var totalPhase = Math.PI * 2 * 3;
			var speed = (float)(totalPhase / time);
			for (float t = 0; t < time; t += step)
			{
				await Task.Delay(TimeSpan.FromSeconds(step));

				var dx = (float)(Math.Sin(t * speed) * 10);
				this.panel.SetCenter(this.Size.Width / 2 + dx, this.Size.Height / 2 + this.panel.Size.Height / 10);
			}

			this.panel.SetCenter(this.Size.Width / 2, this.Size.Height / 2 + this.panel.Size.Height / 10);
			this.currentPasscode = "";
		}

		CancellationTokenSource cts;

		public override async void OnEnter()
		{
			base.OnEnter();

			// The source is kept in cts so OnExit can cancel this loop; cancellation throws from
			// ThrowIfCancellationRequested or the wait, and the catch logs it.
			var token = GGUtils.NewCts(ref cts).Token;
			try
			{
				// With a PIN set, typing the same PIN again clears it. Without one, the new PIN
				// must be typed twice identically before it is stored, and a mismatch restarts
				// from the first entry.
				if (SNPasscodeScreen.HasPasscode)
				{
					this.messageView.Text = Localization.T("Confirm your PIN");
					while (true)
					{
						token.ThrowIfCancellationRequested();

						var oldPasscode = await this.CurrentPasscodeComplete(token);
						if (oldPasscode == SNPasscodeScreen.Passcode)
						{
							SNPasscodeScreen.Passcode = "";
							BackAction.TryInvoke();
							break;
						}
						await this.AnimatePanel();
					}
				}
				else
				{
					while (true)
					{
						token.ThrowIfCancellationRequested();

						this.messageView.Text = Localization.T("Choose your PIN");
						var newPasscode = await this.CurrentPasscodeComplete(token);
						this.messageView.Text = Localization.T("Confirm your PIN");
						var confirmNewPasscode = await this.CurrentPasscodeComplete(token);
						if (newPasscode == confirmNewPasscode)
						{
							SNPasscodeScreen.Passcode = newPasscode;
							BackAction.TryInvoke();
							break;
						}
						await this.AnimatePanel();
					}
				}
			}
			catch(Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		public override void OnExit()
		{
			base.OnExit();
			// Leaving the screen ends the loop waiting on the keypad; OnEnter starts a new one.
			GGUtils.DeleteCts(ref cts);
		}

		/// <summary>
		/// Clears the entry and checks every 10 ms until four digits are present, then returns
		/// them; it ends early only by throwing when the token is cancelled.
		/// </summary>
		async Task<string> CurrentPasscodeComplete(CancellationToken token)
		{
			this.currentPasscode = "";
			while (true)
			{
				token.ThrowIfCancellationRequested();

				await Task.Delay(10);
				if (this.currentPasscode.Length == 4)
					return this.currentPasscode;
			}
		}
	}
}
