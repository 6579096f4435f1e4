/*
 * Logging helpers that all end in Write, which hands the text to System.Diagnostics.Trace with the
 * level name as the category. Assertions log at Error level instead of throwing, so execution
 * carries on after a failure. The Measure methods return an IDisposable that logs a scope's time
 * when it is disposed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace TORVITRO
{
	public enum LogLevels { Debug, Info, Warning, Error }

	/// <summary>
	/// Tracing, assertions and timings of the app, written to the trace listeners
	/// </summary>
	public static class GGDebug
	{
		public enum Categories { Application }

		public static void Trace(params object[] args)
		{
			TraceSkipFrames(1, args);
		}

		public static void TraceSkipFrames(int skipFrames, params object[] args)
		{
			// Adding 1 to skipFrames also skips this method. Called from Trace, which passes 1:
			// frame 0 is TraceSkipFrames, frame 1 is Trace, and frame 2, Trace's caller, is the
			// name logged.
			var method = new StackFrame(skipFrames + 1).GetMethod();
			var caller = method == null ? "" : method.DeclaringType?.Name + "." + method.Name;
			// A null args array, as from Trace(null), logs nothing after the caller name, and null
			// elements print as "null".
			Write(LogLevels.Debug, caller + ": " + string.Join(" ", (args ?? new object[0]).Select(it => it ?? "null")));
		}

		public static void Assert(bool condition)
		{
			Assert(condition, null);
		}

		public static void Assert(bool condition, string message)
		{
			if (!condition)
				Write(LogLevels.Error, "Assertion failed: " + message + Environment.NewLine + new StackTrace(1, true));
		}

		/// <summary>
		/// Asserts that the caller runs on the UI thread
		/// </summary>
		public static void Validate()
		{
			// MyLooper is null on a thread without a looper, so such a thread also fails the
			// check.
			Assert(Android.OS.Looper.MyLooper() == Android.OS.Looper.MainLooper, "not on the UI thread");
		}

		/// <summary>
		/// Traces the current value of a counter
		/// </summary>
		public static void Watch(string name, int value)
		{
			Write(LogLevels.Debug, name + " = " + value);
		}

		public static void LogException(Exception ex)
		{
			ex.LogException(LogLevels.Error);
		}

		public static void LogException(Exception ex, Categories category)
		{
			Write(LogLevels.Error, category + ": " + ex);
		}

		public static void LogException(this Exception ex, LogLevels level)
		{
			Write(level, ex?.ToString());
		}

		public static void LogException(Task task)
		{
			// Only faulted tasks are logged, with their AggregateException; cancelled tasks are
			// not.
			task.ContinueWith(it => LogException(it.Exception), TaskContinuationOptions.OnlyOnFaulted);
		}

		public static void LogExceptionMessage(Exception ex)
		{
			Write(LogLevels.Warning, ex?.Message);
		}

		public static IDisposable Measure(string name)
		{
			// Measure logs scopes of 0.1 s or more, and MeasureOne logs scopes of 1 s or more, so
			// a 250 ms scope is logged only by Measure.
			return MeasureOne(name, 0.1);
		}

		public static IDisposable MeasureOne(string name)
		{
			return MeasureOne(name, 1);
		}

		/// <summary>
		/// Traces the time of the scope when it takes longer than the threshold
		/// </summary>
		public static IDisposable MeasureOne(string name, double thresholdSeconds)
		{
			var watch = Stopwatch.StartNew();
			return System.Reactive.Disposables.Disposable.Create(() =>
			{
				if (watch.Elapsed.TotalSeconds >= thresholdSeconds)
					Write(LogLevels.Debug, name + ": " + watch.Elapsed.TotalMilliseconds + " ms");
			});
		}

		static void Write(LogLevels level, string text)
		{
			System.Diagnostics.Trace.WriteLine(text, level.ToString());
		}
	}
}
