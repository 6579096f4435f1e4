/*
 * Exposes an event's id, name, time span, level and channel, and its miniature or snapshot image
 * bytes, each in a Try form and an async form.
 */
using System;
using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// An event detected on a camera
	/// </summary>
	public interface ISNEvent
	{
		string Id { get; }
		string Name { get; }
		DateTime StartTime { get; }
		DateTime EndTime { get; }
		int Level { get; }
		ISNChannel Channel { get; }

		byte[] TryGetMiniature(int width, int height);
		Task<byte[]> GetMiniatureAsync(int width, int height);
		byte[] TryGetSnapshot();
		Task<byte[]> GetSnapshotAsync();
	}
}
