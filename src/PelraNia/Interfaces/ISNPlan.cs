using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// A plan of a zone with the cameras placed on it
	/// </summary>
	public interface ISNPlan
	{
		string Id { get; }
		string Name { get; }
		SNPlanItem[] Items { get; }
		Task<byte[]> DownloadImageAsync();
	}
}
