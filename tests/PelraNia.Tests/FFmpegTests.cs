using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PelraNia.Tests
{
	[Collection("Server2015")]
	public class FFmpegTests
	{
		static AndroidHost.AppHost app;

		/// <summary>
		/// The player runs inside the app, so the app is started in this process by the host's classes, once.
		/// </summary>
		public FFmpegTests(Server2015 server)
		{
			if (app == null)
			{
				app = new AndroidHost.AppHost();
				app.Start(server.Address, Path.Combine(Path.GetTempPath(), "pelrania-test-" + Guid.NewGuid().ToString("N")), 720, 1280);
			}
		}

		/// <summary>
		/// Reads the server's video as the player does: packets until the end of the file, each one
		/// decoded and copied into a frame as soon as it is queued.
		/// </summary>
		[Fact]
		public async Task TheVideoSourceDecodesTheServersVideoIntoFramesOfItsSize()
		{
			var path = Path.Combine(ServerStandIn.RepositoryRoot, "stubs", "Server", "video.flv");
			var source = await ffVideoSource.FromUriAsync(path, TaskScheduler.Default, CancellationToken.None);
			var frame = new ffFrame();
			var frames = 0;
			var lastPts = TimeSpan.MinValue;
			try
			{
				Assert.Equal(320, source.VideoWidth);
				Assert.Equal(240, source.VideoHeight);
				Assert.Equal(0, source.GetAudioFrequency());
				while (true)
				{
					try
					{
						Assert.True(source.ReadFrame());
					}
					catch (Exception ex) when (ex.Message.Contains("End of file"))
					{
						break;
					}
					while (source.DecodeFrame())
					{
						source.CopyFrame(frame);
						frames++;
						Assert.Equal(ffFrame.Types.YUVp, frame.Type);
						Assert.Equal(source.VideoWidth, frame.Width);
						Assert.Equal(source.VideoHeight, frame.Height);
						Assert.Equal(3, frame.GetPlanesCount());
						Assert.Equal(source.VideoWidth / 2, frame.GetPlane(1).Width);
						Assert.True(frame.PTS > lastPts);
						lastPts = frame.PTS;
					}
				}
			}
			finally
			{
				source.Dispose();
				frame.Dispose();
			}
			// 3 s at 15 frames a second
			Assert.Equal(45, frames);
		}
	}
}
