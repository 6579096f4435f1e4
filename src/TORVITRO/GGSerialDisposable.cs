using System;

namespace TORVITRO
{
	/// <summary>
	/// Holds one disposable at a time: a new value disposes the previous one
	/// </summary>
	public class GGSerialDisposable<T> : IDisposable where T : IDisposable
	{
		readonly object gate = new object();
		T current;
		bool isDisposed;

		/// <summary>
		/// Setting disposes the previous value; after Dispose a value set is disposed at once
		/// </summary>
		public T Disposable
		{
			get { return current; }
			set
			{
				T old;
				lock (gate)
				{
					old = isDisposed ? value : current;
					if (!isDisposed)
						current = value;
				}
				old?.Dispose();
			}
		}

		public void Dispose()
		{
			T old;
			lock (gate)
			{
				if (isDisposed) return;
				isDisposed = true;
				old = current;
				current = default(T);
			}
			old?.Dispose();
		}
	}
}
