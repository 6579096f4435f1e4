/*
 * Runs a two-step flow: an events list screen, from which the user can open video at a chosen
 * channel and time, and a nested video storyboard. Setting Event seeds the channel, and a start
 * time shifted by a constant. FullEvent shows the events screen through a reusable holder and maps
 * its callbacks to state completions. Video builds a new SNVideoStoryboard from the stored channel
 * and time and runs it. All screens reach the host only through the setter given to the
 * constructor.
 */
using System;

namespace PelraNia
{
    internal class SNFullEventStoryboard : SNFullEventStoryboardTemplate, IDisposable
    {
        public Action BackAction { get; set; }

        private PelraNia.Interfaces.ISNEvent _event = null;
        public PelraNia.Interfaces.ISNEvent Event { get { return _event; } 
            set
            {
                // Event must be non-null, since Channel and StartTime are read from it at once;
                // setting it also overwrites any channel or time picked earlier on the events
                // screen.
                _event = value;
                _channel = _event.Channel;
                _time = _event.StartTime.Add(Constants.event_start_timespan);
            } 
        }
        private PelraNia.Interfaces.ISNChannel _channel;
        private DateTime _time;

        public PelraNia.Interfaces.ISNEvent[] Events { get; set; }

        /// <summary>
        /// A no-op default that the constructor always replaces with the caller's setter.
        /// </summary>
        private Action<TORVITRO.GGScreen> _setter = (it) => { };

        /// <summary>
        /// Write-only: assigning a screen forwards it to the host setter and keeps no reference
        /// here.
        /// </summary>
        private TORVITRO.GGScreen MainPage { set => _setter(value); }

        public SNFullEventStoryboard(Action<TORVITRO.GGScreen> setter)
        {
            this._setter = setter;
        }

        /// <summary>
        /// Holders for the events screen and the video storyboard; both are released in Dispose.
        /// </summary>
        private readonly TORVITRO.GGSerialDisposable<SNEventsScreen> eventsScreen = new TORVITRO.GGSerialDisposable<SNEventsScreen>();
        private readonly TORVITRO.GGSerialDisposable<SNVideoStoryboard> videoStoryboard = new TORVITRO.GGSerialDisposable<SNVideoStoryboard>();

        protected override void Exit(ExitState state)
        {
            // Stop comes before BackAction, so the storyboard has ended before control goes back
            // to the caller.
            Stop();

            TORVITRO.GGUtils.TryInvoke(BackAction);
        }

        protected override void FullEvent(FullEventState state)
        {
            MainPage = SNUtils.StoryboardShowReusablePage(
                eventsScreen, 
                () => new SNEventsScreen(Event, Events), 
                screen => {
                    screen.BackAction = () => state.CompleteWithBack();
                    screen.OpenVideoAction = (c, t) => 
                    {
                        // The Video state reads these fields, so the player opens the channel and
                        // time the user picked.
                        _channel = c;
                        _time = t;
                        state.CompleteWithOpenVideo();
                    };
                });
        }

        protected override void Video(VideoState state)
        {
            // The child storyboard gets the same host setter, so its screens replace this one's,
            // and it is bound to this storyboard's cancellation token.
            SNUtils.StoryboardShowStoryboard(videoStoryboard, 
                new SNVideoStoryboard(_setter) { 
                    BackAction = () => state.CompleteWithBack(),
                    Channel = _channel,
                    Time = _time
                }, it => it.RunFromStartVideo, cts.Token);
        }

        public void Dispose()
        {
            // Stop first, then release both holders.
            Stop();

            eventsScreen.Dispose();
            videoStoryboard.Dispose();
        }
    }
}
