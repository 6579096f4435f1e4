using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// Represents an organization of the server and its zones
	/// </summary>
	public interface ISNOrganization
	{
		ISNServer Server { get; }
		string Id { get; }
		string Name { get; }
		int DevicesLevel { get; }
		ISNZoneCollection Zones { get; }

		IObservable<ISNOrganization> Observe();
		Task<byte[]> GetLogoImageAsync();
		Task<IList<SNTopicInfo>> GetTopicsListAsync();
		Task<IList<SNFaceListInfo>> GetFaceListsAsync();
		Task<IList<SNPlateListInfo>> GetPlateListsAsync();
	}
}
