using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// Represents a video-management server and the account signed in on it
	/// </summary>
	public interface ISNServer
	{
		string ServerAddress { get; }
		string ServerHost { get; }
		string Username { get; }
		string AccessToken { get; set; }
		string ServerId { get; }
		bool IsAutorized { get; }
		ISNOrganizationCollection Organizations { get; }
		ISNSubscriptionCollection Subscriptions { get; }
		IObservable<ISNOrganization[]> ObservableOrganizations { get; }
		IObservable<Exception> ObservableError { get; }
		IObservable<bool> ObservableIsUpdating { get; }

		Task Update(bool organization, bool zones, bool channels, bool subscriptions);
		IObservable<ISNServer> Observe();
		Task RegisterAsync(string password);
		Task Unregister();
		void StartLocationsState(CancellationToken token);
		void LogEvent(string json);
		/// <summary>
		/// Returns "admin" or "operator", or another role; null when the role can't be read
		/// </summary>
		Task<string> GetUserRoleAsync();
	}
}
