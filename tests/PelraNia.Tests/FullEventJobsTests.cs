using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;

namespace PelraNia.Tests
{
	public class Server2015Operator : ServerStandIn
	{
		public Server2015Operator() : base("2015", "--role", "operator") { }
	}

	public class Server2015Viewer : ServerStandIn
	{
		public Server2015Viewer() : base("2015", "--role", "viewer") { }
	}

	/// <summary>
	/// J23 the full event, J25 Do Not Disturb on its camera.
	/// </summary>
	public class FullEventJobsTests : IClassFixture<Server2015>, IClassFixture<Server2015Operator>, IClassFixture<Server2015Viewer>
	{
		/// <summary>
		/// Kept in quotes so Shows and Hides match the quoted view text exactly; tapping trims the
		/// quotes.
		/// </summary>
		const string Indicator = "\"ic_do_not_disturb_on_white_48pt_2x\"";
		readonly Server2015 admin;
		readonly Server2015Operator @operator;
		readonly Server2015Viewer viewer;

		public FullEventJobsTests(Server2015 admin, Server2015Operator @operator, Server2015Viewer viewer)
		{
			this.admin = admin;
			this.@operator = @operator;
			this.viewer = viewer;
		}

		[Fact]
		public void J23TheFullEventShowsItsOutlinedSnapshotSwipesToItsNeighboursSavesSharesAndPlays()
		{
			using (var app = new HostedApp(admin))
			{
				Assert.True(app.Shows("Main Street shop"));
				app.Do("tap Main Street shop");
				Assert.True(app.Shows("\"Entrance\""));
				app.Still();
				app.Do("tap Events");
				Assert.True(app.Shows("Anna Berg 93%"));
				app.Do("tap Anna Berg 93%, \"Staff\"");
				Assert.True(app.Shows("10:15:10"));

				// Right to the newer event, left back to the older; the oldest only bounces.
				app.Do("drag 100 700 600 700");
				Assert.True(app.Shows("\"Face detected: Ivan Petrov 71% \"Watch list\"\""));
				app.Do("drag 600 700 100 700");
				Assert.True(app.Shows("\"Anna Berg 93%, \"Staff\"\""));
				// A second left swipe from the oldest event only bounces, so Still waits for it to
				// settle before the screen is read.
				app.Do("drag 600 700 100 700");
				app.Still();
				Assert.Contains("\"Anna Berg 93%, \"Staff\"\"", app.Do("screen"));

				app.Do("tap ic_menu_white_48dp");
				Assert.True(app.Shows("Save frame to gallery"));
				Assert.Contains("\"Do Not Disturb\"", app.Do("screen"));
				app.Do("tap Save frame to gallery");
				Assert.True(app.Shows("Operation complete"));
				app.Do("answer no");
				// The server's outline of the face (left 0.40, top 0.20 to bottom 0.45) is drawn red on the 640x360 frame.
				using (var frame = SKBitmap.Decode(Directory.GetFiles(Path.Combine(app.DataDir, "files", "media")).Single()))
				{
					// The frame is 640x360, so the outline's left 0.40 gives x 256 and top 0.20 to
					// bottom 0.45 gives y 72 to 162, whose middle is 117; x 300 lies inside the
					// box.
					var edge = frame.GetPixel(256, 117);
					var inside = frame.GetPixel(300, 117);
					// A pixel counts as red when its red channel exceeds both green and blue by
					// more than 100.
					Assert.True(edge.Red - Math.Max(edge.Green, edge.Blue) > 100, edge + " " + inside);
					Assert.False(inside.Red - Math.Max(inside.Green, inside.Blue) > 100, edge + " " + inside);
				}

				app.Do("tap ic_menu_white_48dp");
				Assert.True(app.Shows("Share frame"));
				app.Do("tap Share frame");
				Assert.True(app.Started("android.intent.action.CHOOSER"));
				// Sharing writes one PNG into cache/images whose name ends with the location and
				// camera.
				Assert.Single(Directory.GetFiles(Path.Combine(app.DataDir, "cache", "images"), "* Main Street shop Entrance.png"));

				app.Do("tap ic_play_arrow_white_48dp");
				Assert.True(app.Shows("10:15:05"));
				Assert.Contains("\"Entrance\"", app.Do("screen"));
			}
		}

		[Fact]
		public void J25AnOperatorMutesTheCameraForEachTimeAndUnmutesIt()
		{
			using (var app = new HostedApp(@operator))
			{
				OpenLoudSound(app);
				app.Do("tap ic_menu_white_48dp");
				Assert.True(app.Shows("Do Not Disturb"));
				app.Do("tap Do Not Disturb");
				Assert.True(app.Shows("'Do Not Disturb' disabled"));

				// The header's indicator and the time the sheet names come from the camera as the server gives it back.
				foreach (var (option, minutes) in new[] { ("15 minutes", 15), ("2 hours", 120), ("1 hour", 60) })
				{
					// The order 15, 120, then 60 minutes checks that a later, shorter choice sets
					// the end time anew rather than keeping the longer one.
					app.Do("tap " + option);
					Assert.True(app.Hides(option));
					Assert.True(app.Shows(Indicator));
					app.Do("tap " + Indicator.Trim('"'));
					Assert.True(app.Shows("enabled to"));
					// For "2 hours" the sheet's time must fall within 2 minutes of now plus 120
					// minutes, which leaves room for the steps' own delay.
					Assert.InRange((MutedUntil(app.Do("screen")) - DateTimeOffset.Now.AddMinutes(minutes)).TotalMinutes, -2, 2);
				}
				app.Do("tap Disable");
				Assert.True(app.Hides("Disable"));
				Assert.True(app.Hides(Indicator));
			}
		}

		[Fact]
		public void J25NoOneButAnAdminOrAnOperatorIsOfferedDoNotDisturb()
		{
			using (var app = new HostedApp(viewer))
			{
				OpenLoudSound(app);
				app.Do("tap ic_menu_white_48dp");
				Assert.True(app.Shows("Save frame to gallery"));
				app.Still();
				// Still lets the menu finish sliding in, so a missing item is not just one not yet
				// drawn.
				Assert.DoesNotContain("Do Not Disturb", app.Do("screen"));
			}
		}

		/// <summary>
		/// Opens Main Street shop's "Loud sound" event of the Cash desk camera.
		/// </summary>
		static void OpenLoudSound(HostedApp app)
		{
			Assert.True(app.Shows("Main Street shop"));
			app.Do("tap Main Street shop");
			Assert.True(app.Shows("Loud sound"));
			app.Do("tap Loud sound");
			Assert.True(app.Shows("days ago"));
			app.Still();
		}

		/// <summary>
		/// The time in the open sheet's "'Do Not Disturb' enabled to" line.
		/// </summary>
		static DateTimeOffset MutedUntil(string screen)
		{
			// The time is the text from after "enabled to" and its line break up to the next
			// quote, read with the invariant culture.
			var start = screen.IndexOf("enabled to\n") + "enabled to\n".Length;
			return DateTimeOffset.ParseExact(screen.Substring(start, screen.IndexOf('"', start) - start), "ddd dd MMM yyyy HH:mm:ss K", CultureInfo.InvariantCulture);
		}
	}
}
