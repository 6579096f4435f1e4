using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// Represents a camera of a zone
	/// </summary>
	public interface ISNChannel
	{
		ISNZone Zone { get; }
		string Id { get; }
		string Name { get; }
		bool Online { get; }
		string[] Topics { get; }
		ISNEventCollection Events16 { get; }
		IObservable<DateTime?> MuteUntil { get; }

		ISNPtz GetPtz();
		ISNChannelStream[] GetStreams();
		IObservable<ISNChannel> Observe();
		/// <summary>
		/// Returns the cached snapshot or null; -1, -1 is the native size
		/// </summary>
		byte[] TryGetSnapshot(int width, int height);
		Task<byte[]> DownloadSnapshotAsync(int width, int height);
		Task<ISNEvent> GetEventAsync(string eventId);
		ISNEventCollection GetEvents(SNEventFilter filter);
		Task<List<Tuple<ISNChannel, DateTime>>> GetContextCamerasAsync(DateTime time);
		Task SetMuteUntilAsync(DateTime? until);
	}
}
