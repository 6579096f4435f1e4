using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// J21 the events list, J22 the event filters, J24 the search in a region drawn on a camera's snapshot,
	/// from the app's start against the server stand-in.
	/// </summary>
	public class EventJobsTests : IClassFixture<Server2015>
	{
		readonly Server2015 server;

		public EventJobsTests(Server2015 server)
		{
			this.server = server;
		}

		[Fact]
		public void J21TheEventsOfALocationAndOfACameraComeWithTheArmChipsAndPageOnAtTheEnd()
		{
			using (var app = new HostedApp(server))
			{
				OpenEventSearch(app, "Warehouse");
				Assert.True(app.Shows("\"Fire\""));
				Assert.True(app.Shows("image 256x256"));
				var screen = app.Do("screen");
				Assert.Contains("\"Armed at ", screen);
				Assert.Contains("\"B-KS 1234, DE, Logistics: Plate in list \"Staff cars\"\"", screen);
				app.Do("back");

				// The location's header search lists all its cameras' events; a camera's row only that camera's.
				Assert.True(app.Shows("Main Street shop"));
				app.Do("tap Main Street shop");
				Assert.True(app.Shows("\"Entrance\""));
				app.Do("tap ic_search_white_48dp");
				Assert.True(app.Shows("\"Loud sound\""));
				app.Do("back");
				Assert.True(app.Shows("\"Entrance\""));
				var row = At(app.Do("screen"), "Entrance");
				app.Do("tap 600 " + (row[1] + 35));
				Assert.True(app.Shows("\"Anna Berg 93%, \"Staff\"\""));
				screen = app.Do("screen");
				Assert.Contains("\"Entrance\"", screen);
				Assert.Contains("\"Disarmed at ", screen);
				Assert.DoesNotContain("Loud sound", screen);

				// An answer with nothing in it, and no arm chip in its time either.
				app.Do("tap ic_search_white_48dp");
				Assert.True(app.Shows("EVENT FILTER"));
				app.Do("tap Last week");
				app.Do("tap Apply");
				Assert.True(app.Shows("\"No events\""));
				app.Do("back");
				app.Do("back");

				// Parking's newest 120 events are a page; its oldest, NY 4471, comes with the next one.
				OpenEventSearch(app, "Parking");
				Assert.True(app.Shows("\"Barrier sensor: Sensor activated\""));
				for (var i = 0; i < 40 && !app.Do("screen").Contains("NY 4471"); i++)
					app.Do("drag 360 1100 360 100");
				Assert.True(app.Shows("\"NY 4471, NY: Plate detected\""));
			}
		}

		[Fact]
		public void J21APageThatFailsToLoadLeavesTheAppRunning()
		{
			using (var own = new Server2015())
			using (var app = new HostedApp(own))
			{
				OpenEventSearch(app, "Parking");
				Assert.True(app.Shows("\"Barrier sensor: Sensor activated\""));
				own.Dispose();
				for (var i = 0; i < 40; i++)
					app.Do("drag 360 1100 360 100");
				Assert.DoesNotContain("Uncaught exception", app.Errors);
			}
		}

		[Fact]
		public void J22TheCommonFilterAndEachTopicPageReachTheServerAsTheirQuery()
		{
			using (var app = new HostedApp(server))
			{
				// Parking's Pay station: a sensor 2 hours ago (High), a sale check 3 days ago (Elevated),
				// cash in/out hourly from 8 days back; its Barrier: a plate in 2025.
				OpenEventSearch(app, "Parking");
				Assert.True(app.Shows("\"Barrier sensor: Sensor activated\""));
				var screen = Filter(app, "\"Barrier sensor: Sensor activated\"", "Last 24 hours");
				Assert.DoesNotContain("Sale check", screen);
				screen = Filter(app, "\"Pay station, Maria: Sale check #1041\"", "Last week");
				Assert.DoesNotContain("Cash in/out", screen);
				// A range picked in the calendar: the day of the sale check alone.
				var day = DateTime.Now.AddDays(-3);
				app.Do("tap ic_search_white_48dp");
				TapInPanel(app, "TIME INTERVAL", 0, 114);
				Assert.True(app.Shows("CALENDAR"));
				TapInPanel(app, day.Day.ToString(), after: day.ToString("MMMM").ToUpper());
				app.Do("tap Apply");
				screen = Filter(app, "\"Pay station, Maria: Sale check #1041\"");
				Assert.DoesNotContain("Barrier sensor", screen);
				Assert.DoesNotContain("Cash in/out", screen);
				screen = Filter(app, "\"NY 4471, NY: Plate detected\"", "Entire archive", "By time in ascending order");
				Assert.DoesNotContain("Barrier sensor", screen);
				app.Do("tap ic_search_white_48dp");
				app.Do("type 0 maria");
				screen = Filter(app, "\"Pay station, Maria: Sale check #1041\"");
				Assert.DoesNotContain("NY 4471", screen);
				screen = Filter(app, "\"Barrier sensor: Sensor activated\"", "Reset", "High");
				Assert.DoesNotContain("Sale check", screen);
				Assert.DoesNotContain("Cash in/out", screen);
				screen = Filter(app, "\"Pay station, Maria: Sale check #1041\"", "Reset", "All types", "Payment system", "Sale check");
				Assert.DoesNotContain("Cash in/out", screen);
				screen = Filter(app, "\"Barrier sensor: Sensor activated\"", "Payment system", "External sensors");
				Assert.DoesNotContain("Sale check", screen);
				app.Do("back");

				OpenEventSearch(app, "Main Street shop");
				Assert.True(app.Shows("\"Loud sound\""));
				screen = Filter(app, "\"Moving object\"", "All types", "Motion", "Vehicle");
				Assert.DoesNotContain("Door line", screen);
				// Faces of all types are the detected and listed ones, not the matched.
				screen = Filter(app, "\"Anna Berg 93%, \"Staff\"\"", "Motion", "Faces");
				Assert.Contains("\"Face detected: Ivan Petrov 71% \"Watch list\"\"", screen);
				Assert.DoesNotContain("Ivan Petrov 88%", screen);
				screen = Filter(app, "\"Disarmed at ", "All types", "No face detected");
				Assert.DoesNotContain("Face detected", screen);
				screen = Filter(app, "\"Door line\"", "Faces", "Video detectors", "Line crossed");
				Assert.DoesNotContain("Zone A", screen);
				screen = Filter(app, "\"Loud sound\"", "Video detectors", "Audio detectors");
				Assert.DoesNotContain("Door line", screen);
				app.Do("back");

				OpenEventSearch(app, "Warehouse");
				Assert.True(app.Shows("\"Fire\""));
				screen = Filter(app, "\"Signal loss to 08:45, 02 Jun\"", "All types", "Tampering");
				Assert.DoesNotContain("Fire", screen);
				app.Do("back");

				OpenEventSearch(app, "Head office");
				Assert.True(app.Shows("\"Anna Berg 89%, \"Staff\"\""));
				screen = Filter(app, "\"Reception: Visitor without badge\"", "All types", "User events");
				Assert.DoesNotContain("Anna Berg", screen);
			}
		}

		[Fact]
		public void J22FaceAndPlateListsComeFromTheServerAndNarrowTheSearch()
		{
			using (var app = new HostedApp(server))
			{
				OpenEventSearch(app, "Main Street shop");
				Assert.True(app.Shows("\"Loud sound\""));
				var screen = Filter(app, "\"Ivan Petrov 88%, \"Watch list\"\"", "All types", "Faces", "All types", "Lists", "Watch list");
				Assert.Contains("\"Face detected: Ivan Petrov 71% \"Watch list\"\"", screen);
				Assert.DoesNotContain("Anna Berg", screen);
				// No list ticked: all the lists.
				screen = Filter(app, "\"Anna Berg 93%, \"Staff\"\"", "Watch list");
				Assert.Contains("\"Ivan Petrov 88%, \"Watch list\"\"", screen);
				Assert.DoesNotContain("Loud sound", screen);
				app.Do("back");

				OpenEventSearch(app, "Warehouse");
				Assert.True(app.Shows("\"Fire\""));
				screen = Filter(app, "\"M-AX 77, DE: Plate detected\"", "All types", "License plates");
				Assert.Contains("\"B-KS 1234, DE, Logistics: Plate in list \"Staff cars\"\"", screen);
				Assert.DoesNotContain("Fire", screen);
				screen = Filter(app, "\"B-KS 1234, DE, Logistics: Plate in list \"Staff cars\"\"", "Staff cars");
				Assert.DoesNotContain("M-AX 77", screen);
			}
		}

		[Fact]
		public void J24ALineARectangleAndAnAbandonedObjectZoneDrawnOnTheSnapshotFindTheirEvents()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				app.Do("tap Main Street shop");
				Assert.True(app.Shows("\"Cash desk\""));
				var row = At(app.Do("screen"), "Cash desk");
				app.Do("tap 600 " + (row[1] + 35));
				Assert.True(app.Shows("\"Door line\""));
				app.Do("tap ic_search_white_48dp");
				TapInPanel(app, "All types");
				TapInPanel(app, "Search in region");

				// The snapshot, 640x360, fills the width: x 0..720, y 468..873 on the screen. The line runs
				// from (0.85, 0.15) to (0.15, 0.85); its first end moves to (0.42, 0.33), so that the line's
				// bounds take in the abandoned bag (Zone A, 0.30-0.40 x 0.70-0.85) but not the door line's man (0.45-0.60).
				TapInPanel(app, "ic_camera_alt_white_48dp");
				Assert.True(app.Shows("tool_line"));
				Assert.True(app.Shows("image 640x360"));
				app.Still();
				app.Do("drag 615 527 300 600");
				app.Do("tap ic_check_white_48dp");
				Assert.True(app.Shows("image 400x225"));
				var screen = Filter(app, "\"Line crossed\"");
				Assert.Contains("\" 02 Jun, 12:00, +02\"", screen);
				Assert.DoesNotContain("12:20", screen);

				// The rectangle's centre cross moves it to the right: x 0.50..1.
				app.Do("tap ic_search_white_48dp");
				TapInPanel(app, "image 400x225");
				Assert.True(app.Shows("tool_rectangle"));
				app.Do("tap tool_rectangle");
				app.Do("drag 360 671 612 671");
				app.Do("tap ic_check_white_48dp");
				screen = Filter(app, "\"Object in zone\"");
				Assert.Contains("\" 02 Jun, 12:20, +02\"", screen);
				Assert.DoesNotContain("12:00", screen);

				// The abandoned object's zone moved to the left, x 0..0.56, takes in the bag: when it was
				// missed and when it was found.
				app.Do("tap ic_search_white_48dp");
				TapInPanel(app, "image 400x225");
				Assert.True(app.Shows("ic_work_white_48pt_2x"));
				app.Do("tap ic_work_white_48pt_2x");
				app.Do("drag 360 671 150 671");
				app.Do("tap ic_check_white_48dp");
				screen = Filter(app, "\"Detection\"");
				Assert.Contains("\"Absence\"", screen);
				Assert.DoesNotContain("Object in zone", screen);
			}
		}

		/// <summary>
		/// Opens the filter panel unless it is open, taps the texts in turn and applies; returns the list once it shows
		/// the expected text (Apply empties the list at once, so what shows then is the new answer).
		/// </summary>
		static string Filter(HostedApp app, string expected, params string[] taps)
		{
			if (!app.Do("screen").Contains("\"EVENT FILTER\""))
				app.Do("tap ic_search_white_48dp");
			Assert.True(app.Shows("\"EVENT FILTER\""));
			foreach (var text in taps)
				TapInPanel(app, text);
			TapInPanel(app, "Apply");
			Assert.True(app.Shows(expected));
			return app.Do("screen");
		}

		/// <summary>
		/// Taps the view showing the text (the last one, or the first after the line holding after), scrolling the
		/// scroll view it is in until it stands in sight; dx, dy place the tap from the view's corner instead of its middle.
		/// </summary>
		static void TapInPanel(HostedApp app, string text, int dx = -1, int dy = -1, string after = null)
		{
			for (var i = 0; i < 10; i++)
			{
				var lines = app.Do("screen").Split('\n');
				var from = after == null ? 0 : Array.FindLastIndex(lines, it => it.Contains("\"" + after + "\""));
				var found = Enumerable.Range(Math.Max(0, from), lines.Length - Math.Max(0, from)).Where(k => lines[k].EndsWith(" \"" + text + "\"") || lines[k].EndsWith(" " + text));
				if (!found.Any())
				{
					Thread.Sleep(300);
					continue;
				}
				var index = after == null ? found.Last() : found.First();
				var at = Bounds(lines[index]);
				var y = at[1] + (dy < 0 ? at[3] / 2 : dy);
				// The scroll view holding it: the nearest line above it that is less indented and scrolls.
				var indent = lines[index].Length - lines[index].TrimStart().Length;
				int[] view = null;
				for (var k = index - 1; k >= 0 && view == null; k--)
				{
					var kIndent = lines[k].Length - lines[k].TrimStart().Length;
					if (kIndent >= indent)
						continue;
					indent = kIndent;
					if (lines[k].TrimStart().StartsWith("TheVerticalScrollView"))
						view = Bounds(lines[k]);
				}
				if (view != null && (y < view[1] + 20 || y > view[1] + view[3] - 20))
				{
					var middle = view[1] + view[3] / 2;
					app.Do("drag 420 " + middle + " 420 " + Math.Clamp(middle - (y - middle), view[1] + 10, view[1] + view[3] - 10));
				}
				else
				{
					app.Do("tap " + (at[0] + (dx < 0 ? at[2] / 2 : dx)) + " " + y);
					return;
				}
			}
			Assert.Fail("not on the screen: " + text);
		}

		static void OpenEventSearch(HostedApp app, string location)
		{
			Assert.True(app.Shows(location));
			// The rows stand still first, so that the ⋮ tapped is the location's.
			app.Still();
			Assert.True(LocationJobsTests.MenuShows(app, location, "Event search"));
			app.Do("tap Event search");
		}

		/// <summary>
		/// x, y, width, height of the last view showing the text.
		/// </summary>
		static int[] At(string screen, string text)
		{
			return Bounds(screen.Split('\n').Last(it => it.EndsWith(" \"" + text + "\"")));
		}

		static int[] Bounds(string line)
		{
			var parts = line?.Trim().Split(' ');
			return parts?[1].Split(',').Concat(parts[2].Split('x')).Select(int.Parse).ToArray();
		}
	}
}
