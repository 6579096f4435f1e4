using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// A server-backed list of items
	/// </summary>
	public interface ISNCollection<T> : IEnumerable<T>
	{
		int Count { get; }
		void Add(T item);
		/// <summary>
		/// Replays the current items as (item, true), then reports each add (true) and remove (false)
		/// </summary>
		IObservable<Tuple<T, bool>> Observe();
		/// <summary>
		/// Reloads the items from the server
		/// </summary>
		Task UpdateAsync();
	}

	public interface ISNOrganizationCollection : ISNCollection<ISNOrganization> { }

	public interface ISNZoneCollection : ISNCollection<ISNZone> { }

	public interface ISNChannelCollection : ISNCollection<ISNChannel> { }

	public interface ISNSubscriptionCollection : ISNCollection<ISNSubscription>
	{
		Task SubscribeAsync(ISNZone zone);
		Task UnsubscribeAsync(ISNZone zone);
	}

	public interface ISNEventCollection : ISNCollection<ISNEvent>
	{
		/// <summary>
		/// Loads the next page; false when the server has no more events
		/// </summary>
		Task<bool> LoadNext(int count);
	}
}
