/*
 * Test doubles for code that needs device services or a REST client. TestServices answers
 * IServices with no cache, fixed device strings and a real AKTaskScheduler. RecordingRest turns
 * each GET into a dictionary of its arguments plus "path" and answers from a queue the test fills
 * beforehand. Every other REST call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelraNia.Implementations;
using PelraNia.Interfaces;

namespace PelraNia.Tests
{
	/// <summary>
	/// The device services that the collections need, without a device.
	/// </summary>
	class TestServices : IServices
	{
		/// <summary>
		/// Installs only when no instance is set yet. Repeated calls, for example from each test's
		/// constructor, keep the first instance.
		/// </summary>
		public static void Install()
		{
			if (DefaultServices.Instance == null)
				DefaultServices.Instance = new TestServices();
		}

		/// <summary>
		/// Always returns null, so every cache lookup misses, and PutToCache discards what it is
		/// given.
		/// </summary>
		public byte[] GetFromCache(string objectName) { return null; }
		public void PutToCache(string objectName, byte[] bytes) { }
		/// <summary>
		/// Returns the bytes unchanged and ignores the svg.
		/// </summary>
		public byte[] RenderSvg(byte[] bytes, string svg) { return bytes; }
		public string GetDeviceId() { return "test-device"; }
		public string GetDeviceModelName() { return "test"; }
		public Task<string> GetDevicePushNotificationId() { return Task.FromResult("test-push-id"); }
		public TaskScheduler NewTaskScheduler(int count) { return new AKTaskScheduler(count, "test", ThreadPriority.Normal); }
	}

	/// <summary>
	/// Records the GET requests and answers them with the queued replies.
	/// </summary>
	class RecordingRest : ISNRestApi
	{
		/// <summary>
		/// Holds one dictionary per request, in the order the requests were made.
		/// </summary>
		public readonly List<Dictionary<string, string>> Requests = new List<Dictionary<string, string>>();
		public readonly Queue<string> Replies = new Queue<string>();

		public Task<string> GetRequestAsync(string path, params string[][] args)
		{
			// Each argument pair becomes name → value. A name given twice makes ToDictionary
			// throw. An argument named "path" is overwritten by the path.
			var request = args.ToDictionary(it => it[0], it => it[1]);
			request["path"] = path;
			Requests.Add(request);
			// Dequeue throws when the queue is empty, so a test that queues too few replies fails
			// at the extra request.
			return Task.FromResult(Replies.Dequeue());
		}

		/// <summary>
		/// The token is ignored, so this overload behaves the same as the one without it.
		/// </summary>
		public Task<string> GetRequestAsync(string path, CancellationToken token, params string[][] args) { return GetRequestAsync(path, args); }
		public void SetServer(ISNServer server) { }
		/// <summary>
		/// Every call other than a GET throws NotSupportedException, so a test that reaches one of
		/// them fails.
		/// </summary>
		public string CompleteUrl(string url) { throw new NotSupportedException(); }
		public Task<byte[]> DownloadAsync(string url) { throw new NotSupportedException(); }
		public Task<byte[]> DownloadAsync(string url, CancellationToken token) { throw new NotSupportedException(); }
		public Task<string> DownloadStringAsync(string url) { throw new NotSupportedException(); }
		public Task<string> DownloadStringAsync(string url, CancellationToken token) { throw new NotSupportedException(); }
		public Task<string> PostJsonAsync(string path, string json) { throw new NotSupportedException(); }
		public Task<string> PostJsonAsync(string path, CancellationToken token, string json) { throw new NotSupportedException(); }
		public Task<string> PostRequestAsync(string path, params string[][] args) { throw new NotSupportedException(); }
		public Task<string> PostRequestAsync(string path, CancellationToken token, params string[][] args) { throw new NotSupportedException(); }
		public Task<string> PostFormRequestAsync(string path, params string[][] args) { throw new NotSupportedException(); }
		public Task<string> PostFormRequestAsync(string path, CancellationToken token, params string[][] args) { throw new NotSupportedException(); }
		public Task<string> PutRequestAsync(string path, params string[][] args) { throw new NotSupportedException(); }
		public Task<string> PutRequestAsync(string path, CancellationToken token, params string[][] args) { throw new NotSupportedException(); }
		public Task<string> PutFormRequestAsync(string path, params string[][] args) { throw new NotSupportedException(); }
		public Task<string> PutFormRequestAsync(string path, CancellationToken token, params string[][] args) { throw new NotSupportedException(); }
		public Task<string> DeleteRequestAsync(string path) { throw new NotSupportedException(); }
		public Task<string> DeleteRequestAsync(string url, CancellationToken token) { throw new NotSupportedException(); }
	}
}
