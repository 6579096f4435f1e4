/*
 * Starts the hosted app against a 2015 server fixture to check the first launch and the update
 * prompt from the remote config. Each test passes its own --remote-config argument and reads what
 * the app shows.
 */
using System.Threading;
using Xunit;

namespace PelraNia.Tests
{
	public class LaunchTests : IClassFixture<Server2015>
	{
		readonly Server2015 server;

		public LaunchTests(Server2015 server)
		{
			this.server = server;
		}

		[Fact]
		public void J1TheFirstStartSignsInToTheDemoServerAndShowsItsLocations()
		{
			using (var app = new HostedApp(server))
			{
				Assert.True(app.Shows("Main Street shop"));
				Assert.Contains("North Stores - demo", app.Do("screen"));
			}
		}

		/// <summary>
		/// Builds the --remote-config argument: an update_config JSON with a fixed apk_url and the
		/// given apk_version.
		/// </summary>
		static string UpdateConfig(string version)
		{
			return "update_config={\"apk_url\":\"http://127.0.0.1:9/app.apk\",\"apk_version\":\"" + version + "\"}";
		}

		[Fact]
		public void J2ANewerVersionInTheRemoteConfigAsksToUpdateAndUpdateOpensItsLink()
		{
			using (var app = new HostedApp(server, null, "--remote-config", UpdateConfig("1.2")))
			{
				// The dialog text is compared word for word, spelling included.
				Assert.True(app.Shows("Dialog: New vesrion avaliable | The new version 1.2 is avaliable. [Update] [Cancel]"));
				app.Do("answer yes");
				// Answering yes should start a VIEW intent for the apk_url from the config.
				Assert.True(app.Started("android.intent.action.VIEW http://127.0.0.1:9/app.apk"));
			}
		}

		[Fact]
		public void J2TheInstalledVersionWithAnotherNumberOfPartsIsNotOlder()
		{
			// The manifest's version is 1.0; 1.0.0 is the same version.
			using (var app = new HostedApp(server, null, "--remote-config", UpdateConfig("1.0.0")))
			{
				Assert.True(app.Shows("Main Street shop"));
				// Waits so that a dialog which appears late would still be seen before the check
				// that no dialog is shown.
				Thread.Sleep(2000);
				Assert.DoesNotContain("Dialog:", app.Do("screen"));
			}
		}
	}
}
