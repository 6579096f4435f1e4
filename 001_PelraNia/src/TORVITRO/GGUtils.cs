using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TORVITRO
{
	/// <summary>
	/// Task, cancellation, collection and text helpers of the app
	/// </summary>
	public static partial class GGUtils
	{
		#region Tasks

		/// <summary>
		/// Runs the task without awaiting it; an exception is logged, never thrown
		/// </summary>
		public static async void AsyncVoid(Func<Task> func)
		{
			try
			{
				await func();
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		public static void DoNotAwait(this Task task)
		{
			GGDebug.LogException(task);
		}

		/// <summary>
		/// Awaits the task and logs its exception instead of throwing it
		/// </summary>
		public static async Task DoNotThrow(this Task task)
		{
			try
			{
				await task;
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		public static Task WhenAll(IEnumerable<Task> tasks)
		{
			return Task.WhenAll(tasks);
		}

		public static TaskSchedulerAwaiter GetAwaiter(this TaskScheduler scheduler)
		{
			return new TaskSchedulerAwaiter(scheduler);
		}

		/// <summary>
		/// Makes `await scheduler;` go on in a task of that scheduler
		/// </summary>
		public struct TaskSchedulerAwaiter : INotifyCompletion
		{
			readonly TaskScheduler scheduler;

			public TaskSchedulerAwaiter(TaskScheduler scheduler)
			{
				this.scheduler = scheduler;
			}

			public bool IsCompleted { get { return false; } }

			public void OnCompleted(Action continuation)
			{
				Task.Factory.StartNew(continuation, CancellationToken.None, TaskCreationOptions.None, scheduler);
			}

			public void GetResult() { }
		}

		#endregion

		#region Cancellation

		/// <summary>
		/// Cancels the previous source and puts a new one, linked to the tokens, in its place
		/// </summary>
		public static CancellationTokenSource NewCts(ref CancellationTokenSource cts, params CancellationToken[] tokens)
		{
			var newCts = tokens.Length == 0
				? new CancellationTokenSource()
				: CancellationTokenSource.CreateLinkedTokenSource(tokens);
			Interlocked.Exchange(ref cts, newCts)?.Cancel();
			return newCts;
		}

		public static void DeleteCts(ref CancellationTokenSource cts)
		{
			Interlocked.Exchange(ref cts, null)?.Cancel();
		}

		/// <summary>
		/// A token that is cancelled with this one or when the timeout passes
		/// </summary>
		public static CancellationToken Join(this CancellationToken self, TimeSpan timeout)
		{
			var cts = CancellationTokenSource.CreateLinkedTokenSource(self);
			cts.CancelAfter(timeout);
			return cts.Token;
		}

		#endregion

		#region Calls and exceptions

		public static void SafeCall(Action action)
		{
			try
			{
				action?.Invoke();
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		/// <summary>
		/// The first exception of type T in the chain of inner exceptions, or null
		/// </summary>
		public static T FindException<T>(this Exception self) where T : Exception
		{
			if (self == null || self is T)
				return (T)self;
			var aggregate = self as AggregateException;
			if (aggregate != null)
				return aggregate.InnerExceptions.Select(it => it.FindException<T>()).FirstOrDefault(it => it != null);
			return self.InnerException.FindException<T>();
		}

		#endregion

		#region Collections and text

		public static void SortBy<T, TKey>(this List<T> self, Func<T, TKey> key)
		{
			var comparer = Comparer<TKey>.Default;
			self.Sort((a, b) => comparer.Compare(key(a), key(b)));
		}

		public static void SortByDescending<T, TKey>(this List<T> self, Func<T, TKey> key)
		{
			var comparer = Comparer<TKey>.Default;
			self.Sort((a, b) => comparer.Compare(key(b), key(a)));
		}

		public static List<T> WrapInList<T>(this T self)
		{
			return new List<T> { self };
		}

		public static string JoinStrings<T>(this IEnumerable<T> self, string glue)
		{
			return string.Join(glue, self);
		}

		public static string F(string format, params object[] args)
		{
			return string.Format(format, args);
		}

		/// <summary>
		/// Resolves the path against the server address; an address typed without a scheme is taken as https
		/// </summary>
		public static Uri ToUri(this string self, string relativeOrPathAndQuery)
		{
			if (!self.Contains("://"))
				self = "https://" + self;
			if (!self.EndsWith("/"))
				self += "/";
			return new Uri(new Uri(self), relativeOrPathAndQuery);
		}

		#endregion
	}
}
