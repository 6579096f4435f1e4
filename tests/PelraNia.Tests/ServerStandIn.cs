using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The app runs in processes of its own, timed as a user would; running several at once on this machine
// makes them miss their waits.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelraNia.Tests
{
	/// <summary>
	/// The server stand-in (stubs/Server), started on a free loopback port for the tests of a class.
	/// </summary>
	public abstract class ServerStandIn : IDisposable
	{
		public const string User = "demo";
		public const string Password = "demo-pass";

		readonly Process process;
		public readonly string Address;

		protected ServerStandIn(string api, params string[] options)
		{
			TestServices.Install();
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Address = "http://127.0.0.1:" + port;

			var dll = Path.Combine(RepositoryRoot, "stubs", "Server", "bin", "Debug", "net10.0", "Server.dll");
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (var arg in new[] { dll, "--urls", Address, "--api", api }.Concat(options))
				start.ArgumentList.Add(arg);
			process = Process.Start(start);
			process.OutputDataReceived += (s, e) => { };
			process.ErrorDataReceived += (s, e) => { };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			using (var http = new HttpClient())
				for (var i = 0; ; i++)
				{
					try
					{
						http.GetAsync(Address + "/mobile_config.html").Wait();
						break;
					}
					catch (AggregateException) when (i < 100)
					{
						Thread.Sleep(100);
					}
				}
		}

		public static string RepositoryRoot
		{
			get
			{
				var dir = new DirectoryInfo(AppContext.BaseDirectory);
				while (!File.Exists(Path.Combine(dir.FullName, "PelraNia.sln")))
					dir = dir.Parent;
				return dir.FullName;
			}
		}

		public void Dispose()
		{
			process.Kill(true);
			process.WaitForExit();
		}
	}

	public class Server2015 : ServerStandIn
	{
		public Server2015() : base("2015") { }
	}

	[CollectionDefinition("Server2015")]
	public class Server2015Collection : ICollectionFixture<Server2015> { }

	public class Server2014 : ServerStandIn
	{
		public Server2014() : base("2014") { }
	}
}
