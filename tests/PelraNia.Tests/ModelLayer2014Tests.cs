/*
 * Calls the 2014 API model layer directly, without the app, against a 2014 server fixture. Each
 * test builds a server object from SNFactory2014, signs in with the fixture's user and password,
 * then calls Update and reads the organizations, zones and channels it fills. The tests that
 * change arming or push settings undo the changes, because the fixture keeps its state for later
 * tests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// The 2014 API through the factory that the version probe picks, against the server stand-in.
	/// </summary>
	public class ModelLayer2014Tests : IClassFixture<Server2014>
	{
		readonly Server2014 stand;

		public ModelLayer2014Tests(Server2014 stand)
		{
			this.stand = stand;
		}

		[Fact]
		public async Task SignInLoadsTheLocationsCamerasAndEventsAndSignOutEndsIt()
		{
			// The version probe must identify the fixture as V2014 before the 2014 factory is
			// used.
			Assert.Equal(SNRestApi.Versions.V2014, await SNRestApi.GetVersion(stand.Address));
			var server = new SNFactory2014().NewServer(stand.Address, ServerStandIn.User, null, null);

			await server.RegisterAsync(ServerStandIn.Password);
			await server.Update(true, true, true, true);
			var zone = server.Organizations.SelectMany(it => it.Zones).Single(it => it.Id == "101");
			var channel = zone.Channels.Single(it => it.Id == "11");
			// Events for channel 11 are read through a filter. The result checked below is three
			// ids in descending order.
			var events = channel.GetEvents(new SNEventFilter(3, null, channel));
			await events.UpdateAsync();

			Assert.Equal(new[] { "Head office", "Main Street shop", "Parking", "Warehouse" }, server.Organizations.SelectMany(it => it.Zones).Select(it => it.Name).OrderBy(it => it));
			Assert.Equal(new[] { "1005", "1004", "1003" }, events.Select(it => it.Id));
			// The first stream's timeline has two entries.
			Assert.Equal(2, (await channel.GetStreams().First().GetTimelineAsync()).Length);

			await server.Unregister();
			// After Unregister the server reports that it is no longer authorized.
			Assert.False(server.IsAutorized);
		}

		[Fact]
		public async Task SecurityAndPushSubscriptionsChangeOnTheServer()
		{
			var server = new SNFactory2014().NewServer(stand.Address, ServerStandIn.User, null, null);
			await server.RegisterAsync(ServerStandIn.Password);
			await server.Update(true, true, false, true);
			// The zone is looked up again on every call, so each check reads the zone from the
			// latest Update.
			Func<ISNZone> zone = () => server.Organizations.SelectMany(it => it.Zones).Single(it => it.Id == "102");

			await zone().ToggleSecurityAsync();
			await zone().Subscribe();
			await server.Update(true, true, false, true);

			// Zone 102 starts armed and unsubscribed, and the first toggle and subscribe reverse
			// both.
			Assert.False(zone().SecurityEnabled);
			Assert.True(zone().IsPushNotificationsEnabled);
			await zone().Unsubscribe();
			// Undoing both changes returns the zone to its start state for the other tests.
			await zone().ToggleSecurityAsync();
			await server.Update(true, true, false, true);
			Assert.True(zone().SecurityEnabled);
			Assert.False(zone().IsPushNotificationsEnabled);
		}

		[Fact]
		public async Task AnOlderOrganizationsLocationIsArmedAndDisarmed()
		{
			var server = new SNFactory2014().NewServer(stand.Address, ServerStandIn.User, null, null);
			await server.RegisterAsync(ServerStandIn.Password);
			await server.Update(true, true, false, false);
			Func<ISNZone> zone = () => server.Organizations.SelectMany(it => it.Zones).Single(it => it.Id == "201");

			// There is no Update between the toggles, so each check reads the state the toggle
			// left. Zone 201 starts disarmed and ends disarmed.
			await zone().ToggleSecurityAsync();
			Assert.True(zone().SecurityEnabled);
			await zone().ToggleSecurityAsync();
			Assert.False(zone().SecurityEnabled);
		}
	}
}
