// A plain stand-in for the Android platform: Android.OS (bundles, build constants, the main looper).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
	public interface IParcelable { }
	public interface IBinder { }

	/// <summary>Keeps its values in insertion order.</summary>
	public sealed class Bundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
		public Bundle() { }
		internal Bundle(Bundle other) { foreach (var kv in other.Values) Values[kv.Key] = kv.Value; }
		public bool ContainsKey(string key) => Values.ContainsKey(key);
		public Java.Lang.Object Get(string key) => Values.TryGetValue(key, out var v) ? Java.Lang.Object.Wrap(v) : null;
		public ICollection<string> KeySet() => new List<string>(Values.Keys);
		public void PutString(string key, string value) => Values[key] = value;
	}

	public enum BuildVersionCodes { Tiramisu = 33, UpsideDownCake = 34 }

	public static class Build
	{
		public static string Manufacturer { get; set; } = "Stand-in";
		public static string Model { get; set; } = "Android host";
		public static string CpuAbi { get; set; } = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64-v8a" : "x86_64";
		public static class VERSION
		{
			/// <summary>The API level; the host may lower it.</summary>
			public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.UpsideDownCake;
		}
	}

	public static class Environment
	{
		public static Java.IO.File ExternalStorageDirectory => Android.App.Host.Dir(Android.App.Host.ExternalDir);
	}

	/// <summary>
	/// The message loop of a thread. The host makes the UI thread with <see cref="PrepareMainLooper"/>
	/// then <see cref="Loop"/> (or <see cref="StartMainThread"/>); a SynchronizationContext posting
	/// to it is installed there, so awaits in UI code come back to it.
	/// </summary>
	public sealed class Looper
	{
		static Looper main;
		[ThreadStatic] static Looper mine;
		readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

		Looper() { Thread = Java.Lang.Thread.CurrentThread(); }

		public Java.Lang.Thread Thread { get; }
		public static Looper MainLooper => main;
		public static Looper MyLooper() => mine;
		public bool IsCurrentThread => mine == this;

		/// <summary>Raised on the loop thread for an exception a posted action let escape; printed when unhandled.</summary>
		public static event Action<Exception> UncaughtException;

		public static void PrepareMainLooper()
		{
			mine = main = new Looper();
			SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(main));
		}

		/// <summary>Starts a thread that becomes the main looper and loops until <see cref="Quit"/>.</summary>
		public static Looper StartMainThread()
		{
			var ready = new ManualResetEventSlim();
			var t = new System.Threading.Thread(() => { PrepareMainLooper(); ready.Set(); Loop(); }) { IsBackground = true, Name = "main" };
			t.Start();
			ready.Wait();
			return main;
		}

		public static void Loop()
		{
			foreach (var action in mine.queue.GetConsumingEnumerable())
			{
				try { action(); }
				catch (Exception e)
				{
					if (UncaughtException != null) UncaughtException(e);
					else Console.Error.WriteLine("Uncaught exception on the main thread: " + e);
				}
			}
		}

		public void Post(Action action) { if (!queue.IsAddingCompleted) queue.Add(action); }

		/// <summary>Runs the action on this loop and waits for it (inline when already there); rethrows its exception.</summary>
		public void Send(Action action)
		{
			if (IsCurrentThread) { action(); return; }
			Exception error = null;
			using var done = new ManualResetEventSlim();
			Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
			done.Wait();
			if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
		}

		public T Send<T>(Func<T> func) { T result = default; Send(() => { result = func(); }); return result; }

		/// <summary>Waits until everything posted so far has run.</summary>
		public void Flush() => Send(() => { });

		public void Quit() => queue.CompleteAdding();

		sealed class LooperSynchronizationContext : SynchronizationContext
		{
			readonly Looper looper;
			public LooperSynchronizationContext(Looper looper) { this.looper = looper; }
			public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state) => looper.Send(() => d(state));
			public override SynchronizationContext CreateCopy() => this;
		}
	}
}
