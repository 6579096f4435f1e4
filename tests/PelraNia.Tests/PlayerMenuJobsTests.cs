using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// The player's filter panel (J15), stream choice (J17), PTZ (J18), nearby cameras (J19) and
	/// frame saving and sharing (J20), from the app's start against the server stand-in. Entrance
	/// (Main Street shop) is the PTZ camera with two streams.
	/// </summary>
	public class PlayerMenuJobsTests : IClassFixture<Server2015>
	{
		readonly Server2015 server;

		public PlayerMenuJobsTests(Server2015 server)
		{
			this.server = server;
		}

		/// <summary>
		/// Entrance's Face matched event of 09:05 UTC (11:05 in the shop), played from 5 s before it.
		/// </summary>
		static void OpenEntranceAtTheEvent(HostedApp app)
		{
			Assert.True(app.Shows("Main Street shop"));
			app.Do("tap Main Street shop");
			Assert.True(app.Shows(" 02 Jun, 11:05, +02"));
			app.Do("tap  02 Jun, 11:05, +02");
			Assert.True(app.Shows("02 Jun,11:05:00,+02"));
			app.Do("tap ic_play_arrow_white_48dp");
			Assert.True(app.Shows("02 Jun,11:04:5"));
		}

		/// <summary>
		/// Taps the side menu's item once the menu has slid in from the right (its first item to x 420).
		/// A menu still sliding out would take the tap on its button: that one is waited out first.
		/// </summary>
		static void SideMenu(HostedApp app, string item)
		{
			Assert.True(app.Hides("\"Save frame to gallery\""));
			Assert.Equal("", app.Do("tap ic_menu_white_48dp"));
			Assert.True(SlidTo(app, "\"Save frame to gallery\"", 420, 70));
			Assert.Equal("", app.Do("tap " + item));
		}

		/// <summary>
		/// Waits until the view whose screen line ends so (its text or picture) is within 20 px of (x, y).
		/// A slide may stop a few px short: GGAnimation ends with its time, at whatever frame it has reached.
		/// </summary>
		static bool SlidTo(HostedApp app, string ending, int x, int y)
		{
			return app.Until("screen", screen =>
			{
				var line = screen.Split('\n').LastOrDefault(it => it.EndsWith(" " + ending));
				var at = line?.Trim().Split(' ')[1].Split(',').Select(int.Parse).ToArray();
				return at != null && Math.Abs(at[0] - x) <= 20 && Math.Abs(at[1] - y) <= 20;
			});
		}

		/// <summary>
		/// The colour the timeline draws at a point, once it is the expected one (markers load after the screen).
		/// </summary>
		static bool Drawn(HostedApp app, int x, int y, string color)
		{
			return app.Until("frame " + x + " " + y + " 1 1", it => it.EndsWith("; " + color + " 1\n"));
		}

		[Fact]
		public void J15TheFilterPanelChangesTheTimelinesMarkersAndSearchInRegionOpensTheDrawRegionScreen()
		{
			using (var app = new HostedApp(server))
			{
				// The timeline (its last 220 px) spans 30 min around 11:04:55: the Motion event of
				// 11:06 (level Normal) is a green bar at x 386-398, Face matched of 11:05 (Critical) red at 364.
				OpenEntranceAtTheEvent(app);
				Assert.True(Drawn(app, 392, 1174, "#5cb85c"));
				Assert.True(Drawn(app, 364, 1174, "#d9534f"));

				SideMenu(app, "Filter");
				Assert.True(app.Shows("EVENT FILTER"));
				app.Do("tap Critical");
				Assert.True(app.Shows("\"ic_check_white_48dp\""));
				app.Do("tap Apply");
				Assert.True(Drawn(app, 392, 1174, "#dedede"));
				Assert.True(Drawn(app, 364, 1174, "#d9534f"));

				SideMenu(app, "Filter");
				Assert.True(app.Shows("All types"));
				app.Do("tap All types");
				Assert.True(app.Shows("Search in region"));
				app.Still();
				app.Do("tap Search in region");
				Assert.True(app.Shows("ic_camera_alt_white_48dp"));
				app.Still();
				app.Do("tap ic_camera_alt_white_48dp");
				Assert.True(app.Shows("\"tool_rectangle\""));
				Assert.Contains("\"tool_line\"", app.Do("screen"));
			}
		}

		/// <summary>
		/// The side menu's Resolution: the streams as "WxH" in a sheet sliding up (its last row to
		/// y 1088); the one whose radio is on.
		/// </summary>
		static string TickedStream(HostedApp app)
		{
			SideMenu(app, "Resolution");
			Assert.True(SlidTo(app, "\"320x240\"", 136, 1088));
			var lines = app.Do("screen").Split('\n');
			Assert.Contains(lines, it => it.EndsWith(" \"1280x720\""));
			Assert.Contains(lines, it => it.EndsWith(" \"320x240\""));
			var on = Array.FindIndex(lines, it => it.EndsWith("\"ic_radio_button_on_white_48dp\""));
			return lines.Skip(on).First(it => it.Contains("TextView")).Split('"')[1];
		}

		[Fact]
		public void J17TheBestResolutionSettingPicksTheLargestStreamAndTheChosenOneIsKeptForTheCamera()
		{
			using (var app = new HostedApp(server))
			{
				// The hub's side menu (top left), Settings.
				Assert.True(app.Shows("Main Street shop"));
				app.Do("tap 50 56");
				Assert.Equal("", app.Do("tap Settings"));
				Assert.True(app.Shows("Use best resolution by default"));
				app.Do("tap Use best resolution by default");
				app.Do("back");

				VideoJobsTests.OpenLiveEntrance(app);
				Assert.Equal("1280x720", TickedStream(app));
				// The sheet goes and the video starts again on that stream.
				app.Do("tap 320x240");
				Assert.True(app.Hides("\"320x240\""));
				Assert.True(app.Shows("ic_pause_white_48dp"));
				Assert.Equal("320x240", TickedStream(app));
				app.Do("quit");
				Assert.True(app.Exited);

				// The setting still asks for the largest, but the camera keeps the chosen one.
				using (var again = new HostedApp(server, app.DataDir))
				{
					VideoJobsTests.OpenLiveEntrance(again);
					Assert.Equal("320x240", TickedStream(again));
				}
			}
			// Without the setting, a camera not yet chosen for plays its smallest stream.
			using (var app = new HostedApp(server))
			{
				VideoJobsTests.OpenLiveEntrance(app);
				Assert.Equal("320x240", TickedStream(app));
			}
		}

		/// <summary>
		/// Entrance's PTZ position as the server stand-in keeps it, once it has taken that many commands;
		/// read with the token the app saved.
		/// </summary>
		JsonElement PtzPosition(HostedApp app, int commands)
		{
			var saved = File.ReadAllText(Path.Combine(app.DataDir, "shared_prefs", "SNServerCollection.json"));
			var token = JsonDocument.Parse(JsonDocument.Parse(saved).RootElement.GetProperty("All").GetString()).RootElement[0].GetProperty("AccessToken").GetString();
			using (var http = new HttpClient())
			{
				http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Token token=\"" + token + "\"");
				var until = DateTime.Now.AddSeconds(15);
				while (true)
				{
					var position = JsonDocument.Parse(http.GetStringAsync(server.Address + "/s7/cameras/11").Result).RootElement.GetProperty("ptz_position");
					if (position.ValueKind == JsonValueKind.Object && position.GetProperty("commands").GetInt32() >= commands || DateTime.Now > until)
						return position;
					Thread.Sleep(100);
				}
			}
		}

		[Fact]
		public void J18PtzCommandsOfThePtzCameraReachTheServerAndOtherCamerasHaveNoPtz()
		{
			using (var app = new HostedApp(server))
			{
				VideoJobsTests.OpenLiveEntrance(app);
				app.Do("tap icon_ptz_off");
				Assert.True(app.Shows("\"ic_home_white_48dp\""));
				// The PTZ overlay covers the picture once the live video plays again.
				Assert.True(app.Shows("CustomView 0,0 720x1232"));

				// The 320x240 video fills the width: a tap at (540, 400) is 3/4 across, 1/10 down it.
				app.Do("tap 540 400");
				var position = PtzPosition(app, 1);
				Assert.Equal("center_point", position.GetProperty("last").GetString());
				Assert.Equal(0.75, position.GetProperty("x").GetDouble());
				Assert.Equal(0.1, position.GetProperty("y").GetDouble());

				app.Do("pinch 360 600 2");
				Assert.Equal(1.15, PtzPosition(app, 2).GetProperty("zoom").GetDouble());
				app.Do("pinch 360 600 0.5");
				position = PtzPosition(app, 3);
				Assert.Equal("zoom", position.GetProperty("last").GetString());
				Assert.Equal(1, position.GetProperty("zoom").GetDouble());

				app.Do("tap ic_home_white_48dp");
				position = PtzPosition(app, 4);
				Assert.Equal("go_home_pos", position.GetProperty("last").GetString());
				Assert.Equal(0.5, position.GetProperty("x").GetDouble());

				app.Do("tap icon_ptz_on");
				Assert.True(app.Shows("\"icon_ptz_off\""));
				Assert.DoesNotContain("ic_home_white_48dp", app.Do("screen"));

				// Cash desk, the shop's other camera (its tile the first), has none.
				app.Do("back");
				Assert.True(app.Shows("Cash desk"));
				app.Do("tap 185 787");
				Assert.True(app.Shows("\"icon_ptz_not_available\""));
				Assert.Contains("\"Cash desk\"", app.Do("screen"));
			}
		}

		[Fact]
		public void J19ANearbyCameraOpensAtTheSameMomentAndALoneCameraHasNone()
		{
			using (var app = new HostedApp(server))
			{
				// Cash desk recorded at 11:04:55 too: its snapshot then is the strip's one tile.
				OpenEntranceAtTheEvent(app);
				app.Do("tap ic_expand_more_white_48dp");
				Assert.True(SlidTo(app, "194x194 image 240x240", 3, 115));
				Assert.DoesNotContain("No nearby cameras", app.Do("screen"));
				app.Do("tap 100 212");
				Assert.True(app.Shows("\"Cash desk\""));
				Assert.True(app.Shows("02 Jun,11:04:5"));

				// Back to the event, the shop and its organisation: Lobby is the only camera of Head office.
				app.Do("back");
				Assert.True(app.Shows("02 Jun,11:05:00,+02"));
				app.Do("back");
				Assert.True(app.Shows("Cash desk"));
				app.Do("back");
				Assert.True(app.Shows("Head office"));
				app.Do("tap Head office");
				Assert.True(app.Shows("Lobby"));
				Assert.Equal("", app.Do("tap  LIVE"));
				Assert.True(app.Shows("ic_expand_more_white_48dp"));
				app.Do("tap ic_expand_more_white_48dp");
				Assert.True(app.Shows("No nearby cameras"));
			}
		}

		/// <summary>
		/// The last activity the app started, once it has started that many (a share fetches its frame first).
		/// </summary>
		static string Started(HostedApp app, int count)
		{
			string[] started = null;
			app.Until("started", it => (started = it.Trim().Split('\n')).Length >= count);
			Assert.Equal(count, started.Length);
			Assert.StartsWith("android.intent.action.CHOOSER ", started[count - 1]);
			return started[count - 1];
		}

		[Fact]
		public void J20TheFrameIsSavedToTheGalleryAndSharedAsAFrameALinkAndByEmail()
		{
			using (var app = new HostedApp(server))
			{
				VideoJobsTests.OpenLiveEntrance(app);
				SideMenu(app, "Save frame to gallery");
				Assert.True(app.Shows("Dialog:  | Operation complete"));
				Assert.Equal("content://media/external/images/media/1 Entrance / Main Street shop / North Stores", app.Do("media").Trim());
				// It paused the video first.
				Assert.Contains("\"ic_play_arrow_white_48dp\"", app.Do("screen"));
				app.Do("answer no");

				SideMenu(app, "Share frame");
				var frame = Started(app, 1);
				Assert.Contains("act=android.intent.action.SEND dat= typ=image/png", frame);
				Assert.Contains(" content://", frame);
				Assert.EndsWith(" Main Street shop Entrance.png", frame);

				SideMenu(app, "Share link");
				Assert.Contains("act=android.intent.action.SEND dat= typ=text/plain", Started(app, 2));

				SideMenu(app, "Share by email");
				var email = Started(app, 3);
				Assert.Contains("act=android.intent.action.SENDTO dat=mailto:", email);
				// Handed over from the app's cache through its file provider, as the frame is.
				Assert.Contains(" content://", email);
				Assert.EndsWith(" Main Street shop Entrance.png", email);
			}
		}
	}
}
