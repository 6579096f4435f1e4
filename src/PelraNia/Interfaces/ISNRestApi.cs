/*
 * Issues HTTP requests of each verb and downloads bytes or text, with SetServer choosing the
 * server and CompleteUrl building a full address.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// HTTP calls to the signed-in server; paths are relative to its address
	/// </summary>
	public interface ISNRestApi
	{
		void SetServer(ISNServer server);
		string CompleteUrl(string url);
		Task<byte[]> DownloadAsync(string url);
		Task<byte[]> DownloadAsync(string url, CancellationToken token);
		Task<string> DownloadStringAsync(string url);
		Task<string> DownloadStringAsync(string url, CancellationToken token);
		/// <summary>
		/// Every call comes in two forms, with and without a CancellationToken; the token sits
		/// before args because a params array must be the last parameter.
		/// </summary>
		Task<string> GetRequestAsync(string path, params string[][] args);
		Task<string> GetRequestAsync(string path, CancellationToken token, params string[][] args);
		Task<string> PostJsonAsync(string path, string json);
		Task<string> PostJsonAsync(string path, CancellationToken token, string json);
		Task<string> PostRequestAsync(string path, params string[][] args);
		Task<string> PostRequestAsync(string path, CancellationToken token, params string[][] args);
		Task<string> PostFormRequestAsync(string path, params string[][] args);
		Task<string> PostFormRequestAsync(string path, CancellationToken token, params string[][] args);
		Task<string> PutRequestAsync(string path, params string[][] args);
		Task<string> PutRequestAsync(string path, CancellationToken token, params string[][] args);
		/// <summary>
		/// Both PutForm overloads carry Obsolete; PutRequestAsync takes the same arguments.
		/// </summary>
		[Obsolete]
		Task<string> PutFormRequestAsync(string path, params string[][] args);
		[Obsolete]
		Task<string> PutFormRequestAsync(string path, CancellationToken token, params string[][] args);
		Task<string> DeleteRequestAsync(string path);
		/// <summary>
		/// The cancellable overload names its parameter url, while the plain one names it path.
		/// </summary>
		Task<string> DeleteRequestAsync(string url, CancellationToken token);
	}
}
