/*
 * Base for the app's screens: sets the common background, logs each screen entry by type name,
 * shows the passcode overlay on entry when needed, and ignores the back button while that overlay
 * is up.
 */
using TORVITRO;

using System;
using System.Drawing;

namespace PelraNia
{
	public class SNScreen : GGScreen
	{
		public Action BackAction = null;
		internal SNPasscodeScreen passcodeView = null;

		public SNScreen()
		{
			BackgroundColor = Color.FromArgb(0xFF, 0xEE, 0xEE, 0xEE);
		}

		public override void OnBackButtonPressed()
		{
			if (passcodeView == null)
				BackAction?.TryInvoke();
		}

		public override void OnEnter()
		{
			base.OnEnter();
			SNAnalytics.LogScreenEnter(GetType().Name);
			SNPasscodeScreen.PasscodeOnEnter(this);
		}

		public override void OnExit()
		{
			base.OnExit();
			SNPasscodeScreen.PasscodeOnExit();
		}
	}
}
