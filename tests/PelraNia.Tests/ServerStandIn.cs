using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
			Address = "http://127.0.0.1:" + FreePort();

			var dll = Path.Combine(RepositoryRoot, "stubs", "Server", "bin", "Debug", "net10.0", "Server.dll");
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (var arg in new[] { dll, "--Kestrel:Endpoints:Http:Url=" + Address, "--api", api }.Concat(options))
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

		/// <summary>
		/// The certificate the app's host is to trust, for a stand-in that serves https too; null for one that doesn't.
		/// </summary>
		public virtual string Certificate
		{
			get { return null; }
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

		protected static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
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

	/// <summary>
	/// The 2015 stand-in serving https too, on HttpsHost, with a certificate made here for 127.0.0.1: a sign-in link
	/// names its server without a scheme, and the app reaches such a server by https.
	/// </summary>
	public class Server2015Https : ServerStandIn
	{
		static readonly string certificate = Path.Combine(Path.GetTempPath(), "pelrania-test-" + Guid.NewGuid().ToString("N") + ".pem");
		static readonly int httpsPort = FreePort();

		public Server2015Https() : base("2015", "--Kestrel:Endpoints:Https:Url=https://127.0.0.1:" + httpsPort,
			"--Kestrel:Endpoints:Https:Certificate:Path=" + MakeCertificate(), "--Kestrel:Endpoints:Https:Certificate:KeyPath=" + certificate + ".key") { }

		public string HttpsHost
		{
			get { return "127.0.0.1:" + httpsPort; }
		}

		public override string Certificate
		{
			get { return certificate; }
		}

		static string MakeCertificate()
		{
			using (var key = RSA.Create(2048))
			{
				var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				var names = new SubjectAlternativeNameBuilder();
				names.AddIpAddress(IPAddress.Loopback);
				request.CertificateExtensions.Add(names.Build());
				File.WriteAllText(certificate, request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).ExportCertificatePem());
				File.WriteAllText(certificate + ".key", key.ExportPkcs8PrivateKeyPem());
			}
			return certificate;
		}
	}

	public class Server2014 : ServerStandIn
	{
		public Server2014() : base("2014") { }
	}
}
