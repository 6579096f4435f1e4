using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace PelraNia.Tests
{
	/// <summary>
	/// The app started by the host program (stubs/AndroidHost) in a process of its own, with fresh
	/// data, against the server stand-in; driven with the host's typed commands.
	/// </summary>
	public sealed class HostedApp : IDisposable
	{
		readonly Process process;
		readonly string dataDir;
		readonly StringBuilder errors = new StringBuilder();

		/// <summary>
		/// dataDir: the data of an earlier app to start again with; fresh data when null. hostArgs: more of the host's options.
		/// </summary>
		public HostedApp(ServerStandIn server, string dataDir = null, params string[] hostArgs)
		{
			this.dataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "pelrania-test-" + Guid.NewGuid().ToString("N"));
			var dll = Path.Combine(ServerStandIn.RepositoryRoot, "stubs", "AndroidHost", "bin", "Debug", "net10.0", "AndroidHost.dll");
			var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (var arg in new[] { dll, "--server", server.Address, "--data", this.dataDir }.Concat(hostArgs))
				start.ArgumentList.Add(arg);
			start.Environment["EGL_PLATFORM"] = "surfaceless";
			start.Environment["ALSOFT_DRIVERS"] = "null";
			if (server.Certificate != null)
				start.Environment["SSL_CERT_FILE"] = server.Certificate;
			process = Process.Start(start);
			process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
			process.BeginErrorReadLine();
			ReadToPrompt();
		}

		/// <summary>
		/// Runs one command and returns what the host printed for it.
		/// </summary>
		public string Do(string command)
		{
			process.StandardInput.WriteLine(command);
			return ReadToPrompt();
		}

		public bool Shows(string text)
		{
			return Do("wait " + text).StartsWith("shown");
		}

		/// <summary>
		/// Runs the command until what it prints passes the test, for up to 15 s; false when it never does.
		/// </summary>
		public bool Until(string command, Func<string, bool> test)
		{
			var until = DateTime.Now.AddSeconds(15);
			while (!test(Do(command)))
			{
				if (DateTime.Now > until)
					return false;
				System.Threading.Thread.Sleep(100);
			}
			return true;
		}

		/// <summary>
		/// Waits until the activities the app started (the host's `started`) list the text.
		/// </summary>
		public bool Started(string text)
		{
			return Until("started", it => it.Contains(text));
		}

		/// <summary>
		/// Waits until the screen no longer shows the text (menus and sheets slide out).
		/// </summary>
		public bool Hides(string text)
		{
			return Until("screen", it => !it.Contains(text));
		}

		/// <summary>
		/// Waits until the screen stops changing (screens, sheets and menus slide in).
		/// </summary>
		public void Still()
		{
			var until = DateTime.Now.AddSeconds(15);
			string last = null, screen;
			while ((screen = Do("screen")) != last && DateTime.Now < until)
				last = screen;
		}

		string ReadToPrompt()
		{
			var text = new StringBuilder();
			int c;
			while ((c = process.StandardOutput.Read()) >= 0)
			{
				text.Append((char)c);
				if (text.Length >= 2 && text[text.Length - 2] == '>' && text[text.Length - 1] == ' ' && (text.Length == 2 || text[text.Length - 3] == '\n'))
					return text.ToString(0, text.Length - 2);
			}
			return text.ToString();
		}

		public string DataDir
		{
			get { return dataDir; }
		}

		/// <summary>
		/// What the host wrote to standard error so far: the app's log and the exceptions that escaped on its main thread.
		/// </summary>
		public string Errors
		{
			get { lock (errors) return errors.ToString(); }
		}

		public bool Exited
		{
			get { return process.WaitForExit(5000); }
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill(true);
			process.WaitForExit();
			if (Directory.Exists(dataDir))
				Directory.Delete(dataDir, true);
		}
	}
}
