/*
 * An event list whose loading is handed off to others: UpdateAsync and LoadNext call the functions
 * given to the constructor, passing this collection so those functions can fill it. Count and
 * enumeration read the held list directly.
 */
using PelraNia.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelraNia
{
	class SNProxyEventCollection : ISNEventCollection
	{
		private readonly Func<SNProxyEventCollection, Task> onUpdate;
		private readonly Func<SNProxyEventCollection, int, Task<bool>> onLoadNext;

		public int Count => collection.Count;

		/// <summary>
		/// Internal, so code in the assembly can change items directly as well as through Add.
		/// </summary>
		internal List<ISNEvent> collection = new List<ISNEvent>();

		public SNProxyEventCollection(
			Func<SNProxyEventCollection, Task> onUpdate,
			Func<SNProxyEventCollection, int, Task<bool>> onLoadNext)
		{
			this.onUpdate = onUpdate;
			this.onLoadNext = onLoadNext;
		}

		public void Add(ISNEvent evnt) => collection.Add(evnt);
		public IEnumerator<ISNEvent> GetEnumerator() => collection.GetEnumerator();
		/// <summary>
		/// The result is whatever the supplied function reports for this collection and count.
		/// </summary>
		public async Task<bool> LoadNext(int count) => await onLoadNext(this, count);
		public IObservable<Tuple<ISNEvent, bool>> Observe() { throw new NotImplementedException(); }
		public async Task UpdateAsync() => await onUpdate(this);

		IEnumerator IEnumerable.GetEnumerator() => collection.GetEnumerator();
	}
}
