/*
 * Gives a stream's size, snapshots at a given time as bytes (whole or bounded by four edges), RTMP
 * live and archive addresses, its timeline, and playback start times for live and archive.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// One video stream of a camera
	/// </summary>
	public interface ISNChannelStream
	{
		int Width { get; }
		int Height { get; }

		Task<byte[]> GetSnapshotAsync(DateTime time, int width, int height);
		Task<byte[]> GetSnapshotAsync(DateTime time, int width, int height, float left, float top, float right, float bottom);
		string GetRtmpLiveUri();
		Task<string> GetRtmpArchiveUri(DateTime since);
		Task<SNTimeline[]> GetTimelineAsync();
		Task<DateTime> GetLiveWsPlaybackSince(CancellationToken token);
		Task<DateTime> GetArchiveWsPlaybackSince(CancellationToken token);
	}
}
