/*
 * Runs the video flow: a player screen for each channel, from which the user can switch channel or
 * open a region-drawing settings screen. Player holders are kept per channel id, so returning to a
 * channel goes through that channel's holder again. Each holder is also added to one composite,
 * and they are all released together in Dispose. Screens reach the host only through the setter
 * given at construction.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace PelraNia
{
    internal class SNVideoStoryboard : SNVideoStoryboardTemplate, IDisposable
    {
        public Action BackAction;

        /// <summary>
        /// Set by the parent before running and replaced when the player switches channel; Video
        /// reads Channel.Id, so Channel must be non-null by then.
        /// </summary>
        public PelraNia.Interfaces.ISNChannel Channel;
        public DateTime? Time;

        private Action<TORVITRO.GGScreen> _setter = (it) => { };

        private TORVITRO.GGScreen MainPage { set => _setter(value); }

        public SNVideoStoryboard(Action<TORVITRO.GGScreen> setter)
        {
            this._setter = setter;
        }


        private readonly TORVITRO.GGSerialDisposable<SNPostFactumSettingsScreen> postFactumSettingsScreen = new TORVITRO.GGSerialDisposable<SNPostFactumSettingsScreen>();
        private CompositeDisposable videoPlayers = new CompositeDisposable();

        private Dictionary<string, TORVITRO.GGSerialDisposable<SNVideoPlayerScreen2>> playersForChannel = new Dictionary<string, TORVITRO.GGSerialDisposable<SNVideoPlayerScreen2>>();

        protected override void Exit(ExitState state)
        {
            Stop();

            TORVITRO.GGUtils.TryInvoke(BackAction);
        }

        protected override void Video(VideoState state)
        {
            // On the first visit to a channel, a holder is created and added to the composite so
            // Dispose releases it; later visits find the existing holder.
            if (!playersForChannel.ContainsKey(Channel.Id)) {
                var newManager = new TORVITRO.GGSerialDisposable<SNVideoPlayerScreen2>();
                playersForChannel[Channel.Id] = newManager;
                videoPlayers.Add(newManager);
            }
            var mainPageManager = playersForChannel[Channel.Id];

            MainPage = SNUtils.StoryboardShowReusablePage(
                mainPageManager,
                () => new SNVideoPlayerScreen2(Channel, Time), 
                screen =>
                {
                    screen.BackAction = () => state.CompleteWithBack();
                    screen.OpenAnotherChannelAction = (c, t) =>
                    {
                        // The pick is stored before completing, so the next Video state reads the
                        // new channel and time.
                        Channel = c;
                        Time = t;
                        state.CompleteWithOpenAnotherChannel();
                    };
                    // The player's save callback goes to the state completion, and DrawRegion
                    // receives a callback of the same type to give to the settings screen.
                    screen.OpenDrawRegionAction = (saveRegion) => state.CompleteWithOpenDrawRegion(saveRegion);
                });
        }

        protected override void DrawRegion(DrawRegionState state, Action<SNPostFactumResult> saveRegion)
        {
            MainPage = SNUtils.StoryboardShowReusablePage(
                postFactumSettingsScreen,
                () => new SNPostFactumSettingsScreen(Channel, DateTime.Now), 
                screen =>
                {
                    screen.BackAction = () => state.CompleteWithBack();
                    screen.SaveRegionAction = saveRegion;
                });
        }

        public void Dispose()
        {
            // Stop first, then the composite releases every per-channel holder it collected; the
            // dictionary still keeps references to them.
            Stop();

            videoPlayers.Dispose();
            postFactumSettingsScreen.Dispose();
        }
    }
}
