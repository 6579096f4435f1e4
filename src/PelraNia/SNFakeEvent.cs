/*
 * An ISNEvent whose properties are set from inside the assembly. Its async image methods pick the
 * channel's stream with the largest width times height, then either call the injected delegate for
 * that kind of image or ask the stream for a snapshot at StartTime. The Try methods return null,
 * so only the async methods give an image.
 */
using PelraNia.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelraNia
{
	class SNFakeEvent : ISNEvent
	{
		public ISNChannel Channel { get; internal set; }
		public DateTime StartTime { get; internal set; }
		public DateTime EndTime { get; internal set; }
		public string Id { get; internal set; }
		public int Level { get; internal set; }
		public string Name { get; internal set; }
		public Func<int, int, ISNChannelStream, Task<byte[]>> GetMiniatureAction { get; internal set; }
		public Func<ISNChannelStream, Task<byte[]>> GetSnapshotAction { get; internal set; }

		public async Task<byte[]> GetMiniatureAsync(int width, int height)
		{
			// First throws when the channel has no streams, and on equal pixel area the earlier
			// stream wins because OrderByDescending is stable.
			var stream = Channel.GetStreams().OrderByDescending(it => it.Width * it.Height).First();
			if (GetMiniatureAction != null)
				return await GetMiniatureAction(width, height, stream);
			return await stream.GetSnapshotAsync(StartTime, width, height);
		}

		public async Task<byte[]> GetSnapshotAsync()
		{
			var stream = Channel.GetStreams().OrderByDescending(it => it.Width * it.Height).First();
			if (GetSnapshotAction != null)
				return await GetSnapshotAction(stream);
			// Without a delegate the full-size image is requested, using the chosen stream's own
			// width and height.
			return await stream.GetSnapshotAsync(StartTime, stream.Width, stream.Height);
		}

		public byte[] TryGetMiniature(int width, int height)
		{
			return null;
		}
		public byte[] TryGetSnapshot()
		{
			return null;
		}
	}
}
