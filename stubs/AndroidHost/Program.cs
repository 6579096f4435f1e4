// The start of the app on this machine: a plain stand-in for the Android host. Reads typed commands on
// standard input and acts on the app as the user and the system would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AndroidHost
{
	static class Program
	{
		const string Help = @"Commands:
  screen                 print the visible views (kind, position, size, text; text fields numbered)
  tap X Y | tap TEXT     tap a point, or the view showing that text or picture (as screen names it)
  drag X1 Y1 X2 Y2       move one finger from X1 Y1 to X2 Y2 (a swipe)
  pinch X Y FACTOR       pinch two fingers about X Y, their distance times FACTOR (above 1 spreads them)
  frame [X Y W H]        the visible GL view's last frame (or a region of it): pixels not black, their bounds, commonest colours
  type N TEXT            type TEXT into text field N
  wait TEXT              wait up to 15 s until the screen shows TEXT
  back                   the Back key
  pause | resume         the app goes to the background | comes back to the foreground
  markers | marker TITLE [info]  list the visible map's markers; tap one, or its info window
  answer yes|no          press the open dialog's positive or negative button
  push KEY=VALUE ...     deliver a push message
  notifications          list the notifications shown
  open N                 open notification N
  started                list the activities the app started (action, data; a chooser's target and its stream)
  media                  list the pictures the app put in the media store (uri, title)
  link URI               open a deep link
  quit";

		static bool Prompt()
		{
			Console.Write("> ");
			return true;
		}

		static void Main(string[] args)
		{
			var options = new Dictionary<string, string> { { "--server", "http://127.0.0.1:5080" }, { "--data", Path.Combine(Path.GetTempPath(), "pelrania-host") }, { "--size", "720x1280" } };
			for (var i = 0; i + 1 < args.Length; i += 2)
				if (args[i] == "--remote-config")
					Android.App.Host.RemoteConfig[args[i + 1].Split('=')[0]] = args[i + 1].Substring(args[i + 1].IndexOf('=') + 1);
				else
					options[args[i]] = args[i + 1];
			var size = options["--size"].Split('x').Select(int.Parse).ToArray();
			var app = new AppHost();
			app.Start(options["--server"], options["--data"], size[0], size[1]);
			Console.WriteLine("Started. Type help for the commands.");

			string line;
			while (Prompt() && (line = Console.ReadLine()) != null)
			{
				var words = line.Trim().Split(new[] { ' ' }, 2);
				var rest = words.Length > 1 ? words[1] : "";
				try
				{
					switch (words[0])
					{
						case "": break;
						case "help": Console.WriteLine(Help); break;
						case "screen": Console.Write(app.Screen()); break;
						case "tap":
							var xy = rest.Split(' ');
							float x, y;
							if (xy.Length == 2 && float.TryParse(xy[0], out x) && float.TryParse(xy[1], out y))
								app.Tap(x, y);
							else if (!app.Tap(rest))
								Console.WriteLine("not on screen: " + rest);
							break;
						case "drag":
							var points = rest.Split(' ').Select(float.Parse).ToArray();
							app.Drag(points[0], points[1], points[2], points[3]);
							break;
						case "pinch":
							var pinch = rest.Split(' ').Select(float.Parse).ToArray();
							app.Pinch(pinch[0], pinch[1], pinch[2]);
							break;
						case "frame":
							var region = rest == "" ? new int[4] : rest.Split(' ').Select(int.Parse).ToArray();
							Console.Write(app.Frame(region[0], region[1], region[2], region[3]));
							break;
						case "type":
							var field = rest.Split(new[] { ' ' }, 2);
							app.Type(int.Parse(field[0]), field.Length > 1 ? field[1] : "");
							break;
						case "wait": Console.WriteLine(app.WaitFor(rest) ? "shown: " + rest : "not shown: " + rest); break;
						case "back": app.Back(); break;
						case "pause": app.Pause(); break;
						case "resume": app.Resume(); break;
						case "markers": Console.Write(app.Markers()); break;
						case "marker":
							var info = rest.EndsWith(" info");
							if (!app.ClickMarker(info ? rest.Substring(0, rest.Length - 5) : rest, info))
								Console.WriteLine("no marker: " + rest);
							break;
						case "answer": app.Answer(rest == "yes"); break;
						case "push": app.Push(rest.Split(' ').Select(it => it.Split(new[] { '=' }, 2)).ToDictionary(it => it[0], it => it.Length > 1 ? it[1] : "")); break;
						case "notifications":
							var i = 0;
							foreach (var n in Android.App.Host.Notifications.ToArray())
								Console.WriteLine(i++ + ": " + n.Title + " | " + n.Text);
							break;
						case "open": app.OpenNotification(int.Parse(rest)); break;
						case "started":
							foreach (var a in Android.App.Host.StartedActivities.ToArray())
							{
								var target = a.Intent.GetExtra(Android.Content.Intent.ExtraIntent) as Android.Content.Intent;
								Console.WriteLine(a.Intent.Action + " " + a.Intent.Data + (target == null ? "" : " " + target + " " + target.GetExtra(Android.Content.Intent.ExtraStream)));
							}
							break;
						case "media":
							lock (Android.Content.ContentResolver.Rows)
								foreach (var row in Android.Content.ContentResolver.Rows)
									Console.WriteLine(row.Key + " " + row.Value.Values["title"]);
							break;
						case "link": Console.WriteLine(app.OpenLink(rest) ? "opened" : "no activity takes it"); break;
						case "quit": return;
						default: Console.WriteLine("unknown command; type help"); break;
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("error: " + ex.Message);
				}
				Thread.Sleep(200);
				if (app.Finished)
				{
					Console.WriteLine("The app has finished.");
					return;
				}
			}
		}
	}
}
