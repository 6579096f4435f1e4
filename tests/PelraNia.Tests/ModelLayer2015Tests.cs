/*
 * Runs the 2015 server model end to end against the shared Server2015 fixture, which xUnit hands
 * to each test of the "Server2015" collection through the constructor. Most tests start with
 * SignInAsync, which builds a server with SNFactory2015, registers it and loads its whole tree.
 * The Zone and Channel helpers then pick items out of that tree by id. Tests act through zones,
 * channels, streams, plans and PTZ and assert on what the fixture's server answers. The websocket
 * test works differently: it runs its own TcpListener and writes the raw handshake bytes itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using TORVITRO;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// The 2015 API through the factory and what SNServer2015 creates, against the server stand-in.
	/// </summary>
	[Collection("Server2015")]
	public class ModelLayer2015Tests
	{
		/// <summary>
		/// Every test in the collection shares this fixture. The tests that change state on it
		/// (arming, push subscriptions, mute) put that state back before they end.
		/// </summary>
		readonly Server2015 stand;

		public ModelLayer2015Tests(Server2015 stand)
		{
			this.stand = stand;
		}

		/// <summary>
		/// Update is called with all four flags before returning, because the Zone and Channel
		/// helpers search server.Organizations and expect it to be filled. Each call opens a
		/// separate session with its own AccessToken, which lets the websocket test run two
		/// sessions at once.
		/// </summary>
		async Task<ISNServer> SignInAsync()
		{
			var server = new SNFactory2015().NewServer(stand.Address, ServerStandIn.User, null, null);
			await server.RegisterAsync(ServerStandIn.Password);
			await server.Update(true, true, true, true);
			return server;
		}

		/// <summary>
		/// Single throws when no zone, or more than one, has the id, so a wrong id fails the test
		/// at this point instead of acting on another location.
		/// </summary>
		static ISNZone Zone(ISNServer server, string id)
		{
			return server.Organizations.SelectMany(it => it.Zones).Single(it => it.Id == id);
		}

		/// <summary>
		/// Does the same as Zone, but across the channels of every zone.
		/// </summary>
		static ISNChannel Channel(ISNServer server, string id)
		{
			return server.Organizations.SelectMany(it => it.Zones).SelectMany(it => it.Channels).Single(it => it.Id == id);
		}

		[Fact]
		public async Task SignInLoadsTheAccountAndSignOutEndsIt()
		{
			// The version query needs only the address, so it runs before any sign-in.
			Assert.Equal(SNRestApi.Versions.Api2015_S7_1_0, await SNRestApi.GetVersion(stand.Address));
			var server = await SignInAsync();

			Assert.True(server.IsAutorized);
			// OrderBy makes the comparison independent of the order in which the server lists
			// items.
			Assert.Equal(new[] { "North Stores", "South Office" }, server.Organizations.Select(it => it.Name).OrderBy(it => it));
			Assert.Equal(new[] { "101", "102", "201", "202" }, server.Organizations.SelectMany(it => it.Zones).Select(it => it.Id).OrderBy(it => it));
			Assert.Equal(new[] { "Cash desk", "Entrance" }, Zone(server, "101").Channels.Select(it => it.Name).OrderBy(it => it));
			Assert.Equal("admin", await server.GetUserRoleAsync());

			await server.Unregister();
			Assert.False(server.IsAutorized);
		}

		[Fact]
		public async Task AWrongPasswordIsRefused()
		{
			var server = new SNFactory2015().NewServer(stand.Address, ServerStandIn.User, null, null);

			// ThrowsAnyAsync accepts any exception type. The test passes as long as FindException
			// finds an SNUnauthorizedException in what was thrown, whatever type wraps it.
			var error = await Assert.ThrowsAnyAsync<Exception>(() => server.RegisterAsync("wrong"));

			Assert.NotNull(error.FindException<SNUnauthorizedException>());
			Assert.False(server.IsAutorized);
		}

		[Fact]
		public async Task AnUnauthorizedAnswerDropsTheToken()
		{
			var server = await SignInAsync();
			// The server does not know this token, so the next request is answered as
			// unauthorized. The model is expected to clear AccessToken when that happens.
			server.AccessToken = "stale";

			await Assert.ThrowsAnyAsync<Exception>(() => server.Organizations.UpdateAsync());

			Assert.Null(server.AccessToken);
		}

		[Fact]
		public async Task AFailedRoleRequestGivesNoRoleAndTheNextCallAsksAgain()
		{
			var server = await SignInAsync();
			var token = server.AccessToken;
			server.AccessToken = "stale";

			// With the stale token the role request fails, and GetUserRoleAsync returns null
			// instead of throwing. Putting the real token back then yields "admin", which shows
			// the null was not kept and the next call asks the server again.
			Assert.Null(await server.GetUserRoleAsync());
			server.AccessToken = token;
			Assert.Equal("admin", await server.GetUserRoleAsync());
		}

		[Fact]
		public async Task ACancelledRequestIsNotSent()
		{
			var server = await SignInAsync();
			// A separate SNRestApi is bound to the signed-in server. The token passed below is
			// already cancelled, so the call must end in OperationCanceledException.
			var rest = new SNRestApi();
			rest.SetServer(server);

			var error = await Assert.ThrowsAnyAsync<Exception>(() => rest.GetRequestAsync("/s7/users/me", new CancellationToken(true)));

			Assert.NotNull(error.FindException<OperationCanceledException>());
		}

		[Fact]
		public async Task ArmAndDisarmReachTheOtherSessionsThroughTheWebsocket()
		{
			// The watcher only listens for location states through StartLocationsState, while the
			// actor changes them over REST. The watcher's zone can therefore learn of each change
			// only from websocket pushes.
			var watcher = await SignInAsync();
			var armedStates = new List<bool>();
			var zone = Zone(watcher, "101");
			// The expected list starts with false before either toggle, so Observe is shown to
			// emit the current state on subscribing. The lock is there because pushes may arrive
			// on another thread.
			zone.Observe().Subscribe(it => { lock (armedStates) armedStates.Add(it.SecurityEnabled); });
			var cts = new CancellationTokenSource();
			watcher.StartLocationsState(cts.Token);
			var actor = await SignInAsync();
			// The incident count is taken first, so the later check stays relative to whatever
			// earlier tests left on the server.
			var incidents = (await Zone(actor, "101").GetIncidentsAsync()).Length;

			await Zone(actor, "101").ToggleSecurityAsync();
			// Until gives up quietly after about 10 s. A push that never arrives therefore shows
			// up in the asserts below, not here.
			await Until(() => zone.SecurityEnabled);
			await Zone(actor, "101").ToggleSecurityAsync();
			await Until(() => !zone.SecurityEnabled);
			cts.Cancel();

			Assert.Equal(new[] { false, true, false }, armedStates);
			// Each toggle adds one incident, so arming and disarming adds 2.
			Assert.Equal(incidents + 2, (await Zone(actor, "101").GetIncidentsAsync()).Length);
			// The first incident is the newest one, which is the second toggle, the disarm.
			Assert.True((await Zone(actor, "101").GetIncidentsAsync()).First().IsLocationDisarmedType);
		}

		[Fact]
		public async Task ARestoredServerIsSetUpBeforeItsRoleItsChangesAndItsLocationStates()
		{
			var signedIn = await SignInAsync();
			// Each call builds a new SNServerWrapper from the address, user, server id and token
			// alone, without Update. Each check below therefore runs on an instance that nothing
			// else has set up.
			Func<SNServerWrapper> restore = () => new SNServerWrapper(stand.Address, ServerStandIn.User, signedIn.ServerId, signedIn.AccessToken);

			Assert.Equal("admin", await restore().GetUserRoleAsync());
			Assert.Equal(signedIn.AccessToken, (await restore().Observe().FirstAsync()).AccessToken);
			var cts = new CancellationTokenSource();
			// No assert follows this call: the test passes if starting location states on a bare
			// restored wrapper does not throw.
			restore().StartLocationsState(cts.Token);
			cts.Cancel();
		}

		[Fact]
		public async Task TheWebsocketAnswersAnEmptyPingAndConnectsAgainAfterAShortHandshake()
		{
			// Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
			// socket's URI.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var messages = new List<string>();
			var socket = new SNWebSocket("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/s7/ws/main");
			socket.ObserveMessages().Subscribe(it => { lock (messages) messages.Add(it); });
			// The 30 s timeout stops the socket even if the test fails before the explicit Cancel.
			var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
			// Start keeps running until the token is cancelled, so its task is not awaited.
			_ = socket.Start(cts.Token);

			// The first answer ends inside its headers; the socket connects again 5 s later.
			using (var first = await listener.AcceptTcpClientAsync())
				await Answer(first, Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n"));
			// The 10 s limit covers the socket's 5 s wait before reconnecting, with some margin.
			using (var second = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10)))
			{
				// An empty ping, then the text "hi".
				await Answer(second, Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n\r\n").Concat(new byte[] { 0x89, 0, 0x81, 2, (byte)'h', (byte)'i' }).ToArray());
				await Until(() => { lock (messages) return messages.Contains("hi"); });
				cts.Cancel();
			}
			listener.Stop();

			// Only "hi" is expected, so the ping must not produce a message of its own.
			Assert.Equal(new[] { "hi" }, messages);
		}

		/// <summary>
		/// Reads the websocket's upgrade request, up to its blank line, and writes the answer.
		/// </summary>
		static async Task Answer(TcpClient client, byte[] answer)
		{
			// Collects the request one byte at a time until the text ends with "\n\n". Its content
			// is never checked.
			var request = "";
			while (!request.EndsWith("\n\n"))
				request += (char)client.GetStream().ReadByte();
			await client.GetStream().WriteAsync(answer);
		}

		static async Task Until(Func<bool> condition)
		{
			// Tries at most 100 times, 100 ms apart, which is about 10 s. It returns without
			// failing if the condition never holds.
			for (var i = 0; i < 100 && !condition(); i++)
				await Task.Delay(100);
		}

		[Fact]
		public async Task PushSubscriptionsFollowTheLocation()
		{
			var server = await SignInAsync();
			var zone = Zone(server, "102");

			await zone.Subscribe();
			Assert.True(zone.IsPushNotificationsEnabled);
			await server.Subscriptions.UpdateAsync();
			// The flag is still set after the subscription list is read back from the server. This
			// shows it follows the server's list, not only the local Subscribe call.
			Assert.True(zone.IsPushNotificationsEnabled);

			await zone.Unsubscribe();
			await server.Subscriptions.UpdateAsync();
			Assert.False(zone.IsPushNotificationsEnabled);
		}

		[Fact]
		public async Task EventsAreFilteredAndPaged()
		{
			var server = await SignInAsync();
			var zone = Zone(server, "101");
			// The page size is 2, so the first update returns only the two newest events that
			// match the three topics.
			var events = zone.GetEvents(new SNEventFilter(2, zone) { Topics = new List<string> { "FaceInList", "FaceDetected", "MotionAlarm" } });

			await events.UpdateAsync();
			Assert.Equal(new[] { "1004", "1002" }, events.Select(it => it.Id));
			// LoadNext returns true when the next page brought events. Here the single event left
			// is 1001, and the call after it finds nothing more.
			Assert.True(await events.LoadNext(5));
			Assert.Equal(new[] { "1004", "1002", "1001" }, events.Select(it => it.Id));
			Assert.False(await events.LoadNext(5));

			// Event 1003 was not returned by the topic query above; it is the only event found by
			// a critical-priority query.
			var critical = zone.GetEvents(new SNEventFilter(10, zone) { Priority = new List<SNEventFilter.PriorityTypes> { SNEventFilter.PriorityTypes.Critical } });
			await critical.UpdateAsync();
			Assert.Equal(new[] { "1003" }, critical.Select(it => it.Id));
		}

		[Fact]
		public async Task AnEventComesWithItsSnapshotAndTheCamerasAroundIt()
		{
			var server = await SignInAsync();
			var channel = Channel(server, "11");

			var @event = await channel.GetEventAsync("1001");
			var context = await channel.GetContextCamerasAsync(@event.StartTime);

			Assert.Equal(new DateTime(2025, 6, 2, 8, 15, 10, DateTimeKind.Utc), @event.StartTime.ToUniversalTime());
			Assert.Contains("Anna Berg", @event.Name);
			// Only the snapshot's first four bytes are compared.
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await @event.GetSnapshotAsync()).Take(4));
			// Only camera 12 is returned as context around channel 11's event.
			Assert.Equal(new[] { "12" }, context.Select(it => it.Item1.Id));
		}

		[Fact]
		public async Task PlansPlaceTheCameras()
		{
			var server = await SignInAsync();

			var plan = (await Zone(server, "101").GetPlans()).Single();
			var lobby = (await Zone(server, "201").GetPlans()).Single();

			Assert.Equal(new[] { "11", "12" }, plan.Items.Select(it => it.Channel.Id));
			Assert.Equal(90, plan.Items[0].Angle);
			// The plan's Stairs camera is none of the location's: kept, without a channel.
			Assert.Equal(new[] { "21", null }, lobby.Items.Select(it => it.Channel?.Id));
			// The last argument is a precision of three decimal places.
			Assert.Equal(0.7f, lobby.Items[0].X, 3);
			Assert.Equal(0.8f, lobby.Items[0].Y, 3);
			Assert.NotEmpty(await plan.DownloadImageAsync());
		}

		[Fact]
		public async Task PtzMovesOnlyTheCameraThatHasItAndBypassIsKept()
		{
			var server = await SignInAsync();
			// Channel 11 returns a PTZ controller; channel 12 returns null, as checked below.
			var ptz = Channel(server, "11").GetPtz();

			await ptz.CenterPoint(0.5f, 0.5f);
			await ptz.Zoom(2);
			await ptz.ZoomRect(0.1f, 0.1f, 0.4f, 0.4f);
			await ptz.GoHome();
			var until = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			await Channel(server, "12").SetMuteUntilAsync(until);
			// The channels are reloaded so that MuteUntil shows the value read back from the
			// server, not the one just sent.
			await Zone(server, "101").Channels.UpdateAsync();

			Assert.Null(Channel(server, "12").GetPtz());
			Assert.Equal(until, (await Channel(server, "12").MuteUntil.FirstAsync()).Value.ToUniversalTime());
			// Passing null clears the mute, and after a reload MuteUntil emits null.
			await Channel(server, "12").SetMuteUntilAsync(null);
			await Zone(server, "101").Channels.UpdateAsync();
			Assert.Null(await Channel(server, "12").MuteUntil.FirstAsync());
		}

		[Fact]
		public async Task RecordedPeriodsAndTheStreamsLinks()
		{
			var server = await SignInAsync();
			var stream = Channel(server, "11").GetStreams().First();

			var periods = await stream.GetTimelineAsync();
			var archive = await stream.GetRtmpArchiveUri(new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc));

			Assert.Equal(2, periods.Length);
			Assert.Equal(new DateTime(2025, 6, 1, 18, 0, 0, DateTimeKind.Utc), periods[0].End.ToUniversalTime());
			// The second period ends within five minutes of now, so it is a recording that is
			// still running.
			Assert.True(periods[1].End > DateTime.UtcNow.AddMinutes(-5));
			Assert.StartsWith(stand.Address, stream.GetRtmpLiveUri());
			Assert.Contains("archive", archive);
		}

		[Fact]
		public async Task ThePlaybackStartQueryEndsWhenItsTokenIsCancelled()
		{
			var server = await SignInAsync();

			// The token is already cancelled. The 5 s Task.Delay keeps the test from hanging if
			// the query never ends.
			var since = Channel(server, "11").GetStreams().First().GetLiveWsPlaybackSince(new CancellationToken(true));
			await Task.WhenAny(since, Task.Delay(5000));

			Assert.True(since.IsCanceled);
		}

		[Fact]
		public async Task TrajectoriesAndAbandonedItemsBecomeEvents()
		{
			var server = await SignInAsync();
			var channel = Channel(server, "12");
			// The region is the whole frame: the corners of the unit square.
			var region = new[] { new[] { 0f, 0f }, new[] { 1f, 0f }, new[] { 1f, 1f }, new[] { 0f, 1f } };
			var since = new DateTime(2025, 6, 2, 0, 0, 0, DateTimeKind.Utc);

			var trajectories = channel.GetEvents(new SNEventFilter(10, null, channel) { TrajectoriesRegion = region, PassToFuture = true, Since = since });
			var abandoned = channel.GetEvents(new SNEventFilter(10, null, channel) { AbandonedRegion = region, Until = since.AddDays(1) });
			await trajectories.UpdateAsync();
			await abandoned.UpdateAsync();

			Assert.NotEmpty(trajectories);
			// Abandoned items come back newest first, and both start before the Until bound of one
			// day past since.
			Assert.Equal(new[] { new DateTime(2025, 6, 2, 10, 0, 0, DateTimeKind.Utc), new DateTime(2025, 6, 2, 9, 50, 0, DateTimeKind.Utc) },
				abandoned.Select(it => it.StartTime.ToUniversalTime()));
		}

		[Fact]
		public async Task TheDemoConfigNamesTheDemoServer()
		{
			// ConfigUrl is static, so this test points it at the fixture's page for the whole
			// process.
			SNRemoteConfig.ConfigUrl = stand.Address + "/mobile_config.html";

			var config = await SNRemoteConfig.GetConfigAsync();

			Assert.Equal(ServerStandIn.User, config.Username);
			Assert.Equal(ServerStandIn.Password, config.Password);
			Assert.Equal(SNRestApi.Versions.Api2015_S7_1_0, await SNRestApi.GetVersion(config.ServerAddr));
		}
	}
}
