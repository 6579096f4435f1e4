using System;
using System.Threading.Tasks;
using System.Threading;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// Represents a zone and methods and properties associated with it
	/// </summary>
	public interface ISNZone
	{
        /// <summary>
        /// Unique zone id value
        /// </summary>
		string Id { get; }
        /// <summary>
        /// Unique zone name
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Returns whether push notifications are enabled for the zone
        /// </summary>
        bool IsPushNotificationsEnabled { get; }
        /// <summary>
        /// Returns whether the zone is in security mode
        /// </summary>
        bool SecurityEnabled { get; }
        /// <summary>
        /// Latitude of the zone
        /// </summary>
        double Latitude { get; }
        /// <summary>
        /// Longitude of the zone
        /// </summary>
        double Longitude { get; }
        /// <summary>
        /// Organization description of the zone
        /// </summary>
        ISNOrganization Organization { get; }
        /// <summary>
        /// Available channels for the organization of the zone
        /// </summary>
        ISNChannelCollection Channels { get; }


        /// <summary>
        /// Observes the current zone. In case of a change the observable will be triggered along with a new instance of ISNZone
        /// </summary>
        /// <returns>Observable instance</returns>
        IObservable<ISNZone> Observe();
        /// <summary>
        /// Subscribe to the zone push notification topic
        /// </summary>
        Task Subscribe();
        /// <summary>
        /// Unsubscribe from the zone push notification topic
        /// </summary>
        Task Unsubscribe();
        /// <summary>
        /// Toggles the security of the zone
        /// </summary>
        Task ToggleSecurityAsync();
        /// <summary>
        /// Returns the event collection for the zone, applying a client-based filter if specified
        /// </summary>
        /// <param name="filter">The kind of filter which needs to be applied locally</param>
		ISNEventCollection GetEvents(SNEventFilter filter);
        /// <summary>
        /// Returns the plans for the cameras available in the zone
        /// </summary>
        /// <returns>List of plans</returns>
        Task<ISNPlan[]> GetPlans();
        /// <summary>
        /// Returns the incidents of the zone organization
        /// </summary>
        Task<SNIncident[]> GetIncidentsAsync();
        /// <summary>
        /// Initializes the observing of the overall state of the zone, that is, the state of all its cameras and the activist detector
        /// </summary>
        /// <param name="token">token to cancel the operation</param>
        /// <remarks>All ISNChannel instances created after this call will observe their own states as well because of this call</remarks>
        void StartCamerasState(CancellationToken token);
		/// <summary>
		/// Returns a channel title name in the language settings
		/// </summary>
		/// <param name="topic">the topic name</param>
		string GetLocalizedTopicName(string topic);

        /// <summary>
        /// Returns the utc offset at the specified time, daylight saving calculations include
        /// </summary>
		TimeSpan GetUtcOffset (DateTime utcDate);
	}
}
