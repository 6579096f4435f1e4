using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// J3 a push message opens its event, J4 deep links open a camera's video or sign in.
	/// </summary>
	public class PushLinkJobsTests : IClassFixture<Server2015Https>
	{
		readonly Server2015Https server;

		public PushLinkJobsTests(Server2015Https server)
		{
			this.server = server;
		}

		[Fact]
		public void J3APushOpensItsEventOrTheListOfARecentBurstAndAnUnknownLocationUnsubscribes()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				var saved = SavedServer(app);
				var serverId = "source_notification_id=" + saved.GetProperty("ServerId").GetString();

				// The only event of its level in the 15 minutes before it: that event.
				PushAndOpen(app, "Cash-desk", serverId + " location_id=101 channel_id=12 event_id=1008");
				Assert.True(app.Shows("Loud sound"));
				Assert.Contains("\"Cash desk\"", app.Do("screen"));
				app.Do("back");

				// Three of Parking's level in the 15 minutes before it: the location's events up to it.
				Assert.True(app.Shows("Main Street shop"));
				PushAndOpen(app, "Barrier", serverId + " location_id=202 channel_id=22 event_id=1022");
				Assert.True(app.Shows("NY 5120, NY: Plate detected"));
				var list = app.Do("screen");
				Assert.Contains("\"Parking\"", list);
				Assert.Contains("\"NY 6060, NY: Plate detected\"", list);
				app.Do("back");

				// A location that no saved server has: the message's unsubscribe link is called.
				Assert.True(app.Shows("Main Street shop"));
				using (var http = new HttpClient())
				{
					http.DefaultRequestHeaders.Add("Authorization", "Token token=\"" + saved.GetProperty("AccessToken").GetString() + "\"");
					var subscription = http.PostAsync(server.Address + "/s7/mobile/me/subscriptions", new StringContent("{\"location_id\":\"202\"}", Encoding.UTF8, "application/json")).Result;
					var unsubscribe = JsonDocument.Parse(subscription.Content.ReadAsStringAsync().Result).RootElement.GetProperty("unsubscribe_url").GetString();
					PushAndOpen(app, "Gone", serverId + " location_id=999 channel_id=22 event_id=1018 unsubscribe_url=" + unsubscribe);
					Assert.True(app.Shows("Event loading failed"));
					Assert.Equal("[]", http.GetStringAsync(server.Address + "/s7/mobile/me/subscriptions").Result);
				}
				app.Do("answer no");
				Assert.True(app.Shows("Main Street shop"));
			}
		}

		[Fact]
		public void J4VideoLinksInEachFormOpenTheirCameraFiveSecondsBeforeAndOnlyOnASavedServer()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				// The player shows the time in the location's zone: Berlin +02 for 101 and 102, Yekaterinburg +05 for 201.
				foreach (var (link, camera, time) in new[] {
					("vamobile://openvideo/?server=127.0.0.1&zone=101&channel=11&time=2025-06-02T08%3A15%3A10Z", "Entrance", "10:15:05"),
					("atlasvamobile://openvideo/?server=127.0.0.1&zone=101&channel=12&time=2025-06-02T09%3A00%3A00Z", "Cash desk", "10:59:55"),
					("http://push.vendor-two.example/?url=" + Uri.EscapeDataString("vamobile://openvideo/?server=127.0.0.1&zone=102&channel=13&time=2025-06-02T10%3A00%3A00Z"), "Gate", "11:59:55"),
					("http://push-service.vendor-one.example/deeplink/" + Base64("ov/127.0.0.1&201&21&1748857500"), "Lobby", "14:44:55"),
					("http://push-service.vendor-one.example/deeplink/" + Base64("127.0.0.1&101&11&1748856600"), "Entrance", "11:29:55") })
				{
					Assert.Equal("opened", app.Do("link " + link).Trim());
					Assert.True(app.Shows(time), link);
					Assert.Contains("\"" + camera + "\"", app.Do("screen"));
					app.Do("back");
					Assert.True(app.Shows("Main Street shop"));
				}

				app.Do("link vamobile://openvideo/?server=other.example&zone=101&channel=11&time=2025-06-02T08%3A15%3A10Z");
				Assert.True(app.Shows("Access is limited"));
				app.Do("answer no");
				Assert.True(app.Shows("Main Street shop"));
			}
		}

		[Fact]
		public void J4SignInLinksInEachFormFillTheFormAndSignIn()
		{
			// No demo config: the app starts with no server saved.
			using (var app = new HostedApp(server, null, "--server", "http://127.0.0.1:1"))
			{
				Assert.True(app.Shows("Add Server"));
				var signIn = "server=" + Uri.EscapeDataString(server.HttpsHost) + "&username=demo&password=demo-pass";
				app.Do("link vamobile://signin/?" + signIn);
				Assert.True(app.Shows("Main Street shop"));

				// The other forms fill the form alike; the server is saved by now.
				foreach (var link in new[] {
					"http://push.vendor-two.example/?url=" + Uri.EscapeDataString("vamobile://signin/?" + signIn),
					"http://push-service.vendor-one.example/deeplink/" + Base64("si/" + Uri.EscapeDataString(server.HttpsHost) + "&demo&demo-pass") })
				{
					app.Do("link " + link);
					Assert.True(app.Shows("Server already added"), link);
					var form = app.Do("screen");
					Assert.Contains("field 0 \"" + server.HttpsHost + "\"", form);
					Assert.Contains("field 1 \"demo\"", form);
					Assert.Contains("field 2 \"demo-pass\"", form);
					app.Do("back");
					Assert.True(app.Shows("Main Street shop"));
				}
			}
		}

		[Fact]
		public void J4ASignInLinkTheAppBuildsGoesByHttpsAndReadsBack()
		{
			var link = new PelraNia.Models.SNDeeplink.SingInPayload(server.HttpsHost, "demo", "demo-pass").ToHttpLink();

			Assert.StartsWith("https://", link);
			PelraNia.Models.SNDeeplink.FromAnyLink(new Uri(link)).Match(it => Assert.Fail(link),
				it => Assert.Equal((server.HttpsHost, "demo", "demo-pass"), (it.ServerHost, it.Username, it.Password)));
		}

		/// <summary>
		/// Delivers a push message with that title, checks its notification and opens it.
		/// </summary>
		static void PushAndOpen(HostedApp app, string title, string data)
		{
			app.Do("push __notification_title=" + title + " " + data);
			var shown = app.Do("notifications").Split('\n', StringSplitOptions.RemoveEmptyEntries);
			Assert.StartsWith(shown.Length - 1 + ": " + title + " | ", shown.Last());
			app.Do("open " + (shown.Length - 1));
		}

		/// <summary>
		/// The id and token that the app keeps for its one server, which the server knows too.
		/// </summary>
		static JsonElement SavedServer(HostedApp app)
		{
			var prefs = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.DataDir, "shared_prefs", "SNServerCollection.json")));
			return JsonDocument.Parse(prefs.RootElement.GetProperty("All").GetString()).RootElement[0];
		}

		static string Base64(string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}
	}
}
