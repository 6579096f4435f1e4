/*
 * Starts the main storyboard and routes each entry point into it. A normal start, push
 * notification data and deep-link URIs each begin a storyboard run that is not awaited and whose
 * CancellationToken.None can never be cancelled.
 */
using TORVITRO;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PelraNia
{
    internal class SNApplication : GGApplication
    {
        private SNMainStoryboard storyboard;

        public SNApplication()
        {
            GGDebug.Trace();

            // Each screen the storyboard produces is pushed to MainPage through MainPage's
            // IObserver<GGScreen> interface.
            storyboard = new SNMainStoryboard(it => ((IObserver<GGScreen>)MainPage).OnNext(it));
        }

        protected override void OnStart()
        {
            GGDebug.Trace();

            GGUtils.DoNotAwait(storyboard.RunFromStart(CancellationToken.None));
        }

        protected override void OnPushNotification(Dictionary<string, string> data)
        {
            GGDebug.Trace(data);

            GGUtils.DoNotAwait(storyboard.RunFromPushNotification(data, CancellationToken.None));
        }

        protected override void OnDeeplink(Uri uri)
        {
            GGDebug.Trace(uri);

            GGUtils.DoNotAwait(storyboard.RunFromDeeplink(uri, CancellationToken.None));
        }
    }
}
