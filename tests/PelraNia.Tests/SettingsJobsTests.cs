using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// J27 set and remove the PIN, J28 the PIN lock, J29 the settings; from the app's start.
	/// </summary>
	public class SettingsJobsTests : IClassFixture<Server2015>
	{
		readonly Server2015 server;

		public SettingsJobsTests(Server2015 server)
		{
			this.server = server;
		}

		/// <summary>
		/// From the hub: the side menu (the button at the top left), then Settings.
		/// </summary>
		static void OpenSettings(HostedApp app)
		{
			Assert.True(app.Shows("Main Street shop"));
			app.Do("tap 50 56");
			Assert.Equal("", app.Do("tap Settings"));
			Assert.True(app.Shows("Use hardware decoder"));
		}

		static void Keys(HostedApp app, string digits)
		{
			foreach (var digit in digits)
				Assert.Equal("", app.Do("tap " + digit));
		}

		/// <summary>
		/// Waits until the keypad's four stars are cleared (after the shake of a wrong PIN).
		/// </summary>
		static void Cleared(HostedApp app)
		{
			var until = DateTime.Now.AddSeconds(10);
			while (app.Do("screen").Contains("\"* * * *\""))
				Assert.True(DateTime.Now < until);
		}

		/// <summary>
		/// Whether a settings row shows as checked (its check mark, the image after its text, loads
		/// a moment later), waiting up to 5 s for the expected state.
		/// </summary>
		static bool Checked(HostedApp app, string row, bool expected = true)
		{
			var until = DateTime.Now.AddSeconds(5);
			while (true)
			{
				var lines = app.Do("screen").Split('\n');
				var index = Array.FindIndex(lines, it => it.EndsWith(" \"" + row + "\""));
				var yes = lines.Skip(index + 1).First(it => it.Contains("ImageView")).Contains(" image");
				if (yes == expected || DateTime.Now > until)
					return yes;
				Thread.Sleep(100);
			}
		}

		[Fact]
		public void J27ThePinIsSetWithAConfirmationAndRemovedWithTheRightPin()
		{
			using (var app = new HostedApp(server))
			{
				OpenSettings(app);
				Assert.False(Checked(app, "Screen lock (PIN)", false));

				app.Do("tap Screen lock (PIN)");
				Assert.True(app.Shows("Choose your PIN"));
				Keys(app, "1234");
				Assert.True(app.Shows("Confirm your PIN"));
				Keys(app, "1235");
				Assert.True(app.Shows("Choose your PIN"));
				Cleared(app);
				Keys(app, "1234");
				Assert.True(app.Shows("Confirm your PIN"));
				Keys(app, "1234");
				Assert.True(app.Shows("Use hardware decoder"));
				Assert.True(Checked(app, "Screen lock (PIN)"));

				app.Do("tap Screen lock (PIN)");
				Assert.True(app.Shows("Confirm your PIN"));
				Keys(app, "4321");
				Assert.Contains("\"* * * *\"", app.Do("screen"));
				Cleared(app);
				Assert.Contains("Confirm your PIN", app.Do("screen"));
				Keys(app, "1234");
				Assert.True(app.Shows("Use hardware decoder"));
				Assert.False(Checked(app, "Screen lock (PIN)", false));
			}
		}

		[Fact]
		public void J28ThePinLockShowsAfterTheGracePeriodAndOnTheNextStartAndOpensWithTheRightPin()
		{
			using (var app = new HostedApp(server))
			{
				OpenSettings(app);
				app.Do("tap Screen lock (PIN)");
				Assert.True(app.Shows("Choose your PIN"));
				Keys(app, "2468");
				Assert.True(app.Shows("Confirm your PIN"));
				Keys(app, "2468");
				Assert.True(app.Shows("Use hardware decoder"));
				app.Do("back");
				Assert.True(app.Shows("Main Street shop"));

				// Back within the 15 s grace period: no lock.
				app.Do("pause");
				app.Do("resume");
				Thread.Sleep(300);
				Assert.DoesNotContain("Enter your PIN", app.Do("screen"));

				// Back after it: the lock; a wrong PIN shakes and clears, the right one opens.
				app.Do("pause");
				Thread.Sleep(16000);
				app.Do("resume");
				Assert.True(app.Shows("Enter your PIN"));
				app.Do("back");
				Assert.Contains("Enter your PIN", app.Do("screen"));
				Keys(app, "1357");
				Assert.Contains("\"* * * *\"", app.Do("screen"));
				Cleared(app);
				Assert.Contains("Enter your PIN", app.Do("screen"));
				Keys(app, "2468");
				var screen = app.Do("screen");
				Assert.DoesNotContain("Enter your PIN", screen);
				Assert.Contains("Main Street shop", screen);

				app.Do("quit");
				Assert.True(app.Exited);

				// The next start: the lock until the right PIN.
				using (var again = new HostedApp(server, app.DataDir))
				{
					Assert.True(again.Shows("Enter your PIN"));
					Assert.True(again.Shows("Main Street shop"));
					Keys(again, "2468");
					screen = again.Do("screen");
					Assert.DoesNotContain("Enter your PIN", screen);
					Assert.Contains("Main Street shop", screen);
				}
			}
		}

		[Fact]
		public void J29TheDecoderAndResolutionSwitchesAreKeptAcrossARestartAndAddServerOpensSignIn()
		{
			using (var app = new HostedApp(server))
			{
				OpenSettings(app);
				Assert.False(Checked(app, "Use hardware decoder", false));
				Assert.False(Checked(app, "Use best resolution by default", false));
				app.Do("tap Use hardware decoder");
				app.Do("tap Use best resolution by default");
				Assert.True(Checked(app, "Use hardware decoder"));
				Assert.True(Checked(app, "Use best resolution by default"));

				app.Do("tap Add Server");
				Assert.True(app.Shows("EMAIL OR PHONE NUMBER"));
				Assert.Contains("\"Sign in\"", app.Do("screen"));
				app.Do("back");
				Assert.True(app.Shows("Use best resolution by default"));

				app.Do("quit");
				Assert.True(app.Exited);

				using (var again = new HostedApp(server, app.DataDir))
				{
					OpenSettings(again);
					Assert.True(Checked(again, "Use hardware decoder"));
					Assert.True(Checked(again, "Use best resolution by default"));
					again.Do("tap Use hardware decoder");
					Assert.False(Checked(again, "Use hardware decoder", false));
				}
			}
		}
	}
}
