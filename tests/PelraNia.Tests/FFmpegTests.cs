using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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

		/// <summary>
		/// A live stream in a picture format the player does not show (screen video, which decodes to
		/// BGR) ends the play task with that error, not as a stream that simply ended.
		/// </summary>
		[Fact]
		public async Task APlayTaskEndsWithTheErrorOfTheWorkerThatFailed()
		{
			var block = new MemoryStream();
			using (var z = new ZLibStream(block, CompressionLevel.Optimal, true))
				z.Write(new byte[16 * 16 * 3]);
			// 150 frames of 16x16 screen video, 40 ms apart, each one block of black.
			var data = new byte[] { 0x13, 0x00, 16, 0x00, 16, (byte)(block.Length >> 8), (byte)block.Length }.Concat(block.ToArray()).ToArray();
			var flv = new MemoryStream();
			flv.Write(new byte[] { (byte)'F', (byte)'L', (byte)'V', 1, 1, 0, 0, 0, 9, 0, 0, 0, 0 });
			for (int i = 0; i < 150; i++)
				Tag(flv, 9, i * 40, data);
			using (var live = new LiveStream(flv.ToArray()))
			{
				var connect = await new TORVITRO.GGVideoView2(320, 240).ConnectPlay(live.Url, DateTime.Now, CancellationToken.None);
				var ex = await Assert.ThrowsAsync<NotSupportedException>(() => connect.PlayTask.WaitAsync(TimeSpan.FromSeconds(10)));
				Assert.Contains("pixel format", ex.Message);
			}
		}

		/// <summary>
		/// The picture keeps to the sound's clock: the server's video with 0.2 s of sound at its start
		/// stops where the sound ends rather than running on.
		/// </summary>
		[Fact]
		public async Task ThePictureOfAStreamWithSoundKeepsToTheSound()
		{
			var flv = new MemoryStream();
			flv.Write(File.ReadAllBytes(Path.Combine(ServerStandIn.RepositoryRoot, "stubs", "Server", "video.flv")));
			flv.GetBuffer()[4] = 5;
			// Two tags of 0.1 s of silence: PCM, 16 bits, mono, 5512 Hz.
			Tag(flv, 8, 0, new byte[] { 0x32 }.Concat(new byte[1102]).ToArray());
			Tag(flv, 8, 100, new byte[] { 0x32 }.Concat(new byte[1102]).ToArray());
			using (var live = new LiveStream(flv.ToArray()))
			using (var stop = new CancellationTokenSource())
			{
				var view = new TORVITRO.GGVideoView2(320, 240);
				var connect = await view.ConnectPlay(live.Url, DateTime.Now, stop.Token);
				Assert.True(connect.HasAudioStream);
				await Task.Delay(2000);
				Assert.InRange(view.PTS.TotalSeconds, 0.05, 0.5);
				stop.Cancel();
			}
		}

		static void Tag(Stream flv, byte type, int ms, byte[] data)
		{
			flv.Write(new byte[] { type, 0, (byte)(data.Length >> 8), (byte)data.Length, (byte)(ms >> 16), (byte)(ms >> 8), (byte)ms, 0, 0, 0, 0 });
			flv.Write(data);
			var size = 11 + data.Length;
			flv.Write(new byte[] { 0, 0, (byte)(size >> 8), (byte)size });
		}

		/// <summary>
		/// Sends the FLV at once to the first connection on a loopback port and keeps the connection
		/// open, as a live stream does, until disposed.
		/// </summary>
		sealed class LiveStream : IDisposable
		{
			readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			readonly Task<TcpClient> client;

			public LiveStream(byte[] flv)
			{
				listener.Start();
				client = listener.AcceptTcpClientAsync().ContinueWith(it => { it.Result.GetStream().Write(flv); return it.Result; });
			}

			public string Url => "tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

			public void Dispose()
			{
				if (client.IsCompletedSuccessfully) client.Result.Dispose();
				listener.Stop();
			}
		}
	}
}
