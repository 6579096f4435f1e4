using System;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// Live video (J13), recorded video on the timeline (J14) and zooming the picture (J16), from the
	/// app's start against the server stand-in. The player draws the video and the timeline with GL;
	/// the host's frame command reads them back.
	/// </summary>
	public class VideoJobsTests : IClassFixture<Server2015>
	{
		// The 4:3 video letterboxed in the 720x1232 player; the timeline takes the bottom 220 px.
		const string Picture = "in 0,346 720x540;";

		readonly Server2015 server;

		public VideoJobsTests(Server2015 server)
		{
			this.server = server;
		}

		[Fact]
		public void J13ALiveCameraShowsItsPictureTheTimeNowAndNoSoundAndAFailingOneItsError()
		{
			using (var app = new HostedApp(server))
			{
				OpenLiveEntrance(app);
				Assert.True(FrameShows(app, "0 0 720 1012", Picture));
				var screen = app.Do("screen");
				Assert.Contains("(now)\"", screen);
				Assert.Contains("\"ic_volume_off_white_48dp\"", screen);

				app.Do("back");
				Assert.True(app.Shows("\"Cash desk\""));
				app.Do("back");
				Assert.True(app.Shows("\"Warehouse\""));
				app.Do("tap Warehouse");
				// Yard is offline: the server answers its live link 404.
				Assert.True(app.Shows("\"Yard Offline\""));
				app.Do("tap  LIVE");
				Assert.True(app.Shows("\"Couldn't open source (-875574520, Server returned 404 Not Found)\""));
				screen = app.Do("screen");
				Assert.Contains("\"No video\"", screen);
				Assert.Contains("\"ic_play_arrow_white_48dp\"", screen);
			}
		}

		[Fact]
		public void J14AnEventPlaysFromTheArchiveWithItsMarkersAndATapOnTheRulerPlaysFromTheNextRecording()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("\"Main Street shop\""));
				app.Do("tap Main Street shop");
				Assert.True(app.Shows("\"Entrance\""));
				// The last Events button is Entrance's.
				app.Do("tap Events");
				Assert.True(app.Shows("\"Motion\""));
				app.Do("tap Motion");
				Assert.True(app.Shows("days ago"));
				app.Do("tap ic_play_arrow_white_48dp");
				// Played 5 s before the event (09:06:00Z, Berlin +02), the time the server gives for the archive link.
				Assert.True(app.Shows("\"02 Jun,11:05:5"));

				// The half hour around it: recorded throughout (light grey), with the markers of the events at
				// 09:05 (level 3, red) and 09:06 (level 0, green) and their two thumbnails above.
				Assert.True(FrameShows(app, "0 1012 720 120", "in 234,1019 246x113;"));
				var markers = app.Do("frame 0 1162 720 24");
				Assert.Contains("; #dedede ", markers);
				Assert.Contains(", #5cb85c ", markers);
				Assert.Contains(", #d9534f ", markers);

				// Fingers pinched together until they meet at one x: the timeline takes it without an error.
				Assert.DoesNotContain("error", app.Do("pinch 360 1180 0"));
				// A pinch widens it to 24 h: not recorded (grey) from 18:00Z the day before until 06:00Z.
				app.Do("pinch 360 1180 0.02");
				Assert.True(FrameShows(app, "0 1188 260 8", "; #808080 "));
				Assert.Contains("; #dedede ", app.Do("frame 280 1188 440 8"));
				// A tap in the gap plays from the next recording's start.
				app.Do("tap 100 1210");
				Assert.True(app.Shows("\"02 Jun,08:00:0"));

				// The pause button comes back once the new link plays.
				Assert.True(app.Shows("\"ic_pause_white_48dp\""));
				app.Do("tap ic_pause_white_48dp");
				Assert.True(app.Shows("\"ic_play_arrow_white_48dp\""));
				var paused = Time(app);
				Thread.Sleep(1500);
				Assert.Equal(paused, Time(app));
				app.Do("tap ic_play_arrow_white_48dp");
				Assert.True(app.Shows("\"ic_pause_white_48dp\""));
				var until = DateTime.Now.AddSeconds(15);
				string played;
				while ((played = Time(app)) == paused && DateTime.Now < until)
					Thread.Sleep(200);
				Assert.StartsWith("02 Jun,08:00:", played);
				Assert.True(string.CompareOrdinal(played, paused) > 0);
			}
		}

		[Fact]
		public void J16APinchZoomsThePictureADragPansItAndTheCloseZoomControlResetsIt()
		{
			using (var app = new HostedApp(server))
			{
				OpenLiveEntrance(app);
				// Paused, the picture holds still.
				app.Do("tap ic_pause_white_48dp");
				Assert.True(app.Shows("\"ic_play_arrow_white_48dp\""));
				Assert.True(FrameShows(app, "0 0 720 1012", Picture));

				app.Do("tap 360 600");
				Assert.True(app.Shows("\"ic_fullscreen_white_48pt_2x\""));
				Assert.DoesNotContain("\"Entrance\"", app.Do("screen"));
				app.Do("pinch 360 600 2");
				// At most twice the video's own size (320x240): 1280x960.
				Assert.True(FrameShows(app, "", "in 0,136 720x960;"));
				var line = app.Do("frame 0 400 720 1");
				app.Do("drag 300 600 500 600");
				Assert.NotEqual(line, app.Do("frame 0 400 720 1"));

				app.Do("tap ic_fullscreen_white_48pt_2x");
				Assert.True(FrameShows(app, "0 0 720 1012", Picture));
				Assert.True(app.Shows("\"Entrance\""));
			}
		}

		internal static void OpenLiveEntrance(HostedApp app)
		{
			Assert.True(app.Shows("\"Main Street shop\""));
			app.Do("tap Main Street shop");
			Assert.True(app.Shows("\"Entrance\""));
			// The last tile is Entrance's.
			app.Do("tap  LIVE");
			Assert.True(app.Shows("\"ic_pause_white_48dp\""));
			Assert.Contains("TextView 100,0 420x112 \"Entrance\"", app.Do("screen"));
		}

		/// <summary>
		/// Waits up to 15 s until the host's frame command for the region shows the text.
		/// </summary>
		static bool FrameShows(HostedApp app, string region, string text)
		{
			return app.Until("frame " + region, it => it.Contains(text));
		}

		/// <summary>
		/// The player's time label without its zone and age: "02 Jun,08:00:03".
		/// </summary>
		static string Time(HostedApp app)
		{
			return Regex.Match(app.Do("screen"), "\"(\\d\\d \\w+,\\d\\d:\\d\\d:\\d\\d),").Groups[1].Value;
		}
	}
}
