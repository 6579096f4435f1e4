/*
 * Root view that holds a director and has an overridable back-button hook.
 */
using System.Reactive.Linq;

namespace TORVITRO
{
	public class GGScreen : GGRootView
	{
		public GGDirector Director;
		
		public virtual void OnBackButtonPressed() {}
	}
	
}
