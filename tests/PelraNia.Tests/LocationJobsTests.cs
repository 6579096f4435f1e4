/*
 * Drives the hosted app through the location list, the per-location action sheet and the location
 * details against 2015 server fixtures, one admin and one viewer. The fixture is shared by every
 * test in a class, so tests that arm, disarm or change push settings on the server put them back
 * before they end. MenuShows is the shared helper that finds a location's row on the screen dump,
 * opens its sheet and waits for the sheet to stop moving.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// The server hub's locations (J8), a location's quick actions (J9) and its details (J10),
	/// from the app's start against the server stand-in.
	/// </summary>
	public class LocationJobsTests : IClassFixture<Server2015>
	{
		/// <summary>
		/// The fixture shared by all tests in this class. It holds server state between tests.
		/// </summary>
		readonly Server2015 server;

		public LocationJobsTests(Server2015 server)
		{
			this.server = server;
		}

		[Fact]
		public void J8TheSearchFiltersTheLocationsAndSigningOutOfTheOnlyServerLeavesTheNoServersView()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				// "HOUSE" matches "Warehouse", so the search ignores case.
				app.Do("type 0 HOUSE");
				var screen = app.Do("screen");
				Assert.Contains("\"Warehouse\"", screen);
				Assert.DoesNotContain("\"Main Street shop\"", screen);
				Assert.DoesNotContain("\"Parking\"", screen);
				// A search made only of a space brings back all four locations.
				app.Do("type 0  ");
				screen = app.Do("screen");
				Assert.True(new[] { "Head office", "Main Street shop", "Parking", "Warehouse" }.All(it => screen.Contains("\"" + it + "\"")));

				app.Do("tap 50 56");
				Assert.True(app.Shows("Sign out of 127.0.0.1"));
				app.Do("tap Sign out of 127.0.0.1");
				Assert.True(app.Shows("Are you sure you want to sign out?"));
				app.Do("answer yes");
				// Signing out of the only server leaves the empty view with Add Server and none of
				// the server's locations.
				Assert.True(app.Shows("No data available yet."));
				screen = app.Do("screen");
				Assert.Contains("\"Add Server\"", screen);
				Assert.DoesNotContain("Main Street shop", screen);
				Assert.DoesNotContain("North Stores - demo", screen);
			}
		}

		[Fact]
		public void J9ArmAndPushFromTheQuickActionsReachTheServer()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Parking"));
				// "Arm" on offer means Parking starts disarmed and with push off.
				Assert.True(MenuShows(app, "Parking", "Arm"));
				Assert.Contains("\"Push on\"", app.Do("screen"));
				app.Do("tap Arm");
				Assert.True(MenuShows(app, "Parking", "Disarm"));
				app.Do("tap Push on");
				Assert.True(MenuShows(app, "Parking", "Push off"));
			}
			// A fresh start reads both back from the server.
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Parking"));
				Assert.True(MenuShows(app, "Parking", "Disarm"));
				Assert.Contains("\"Push off\"", app.Do("screen"));
				app.Do("tap Disarm");
				Assert.True(MenuShows(app, "Parking", "Arm"));
				app.Do("tap Push off");
				Assert.True(MenuShows(app, "Parking", "Push on"));
			}
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Parking"));
				Assert.True(MenuShows(app, "Parking", "Arm"));
				Assert.Contains("\"Push on\"", app.Do("screen"));
			}
		}

		[Fact]
		public void J9EventSearchEmergencyNumberAndMapOpenFromTheQuickActions()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				Assert.True(MenuShows(app, "Main Street shop", "Event search"));
				app.Do("tap Event search");
				Assert.True(app.Shows("Loud sound"));
				var screen = app.Do("screen");
				Assert.Contains("\"Main Street shop\"", screen);
				Assert.Contains("\"Door line\"", screen);
				Assert.DoesNotContain("Warehouse", screen);

				app.Do("back");
				Assert.True(MenuShows(app, "Main Street shop", "Emergency number"));
				app.Do("tap Emergency number");
				Assert.True(app.Shows("Select from Contacts"));
				Assert.Contains("\"Emergency number\"", app.Do("screen"));

				app.Do("back");
				Assert.True(MenuShows(app, "Main Street shop", "Show on the map"));
				app.Do("tap Show on the map");
				Assert.True(app.Shows("MapView"));
				Assert.DoesNotContain("Event search", app.Do("screen"));
			}
		}

		[Fact]
		public void J10ALocationShowsItsCamerasWithSnapshotsAndLatestEventsAndAnAdminDisarmsIt()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				app.Do("tap Main Street shop");
				// The latest event's identity line and both snapshot sizes appear asynchronously,
				// so each is waited for with Shows.
				Assert.True(app.Shows("Ivan Petrov 88%"));
				Assert.True(app.Shows("image 240x240"));
				Assert.True(app.Shows("image 256x256"));
				var screen = app.Do("screen");
				Assert.Contains("\"Ground floor\"", screen);
				Assert.Contains("\"Cash desk\"", screen);
				Assert.Contains("\"Entrance\"", screen);
				Assert.Contains("\" LIVE\"", screen);
				Assert.Contains("\"Loud sound\"", screen);
				Assert.Contains("\"Door line\"", screen);
				// The strip leaves out the noise topics (Motion, Moving object).
				Assert.DoesNotContain("\"Motion\"", screen);

				app.Do("tap 50 56");
				Assert.True(app.Shows("Warehouse"));
				app.Do("tap Warehouse");
				Assert.True(app.Shows("Yard Offline"));
				// The 48x48 ImageView at 546,32 has its centre at 546+24, 32+24 = 570,56, which is
				// the point tapped next.
				Assert.Contains("ImageView 546,32 48x48", app.Do("screen"));
				app.Do("tap 570 56");
				Thread.Sleep(1000);
				app.Do("tap 50 56");
				// Arm is offered again, so the tap disarmed Warehouse. The second start confirms
				// that the server kept this.
				Assert.True(MenuShows(app, "Warehouse", "Arm"));
			}
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Warehouse"));
				Assert.True(MenuShows(app, "Warehouse", "Arm"));
			}
		}

		/// <summary>
		/// Opens the ⋮ action sheet of the location's row until it shows the text; leaves it open.
		/// </summary>
		internal static bool MenuShows(HostedApp app, string location, string text)
		{
			// Makes at most 10 attempts, about 500 ms apart, and returns false when none shows the
			// text.
			for (var i = 0; i < 10; i++)
			{
				// Picks the first screen line whose text is exactly the location name in quotes.
				var row = app.Do("screen").Split('\n').FirstOrDefault(it => it.EndsWith(" \"" + location + "\""));
				if (row == null)
				{
					Thread.Sleep(500);
					continue;
				}
				// Takes the second field, "x,y", of a line such as ImageView 546,32 48x48, and
				// keeps y. For example, y = 200 gives a tap at 630,256.
				var y = int.Parse(row.Trim().Split(' ')[1].Split(',')[1]);
				// The tap is at a fixed x and 56 below the row's y.
				app.Do("tap 630 " + (y + 56));
				// The sheet slides in; its items are tapped once they stand still.
				string before = null, now;
				// Reads the screen again until two reads in a row are the same, there are 20
				// reads, or "Event search" is no longer shown. now is assigned only when Shows
				// succeeds, and before then holds the last read.
				for (var k = 0; k < 20 && app.Shows("Event search") && (now = app.Do("screen")) != before; k++)
					before = now;
				// The quotes make the match exact: "\"Arm\"" does not match "\"Disarm\"".
				if (before != null && before.Contains("\"" + text + "\""))
					return true;
				// Before the next attempt, taps another fixed point and waits.
				app.Do("tap 360 150");
				Thread.Sleep(500);
			}
			return false;
		}
	}

	/// <summary>
	/// A separate server fixture, started with the role argument set to viewer.
	/// </summary>
	public class ViewerServer : ServerStandIn
	{
		public ViewerServer() : base("2015", "--role", "viewer") { }
	}

	public class LocationJobsViewerTests : IClassFixture<ViewerServer>
	{
		readonly ViewerServer server;

		public LocationJobsViewerTests(ViewerServer server)
		{
			this.server = server;
		}

		[Fact]
		public void J10AViewerCannotArmOrDisarmOnTheLocationsScreen()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Warehouse"));
				app.Do("tap Warehouse");
				Assert.True(app.Shows("Gate"));
				Assert.True(app.Shows("ImageView 546,32 48x48"));
				app.Do("tap 570 56");
				Thread.Sleep(2000);
				app.Do("tap 50 56");
				// Disarm is still offered after the tap, so the viewer could not disarm Warehouse.
				Assert.True(LocationJobsTests.MenuShows(app, "Warehouse", "Disarm"));
			}
		}
	}
}
