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
	}
}
