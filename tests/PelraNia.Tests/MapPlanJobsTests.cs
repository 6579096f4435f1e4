using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// J11 the map of locations, J12 a location's plan with its cameras, J26 the emergency number.
	/// </summary>
	public class MapPlanJobsTests : IClassFixture<Server2015>
	{
		readonly Server2015 server;

		public MapPlanJobsTests(Server2015 server)
		{
			this.server = server;
		}

		[Fact]
		public void J11TheMapShowsAMarkerPerLocationSearchesAndOpensALocation()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				TapMore(app, "Main Street shop");
				TapSettled(app, "Show on the map");

				// title | organization | coordinates | icon: the armed Warehouse's is the larger one.
				Assert.Equal(new[] {
					"Main Street shop | North Stores | 52.52,13.405 | 76x76",
					"Warehouse | North Stores | 52.48,13.43 | 100x100",
					"Head office | South Office | 56.84,60.6 | 76x76",
					"Parking | South Office | 40.71,-74 | 76x76" }, Markers(app, 4));
				Assert.Equal("", app.Do("marker Head office info"));
				Assert.True(app.Shows("\"Lobby\""));
				Assert.Contains("\"Head office\"", app.Do("screen"));

				app.Do("back");
				Assert.Equal(4, Markers(app, 4).Length);
				// Lets the map's server update end first: its end redraws all markers, search or not.
				Thread.Sleep(1000);
				app.Do("type 0 ware");
				Assert.Equal(new[] { "Warehouse | North Stores | 52.48,13.43 | 100x100" }, Markers(app, 1));
				app.Do("marker Warehouse");
				TapSettled(app, "Open");
				Assert.True(app.Shows("\"Yard Offline\""));
				Assert.Contains("\"Gate\"", app.Do("screen"));
			}
		}

		[Fact]
		public void J12ThePlanShowsItsCamerasWhereThePlanPutsThem()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				TapSettled(app, "Main Street shop");
				Assert.True(app.Shows("Ground floor"));
				TapSettled(app, "Ground floor");
				Assert.True(app.Shows("TextView 100,0 520x112 \"Ground floor\""));

				// The plan's image shows once loaded, and the cameras are placed on it then.
				var until = DateTime.Now.AddSeconds(15);
				string[] screen;
				while (!PlanImage(screen = Lines(app.Do("screen"))).Contains(" image ") && DateTime.Now < until)
					Thread.Sleep(200);
				var plan = Bounds(PlanImage(screen));
				foreach (var (name, x, y) in new[] { ("Entrance", 0.2, 0.3), ("Cash desk", 0.7, 0.6) })
				{
					// The label sits below the marker's centre (39 px at the stand-in's density 2).
					var label = Bounds(screen.Single(it => it.EndsWith("\"" + name + "\"")));
					Assert.InRange((label[0] + label[2] / 2.0 - plan[0]) / plan[2], x - 0.01, x + 0.01);
					Assert.InRange((label[1] + label[3] / 2.0 - 39 - plan[1]) / plan[3], y - 0.01, y + 0.01);
				}

				var entrance = Bounds(screen.Single(it => it.EndsWith("\"Entrance\"")));
				app.Do("tap " + (entrance[0] + entrance[2] / 2) + " " + (entrance[1] - 30));
				Assert.True(app.Shows("\"Video\""));
				TapSettled(app, "Events");
				Assert.True(app.Shows("Moving object"));
				Assert.Contains("\"Anna Berg 93%, \"Staff\"\"", app.Do("screen"));
			}
		}

		[Fact]
		public void J12APlanCameraThatTheLocationHasNotLeavesThePlanAndItsOtherCameras()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Head office"));
				TapSettled(app, "Head office");
				Assert.True(app.Shows("Lobby plan"));
				TapSettled(app, "Lobby plan");

				// The plan's Stairs camera is none of Head office's: the plan shows all the same, with Lobby on it.
				Assert.True(app.Until("screen", it => PlanImage(Lines(it)).Contains(" image ")));
				Assert.Contains("\"Lobby\"", app.Do("screen"));
				Assert.DoesNotContain("Load failed", app.Do("screen"));
			}
		}

		[Fact]
		public void J26ALocationsEmergencyNumberIsKeptShownAndDialled()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				TapMore(app, "Main Street shop");
				TapSettled(app, "Emergency number");
				Assert.True(app.Shows("Select from Contacts"));
				app.Still();
				app.Do("type 0 +49 30 112233");
				app.Do("tap 670 56");
				Assert.True(app.Shows("North Stores - demo"));

				TapMore(app, "Main Street shop");
				TapSettled(app, "Emergency number");
				Assert.True(app.Shows("field 0 \"+49 30 112233\""));
				app.Do("back");

				Assert.True(app.Shows("North Stores - demo"));
				CallFromAnEventOfMainStreetShop(app);
				Assert.Contains("Dialog:  | Call: +49 30 112233 [Call] [Cancel]", app.Do("screen"));
				app.Do("answer yes");
				Assert.True(app.Started("android.intent.action.DIAL tel:+49 30 112233"));
			}
		}

		[Fact]
		public void J26TheDefaultNumberIsShownOnALocationAndDialledWhenItHasNone()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				app.Still();
				app.Do("tap 50 56");
				TapSettled(app, "Settings");
				Assert.True(app.Shows("EMERGENCY NUMBER"));
				TapSettled(app, "Enter number");
				Assert.True(app.Shows("Select from Contacts"));
				app.Still();
				app.Do("type 0 112");
				app.Do("tap 670 56");
				Assert.True(app.Shows("\"112\""));
				app.Do("back");

				Assert.True(app.Shows("North Stores - demo"));
				TapMore(app, "Main Street shop");
				TapSettled(app, "Emergency number");
				Assert.True(app.Shows("\"Default number: 112\""));
				app.Do("back");

				Assert.True(app.Shows("North Stores - demo"));
				CallFromAnEventOfMainStreetShop(app);
				Assert.Contains("Call: 112 [Call] [Cancel]", app.Do("screen"));
				app.Do("answer no");
				Assert.DoesNotContain("android.intent.action.DIAL", app.Do("started"));
			}
		}

		/// <summary>
		/// Opens the location, then its "Loud sound" event, and taps the event screen's call button.
		/// </summary>
		static void CallFromAnEventOfMainStreetShop(HostedApp app)
		{
			TapSettled(app, "Main Street shop");
			Assert.True(app.Shows("Loud sound"));
			TapSettled(app, "Loud sound");
			Assert.True(app.Shows("days ago"));
			app.Still();
			app.Do("tap 570 56");
			Assert.True(app.Shows("Dialog:"));
		}

		/// <summary>
		/// Taps the ⋮ button of the hub's row for that location.
		/// </summary>
		static void TapMore(HostedApp app, string location)
		{
			var text = Bounds(Settled(app, location));
			app.Do("tap 630 " + (text[1] + 56));
			Assert.True(app.Shows("Emergency number"));
		}

		/// <summary>
		/// Taps the view showing that text once it stands still within the window (screens, sheets and menus slide in).
		/// </summary>
		static void TapSettled(HostedApp app, string text)
		{
			Settled(app, text);
			app.Do("tap " + text);
		}

		static string Settled(HostedApp app, string text)
		{
			var until = DateTime.Now.AddSeconds(15);
			string last = null, line;
			while (((line = Lines(app.Do("screen")).LastOrDefault(it => it.EndsWith("\"" + text + "\""))) == null || line != last || Bounds(line)[0] < 0 || Bounds(line)[1] + Bounds(line)[3] > 1232) && DateTime.Now < until)
				last = line;
			return line;
		}

		static string PlanImage(string[] screen)
		{
			return screen.SkipWhile(it => !it.StartsWith("CustomView")).Skip(1).First(it => !it.StartsWith("InternalRelativeLayout"));
		}

		static string[] Markers(HostedApp app, int count)
		{
			var until = DateTime.Now.AddSeconds(15);
			string[] markers;
			while ((markers = Lines(app.Do("markers"))).Length != count && DateTime.Now < until)
				Thread.Sleep(200);
			return markers;
		}

		static string[] Lines(string text)
		{
			return text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(it => it.Trim()).ToArray();
		}

		/// <summary>
		/// x, y, width, height of a screen line.
		/// </summary>
		static int[] Bounds(string line)
		{
			var parts = line.Split(' ');
			return parts[1].Split(',').Concat(parts[2].Split('x')).Select(int.Parse).ToArray();
		}
	}
}
