using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// J5 add a server (2015 and 2014), J6 sign in again after a 401, J7 switch server and sign out,
	/// J30 Back on the hub quits; from the app's start. The second server is the other stand-in,
	/// typed as localhost so that the side menu tells the two apart.
	/// </summary>
	public class ServerJobsTests : IClassFixture<Server2015>, IClassFixture<Server2014>
	{
		readonly Server2015 server2015;
		readonly Server2014 server2014;

		public ServerJobsTests(Server2015 server2015, Server2014 server2014)
		{
			this.server2015 = server2015;
			this.server2014 = server2014;
		}

		static string Localhost(ServerStandIn server)
		{
			return server.Address.Replace("127.0.0.1", "localhost");
		}

		/// <summary>
		/// The side menu: the button at the top left of the hub.
		/// </summary>
		static void OpenMenu(HostedApp app)
		{
			// A tap while the hub is still reloading after a switch of server can go unanswered; the
			// closed menu stays in the screen's views, left of the window.
			var shown = false;
			for (var i = 0; i < 3 && !shown; i++)
			{
				app.Do("tap 50 56");
				var until = DateTime.Now.AddSeconds(5);
				while (!(shown = app.Do("screen").Split('\n').Any(it => it.EndsWith(" \"Settings\"") && !it.Trim().Split(' ')[1].StartsWith("-"))) && DateTime.Now < until)
					Thread.Sleep(200);
			}
			Assert.True(shown);
			app.Still();
		}

		/// <summary>
		/// The ✓ button at the top right of the sign-in screens.
		/// </summary>
		static void Submit(HostedApp app)
		{
			app.Do("tap 670 56");
		}

		/// <summary>
		/// From the hub: side menu, Sign in, the address typed over the prefilled demo one, ✓; back on
		/// the hub with the new server's locations.
		/// </summary>
		static void AddServer(HostedApp app, string address)
		{
			Assert.True(app.Shows("Main Street shop"));
			OpenMenu(app);
			Assert.Equal("", app.Do("tap Sign in"));
			Assert.True(app.Shows("EMAIL OR PHONE NUMBER"));
			app.Do("type 0 " + address);
			Submit(app);
			Assert.True(app.Shows("North Stores - demo"));
			Assert.True(app.Shows("Main Street shop"));
		}

		[Fact]
		public void J5SignInNamesAnEmptyAddressUserOrPasswordAndAServerAlreadyAdded()
		{
			using (var app = new HostedApp(server2015))
			{
				Assert.True(app.Shows("Main Street shop"));
				OpenMenu(app);
				app.Do("tap Sign in");
				Assert.True(app.Shows("EMAIL OR PHONE NUMBER"));
				var screen = app.Do("screen");
				Assert.Contains("\"" + server2015.Address + "\"", screen);
				Assert.Contains("\"demo\"", screen);

				app.Do("type 0");
				Submit(app);
				Assert.True(app.Shows("\"Enter server\""));
				app.Do("type 0 " + server2015.Address);
				app.Do("type 1 ");
				Submit(app);
				Assert.True(app.Shows("\"Enter username\""));
				app.Do("type 1 demo");
				app.Do("type 2");
				Submit(app);
				Assert.True(app.Shows("\"Enter password\""));
				app.Do("type 2 demo-pass");
				Submit(app);
				Assert.True(app.Shows("\"Server already added\""));
				Assert.Contains("EMAIL OR PHONE NUMBER", app.Do("screen"));
			}
		}

		[Fact]
		public void J5AServerOnThe2014ApiIsAddedAndBecomesTheCurrentOne()
		{
			using (var app = new HostedApp(server2015))
			{
				AddServer(app, Localhost(server2014));
				OpenMenu(app);
				var screen = app.Do("screen");
				Assert.Contains("\"Sign out of localhost\"", screen);
				Assert.Contains("\"127.0.0.1\"", screen);
			}
		}

		[Fact]
		public void J5AServerOnThe2015ApiIsAddedAndBecomesTheCurrentOne()
		{
			using (var app = new HostedApp(server2014))
			{
				AddServer(app, Localhost(server2015));
				OpenMenu(app);
				var screen = app.Do("screen");
				Assert.Contains("\"Sign out of localhost\"", screen);
				Assert.Contains("\"127.0.0.1\"", screen);
			}
		}

		[Fact]
		public void J6AfterTheTokenIsRejectedTheUserEntersThePasswordAgain()
		{
			using (var app = new HostedApp(server2015))
			{
				Assert.True(app.Shows("Main Street shop"));

				// The server drops the app's device session (the token the app saved).
				var saved = File.ReadAllText(Path.Combine(app.DataDir, "shared_prefs", "SNServerCollection.json"));
				var servers = JsonDocument.Parse(JsonDocument.Parse(saved).RootElement.GetProperty("All").GetString()).RootElement;
				var token = servers[0].GetProperty("AccessToken").GetString();
				using (var http = new HttpClient())
				{
					var request = new HttpRequestMessage(HttpMethod.Delete, server2015.Address + "/s7/mobile/me");
					request.Headers.TryAddWithoutValidation("Authorization", "Token token=\"" + token + "\"");
					Assert.Equal(HttpStatusCode.NoContent, http.Send(request).StatusCode);
				}

				// Choosing the server again updates it: the 401 shows the warning button in its header.
				OpenMenu(app);
				app.Do("tap 127.0.0.1");
				Assert.True(WarningShown(app));
				app.Do("tap 665 197");
				Assert.True(app.Shows("Dialog: Authorization error | Would you like to try re-entering your password?"));
				app.Do("answer yes");
				Assert.True(app.Shows("\"Update Password\""));
				var screen = app.Do("screen");
				Assert.Contains("\"" + server2015.Address + "/\"", screen);
				Assert.Contains("\"demo\"", screen);

				app.Do("type 0 wrong-pass");
				Submit(app);
				Assert.True(app.Shows("401 Unauthorized"));
				Assert.Contains("\"Update Password\"", app.Do("screen"));

				app.Do("type 0 demo-pass");
				Submit(app);
				Assert.True(app.Shows("Main Street shop"));
				Thread.Sleep(1000);
				Assert.False(WarningShown(app, 0));
				app.Do("tap Main Street shop");
				Assert.True(app.Shows("Cash desk"));
			}
		}

		/// <summary>
		/// Whether the server header shows its warning button (a button at the right of the header),
		/// waiting up to the given seconds for it.
		/// </summary>
		static bool WarningShown(HostedApp app, double seconds = 15)
		{
			var until = DateTime.Now.AddSeconds(seconds);
			while (true)
			{
				if (Regex.IsMatch(app.Do("screen"), @"Button 626,158 "))
					return true;
				if (DateTime.Now > until)
					return false;
				Thread.Sleep(200);
			}
		}

		[Fact]
		public void J7TheSideMenuSwitchesTheServerAndSignsOutOfIt()
		{
			using (var app = new HostedApp(server2015))
			{
				AddServer(app, Localhost(server2014));

				OpenMenu(app);
				Assert.Contains("\"Sign out of localhost\"", app.Do("screen"));
				// A tap as the menu's list is filled again can miss; the user taps once more.
				var switched = false;
				for (var i = 0; i < 3 && !switched; i++)
				{
					app.Do("tap 127.0.0.1");
					Thread.Sleep(500);
					OpenMenu(app);
					switched = app.Do("screen").Contains("\"Sign out of 127.0.0.1\"");
				}
				Assert.True(switched);

				app.Do("tap Sign out of 127.0.0.1");
				Assert.True(app.Shows("Dialog: Sign out | Are you sure you want to sign out?"));
				var dialog = app.Do("screen");
				Assert.Contains(server2015.Address + "/", dialog);
				Assert.Contains("demo [Sign out] [Cancel]", dialog);
				app.Do("answer yes");
				Thread.Sleep(500);
				OpenMenu(app);
				var screen = app.Do("screen");
				Assert.Contains("\"Sign out of localhost\"", screen);
				Assert.DoesNotContain("\"127.0.0.1\"", screen);

				app.Do("tap Sign out of localhost");
				Assert.True(app.Shows("Dialog: Sign out"));
				app.Do("answer yes");
				Assert.True(app.Shows("\"Add Server\""));
				Assert.DoesNotContain("Main Street shop", app.Do("screen"));
			}
		}

		[Fact]
		public void J30BackOnTheHubQuitsTheApp()
		{
			using (var app = new HostedApp(server2015))
			{
				Assert.True(app.Shows("Main Street shop"));
				Assert.Contains("The app has finished.", app.Do("back"));
				Assert.True(app.Exited);
			}
		}
	}
}
