using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace TORVITRO
{
	/// <summary>
	/// The app's side of the activity: the current screen and the start, push, deep-link and back events
	/// </summary>
	public abstract class GGApplication
	{
		readonly BehaviorSubject<GGScreen> mainPage = new BehaviorSubject<GGScreen>(null);

		/// <summary>
		/// The screen shown; subscribers get the current one at once. Screens are pushed through it as an IObserver.
		/// </summary>
		public IObservable<GGScreen> MainPage => mainPage;

		public void RaiseOnStart()
		{
			OnStart();
		}

		public void RaiseOnPushNotification(Dictionary<string, string> data)
		{
			OnPushNotification(data);
		}

		public void RaiseOnDeeplink(Uri uri)
		{
			OnDeeplink(uri);
		}

		/// <summary>
		/// Hands the back button to the current screen, on the UI thread
		/// </summary>
		public Task RaiseOnBackButtonPressed()
		{
			return GGDirector.UIFactory.StartNew(() => mainPage.Value?.OnBackButtonPressed());
		}

		protected virtual void OnStart() { }

		protected virtual void OnPushNotification(Dictionary<string, string> data) { }

		protected virtual void OnDeeplink(Uri uri) { }
	}
}
