namespace PelraNia.Interfaces
{
	/// <summary>
	/// A push notification subscription to a zone
	/// </summary>
	public interface ISNSubscription
	{
		string Id { get; }
		string ZoneId { get; }
	}
}
