using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace PelraNia.Implementations
{
	/// <summary>
	/// What the websocket still takes from the old request client: its TLS policy. The requests
	/// themselves are made by SNRestApi.
	/// </summary>
	public static class SNRestApiOld
	{
		/// <summary>
		/// The HTTP stack needs no preparation here; kept for the websocket's connect sequence.
		/// </summary>
		public static void Init()
		{
		}

		/// <summary>
		/// Accepts a server certificate only when there are no policy errors.
		/// </summary>
		public static bool HandleRemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}
	}
}
