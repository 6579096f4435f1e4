/*
 * Thread-safe collection of IDisposables that are disposed together. Every member locks the items
 * list, but items are disposed outside the lock, from a snapshot. Clear empties the collection and
 * leaves it usable. Dispose sets IsDisposed once and then clears, after which Add disposes each
 * new item at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace TORVITRO
{
	/// <summary>
	/// A group of disposables that are disposed together; one added after Dispose is disposed at once
	/// </summary>
	public class GGCompositeDisposable : ICollection<IDisposable>, IDisposable
	{
		readonly List<IDisposable> items = new List<IDisposable>();

		public bool IsDisposed { get; private set; }

		public void Add(IDisposable item)
		{
			lock (items)
			{
				if (!IsDisposed)
				{
					items.Add(item);
					return;
				}
			}
			// This line is reached only after Dispose. A null item is accepted, here and when
			// added earlier, and skipped when disposing.
			item?.Dispose();
		}

		public void Add(Action onDispose)
		{
			Add(Disposable.Create(onDispose));
		}

		/// <summary>
		/// Removes and disposes the item
		/// </summary>
		public bool Remove(IDisposable item)
		{
			var removed = RemoveWithoutDisposing(item);
			item?.Dispose();
			return removed;
		}

		public bool RemoveWithoutDisposing(IDisposable item)
		{
			lock (items)
				return items.Remove(item);
		}

		/// <summary>
		/// Removes and disposes all items
		/// </summary>
		public void Clear()
		{
			IDisposable[] copy;
			lock (items)
			{
				// The list is copied and emptied under the lock and disposed after it, so an item
				// added meanwhile is kept rather than disposed.
				copy = items.ToArray();
				items.Clear();
			}
			foreach (var it in copy)
				it?.Dispose();
		}

		public void Dispose()
		{
			lock (items)
			{
				// Only the first Dispose reaches Clear. Because IsDisposed is set under the lock,
				// a racing Add either lands in the list before Clear runs or disposes its own
				// item.
				if (IsDisposed) return;
				IsDisposed = true;
			}
			Clear();
		}

		public int Count
		{
			get { lock (items) return items.Count; }
		}

		public bool IsReadOnly => false;

		public bool Contains(IDisposable item)
		{
			lock (items)
				return items.Contains(item);
		}

		public void CopyTo(IDisposable[] array, int arrayIndex)
		{
			lock (items)
				items.CopyTo(array, arrayIndex);
		}

		public IEnumerator<IDisposable> GetEnumerator()
		{
			lock (items)
				return ((IEnumerable<IDisposable>)items.ToArray()).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
