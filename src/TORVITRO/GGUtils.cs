using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Disposables;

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

		public static async void AsyncVoid(Func<Task> func, Action<Exception> onError)
		{
			try
			{
				await func();
			}
			catch (Exception ex)
			{
				onError(ex);
			}
		}

		/// <summary>
		/// Runs the function; an exception it throws goes into the task
		/// </summary>
		public static async Task Async(Func<Task> func)
		{
			await func();
		}

		/// <summary>
		/// Logs the task's exception if it fails; the extension form is in GGUtils_Shared
		/// </summary>
		public static void DoNotAwait(Task task)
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

		public static Task WhenAll(this IEnumerable<Task> tasks)
		{
			return Task.WhenAll(tasks);
		}

		public static Task WhenAll(params Task[] tasks)
		{
			return Task.WhenAll(tasks);
		}

		public static Task WhenAny(Task[] tasks)
		{
			return Task.WhenAny(tasks);
		}

		public static async Task SafeCallAsync(Func<Task> func)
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

		public static async Task TryAsync(Func<Task> func, Func<Exception, Task> onError)
		{
			try
			{
				await func();
			}
			catch (Exception ex)
			{
				await onError(ex);
			}
		}

		public static Task TaskDelay(int milliseconds, CancellationToken token)
		{
			return Task.Delay(milliseconds, token);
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

			public TaskSchedulerAwaiter GetAwaiter() { return this; }
		}

		#endregion

		#region Events and properties

		public static void CallEvent(this Action action)
		{
			action?.Invoke();
		}

		public static void CallEvent<T>(Action<T> action, T arg)
		{
			action?.Invoke(arg);
		}

		public static void CallEvent<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2)
		{
			action?.Invoke(arg1, arg2);
		}

		public static void CallEvent<T1, T2, T3>(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
		{
			action?.Invoke(arg1, arg2, arg3);
		}

		public static void CallEvent<TArgs>(EventHandler<TArgs> handler, object sender, TArgs e)
		{
			handler?.Invoke(sender, e);
		}

		/// <summary>
		/// Assigns the field and raises changed, only when the value differs
		/// </summary>
		public static void Setter<T>(ref T field, T value, object sender, EventHandler<EventArgs> changed)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			changed?.Invoke(sender, EventArgs.Empty);
		}

		public static void Setter<T>(ref T field, T value, Action changed)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			changed?.Invoke();
		}

		public static void Setter<T>(ref T field, T value, Action<T> changed)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			changed?.Invoke(value);
		}

		/// <summary>
		/// Adds the handler now and removes it when the result is disposed
		/// </summary>
		public static IDisposable SubscribeEvent<TArgs>(EventHandler<TArgs> handler, Action<EventHandler<TArgs>> add, Action<EventHandler<TArgs>> remove)
		{
			add(handler);
			return Disposable.Create(() => remove(handler));
		}

		/// <summary>
		/// Calls the handler at once with the initial arguments, then subscribes it
		/// </summary>
		public static IDisposable SubscribeEvent<TArgs>(object sender, TArgs initial, EventHandler<TArgs> handler, Action<EventHandler<TArgs>> add, Action<EventHandler<TArgs>> remove)
		{
			handler(sender, initial);
			return SubscribeEvent(handler, add, remove);
		}

		public static IDisposable SubscribeEvent(object sender, EventHandler<EventArgs> handler, Action<EventHandler<EventArgs>> add, Action<EventHandler<EventArgs>> remove)
		{
			return SubscribeEvent(sender, EventArgs.Empty, handler, add, remove);
		}

		public static T CreateSingleton<T>(ref T field, Func<T> create) where T : class
		{
			return field ?? (field = create());
		}

		public static bool IsDebug
		{
			get
			{
#if DEBUG
				return true;
#else
				return false;
#endif
			}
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

		public static T SafeCall<T>(Func<T> func, T defolt)
		{
			try
			{
				return func();
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
				return defolt;
			}
		}

		/// <summary>
		/// The result of the first function that does not throw, else defolt
		/// </summary>
		public static T SafeCall<T>(T defolt, params Func<T>[] tries)
		{
			foreach (var it in tries)
			{
				try
				{
					return it();
				}
				catch (Exception ex)
				{
					GGDebug.LogException(ex);
				}
			}
			return defolt;
		}

		/// <summary>
		/// Runs the actions in order until one does not throw
		/// </summary>
		public static void SafeCallAny(Action[] actions)
		{
			foreach (var it in actions)
			{
				try
				{
					it();
					return;
				}
				catch (Exception ex)
				{
					GGDebug.LogException(ex);
				}
			}
		}

		public static void TryInvoke(this Action action)
		{
			SafeCall(action);
		}

		public static void TryInvoke<T>(this Action<T> action, T arg)
		{
			SafeCall(() => action?.Invoke(arg));
		}

		public static void TryInvoke<T1, T2>(this Action<T1, T2> action, T1 arg1, T2 arg2)
		{
			SafeCall(() => action?.Invoke(arg1, arg2));
		}

		public static IDisposable Using(Action onDispose)
		{
			return Disposable.Create(onDispose);
		}

		public static void Add(ICollection<IDisposable> disposables, Action onDispose)
		{
			disposables.Add(Disposable.Create(onDispose));
		}

		/// <summary>
		/// Deletes the handle unless it is already empty, and empties it
		/// </summary>
		public static void Delete(ref int handle, int empty, Action<int> deleter)
		{
			if (handle != empty)
				deleter(handle);
			handle = empty;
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

		/// <summary>
		/// The distinct messages of the exception and of its inner exceptions, joined
		/// </summary>
		public static string ExtractMessage(this Exception self, string separator = "\n")
		{
			return Messages(self).Distinct().JoinStrings(separator);
		}

		static IEnumerable<string> Messages(Exception ex)
		{
			if (ex == null)
				return Enumerable.Empty<string>();
			var aggregate = ex as AggregateException;
			if (aggregate != null)
				return aggregate.InnerExceptions.SelectMany(Messages);
			return new[] { ex.Message }.Concat(Messages(ex.InnerException));
		}

		public static void Match<T>(this Exception self, Action<T> ifT, Action<Exception> otherwise) where T : Exception
		{
			var it = self as T;
			if (it != null)
				ifT(it);
			else
				otherwise(self);
		}

		/// <summary>
		/// Calls the function for the type the object has; otherwise gives the default
		/// </summary>
		public static R Match<T1, T2, R>(this object self, Func<T1, R> f1, Func<T2, R> f2, R otherwise)
		{
			if (self is T1)
				return f1((T1)self);
			if (self is T2)
				return f2((T2)self);
			return otherwise;
		}

		public static void Match<T1, T2>(this object self, Action<T1> a1, Action<T2> a2)
		{
			if (self is T1)
				a1((T1)self);
			else if (self is T2)
				a2((T2)self);
		}

		#endregion

		#region Numbers

		public static int Min(int a, int b) { return a < b ? a : b; }
		public static float Min(float a, float b) { return a < b ? a : b; }
		public static DateTime Min(DateTime a, DateTime b) { return a < b ? a : b; }

		public static int Max(int a, int b) { return a > b ? a : b; }
		public static float Max(float a, float b) { return a > b ? a : b; }
		public static DateTime Max(DateTime a, DateTime b) { return a > b ? a : b; }

		public static int Clamp(this int value, int min, int max) { return value < min ? min : value > max ? max : value; }
		public static float Clamp(this float value, float min, float max) { return value < min ? min : value > max ? max : value; }

		/// <summary>
		/// from at t = 0, to at t = 1
		/// </summary>
		public static float Lerp(this float t, float from, float to)
		{
			return from + (to - from) * t;
		}

		public static float SqrDist(float x1, float y1, float x2, float y2)
		{
			var dx = x2 - x1;
			var dy = y2 - y1;
			return dx * dx + dy * dy;
		}

		public static int ToNearestInt(float value)
		{
			return (int)Math.Round(value);
		}

		/// <summary>
		/// The uniform quadratic B-spline over the control values at t in 0..1: the first value at 0, the last at 1
		/// </summary>
		public static float Nurbs(float t, float[] values)
		{
			var segments = values.Length - 2;
			var k = Math.Min((int)(t * segments), segments - 1);
			var s = t * segments - k;
			var a = k == 0 ? values[0] : (values[k] + values[k + 1]) / 2;
			var b = values[k + 1];
			var c = k == segments - 1 ? values[k + 2] : (values[k + 1] + values[k + 2]) / 2;
			return (1 - s) * (1 - s) * a + 2 * s * (1 - s) * b + s * s * c;
		}

		#endregion

		#region Collections and text

		/// <summary>
		/// The first index whose key is not less than the value, in a list sorted by that key
		/// </summary>
		public static int BinaryIndexOf<T, K>(IList<T> list, Func<T, K> key, K value) where K : IComparable<K>
		{
			int lo = 0, hi = list.Count;
			while (lo < hi)
			{
				var mid = (lo + hi) / 2;
				if (key(list[mid]).CompareTo(value) < 0)
					lo = mid + 1;
				else
					hi = mid;
			}
			return lo;
		}

		/// <summary>
		/// Leaves out each item that is the same as the one before it
		/// </summary>
		public static IEnumerable<T> SortedDistinct<T>(IOrderedEnumerable<T> source, Func<T, T, bool> same)
		{
			var first = true;
			var last = default(T);
			foreach (var it in source)
			{
				if (first || !same(last, it))
					yield return it;
				first = false;
				last = it;
			}
		}

		public static bool IsNullOrEmpty<T>(this T[] self)
		{
			return self == null || self.Length == 0;
		}

		public static bool IsAnyOf<T>(this T self, params T[] values)
		{
			return values.Contains(self);
		}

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
