using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// Pan, tilt and zoom control of a camera
	/// </summary>
	public interface ISNPtz
	{
		Task CenterPoint(float x, float y);
		Task Zoom(float factor);
		Task ZoomRect(float x1, float y1, float x2, float y2);
		Task GoHome();
	}
}
