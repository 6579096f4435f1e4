/*
 * Drives the events flow as state handlers for an event result list, a region drawing screen and a
 * full-event child storyboard. SNUtils shows each of these into its own GGSerialDisposable slot.
 * Screens reach the display only through the setter given to the constructor, which MainPage wraps
 * and which the child storyboard also receives. Opening an event stores the array that comes with
 * it, so that FullEvent can pass that array on. Dispose stops the flow and then releases all three
 * slots.
 */
using TORVITRO;
using PelraNia.Interfaces;
using System;

namespace PelraNia
{
    internal class SNEventsStoryboard : SNEventsStoryboardTemplate, IDisposable
    {
        private readonly GGSerialDisposable<SNEventsResultScreen> eventsScreenResult = new GGSerialDisposable<SNEventsResultScreen>();
        private readonly GGSerialDisposable<SNPostFactumSettingsScreen> postFactumSettingsScreen = new GGSerialDisposable<SNPostFactumSettingsScreen>();
        private readonly GGSerialDisposable<SNFullEventStoryboard> fullEventStoryboard = new GGSerialDisposable<SNFullEventStoryboard>();

        public SNEventsStoryboard(Action<GGScreen> setter)
        {
            _setter = setter;
        }

        public Action BackAction { get; set; }

        public SNEventFilter Filter { get; set; }

        protected override void Exit(ExitState state)
        {
            // Stop runs before BackAction, so this storyboard is halted before the caller is told
            // to go back.
            Stop();

            GGUtils.TryInvoke(BackAction);
        }

        protected override void Events(EventsState state)
        {
            MainPage = SNUtils.StoryboardShowReusablePage(
                eventsScreenResult,
                () => new SNEventsResultScreen(Filter),
                screen =>
                {
                    screen.BackAction = state.CompleteWithBack;

                    screen.OpenEventAction = (e, ee) =>
                    {
                        // FullEvent receives only the chosen event, so the array that arrives with
                        // it is kept here; it must be saved before the state is completed.
                        _proxyEvents = ee;

                        state.CompleteWithOpenEvent(e);
                    };

                    screen.OpenDrawRegionAction = state.CompleteWithOpenDrawRegion;
                });
        }

        protected override void DrawRegion(DrawRegionState state, Action<SNPostFactumResult> saveRegion)
        {
            // The factory reads Filter.Channel, so Filter must be non-null whenever a new settings
            // screen is built; DateTime.Now fixes that screen's time when it is created.
            MainPage = SNUtils.StoryboardShowReusablePage(
                postFactumSettingsScreen,
                () => new SNPostFactumSettingsScreen(Filter.Channel, DateTime.Now),
                screen =>
                {
                    screen.BackAction = state.CompleteWithBack;
                    // On Apply the screen calls SaveRegionAction and then BackAction, so
                    // saveRegion always runs before CompleteWithBack.
                    screen.SaveRegionAction = saveRegion;
                }
                );
        }

        protected override void FullEvent(FullEventState state, ISNEvent itEvent)
        {
            // A new child storyboard is built on every call and shares _setter, so its screens go
            // to the same display; Events is whatever the last OpenEventAction stored, or null if
            // none has run.
            SNUtils.StoryboardShowStoryboard(
                fullEventStoryboard,
                new SNFullEventStoryboard(_setter)
                {
                    BackAction = state.CompleteWithBack,
                    Event = itEvent,
                    Events = _proxyEvents,
                },
                it => it.RunFromStart,
                cts.Token);
        }

        public void Dispose()
        {
            Stop();

            eventsScreenResult.Dispose();
            postFactumSettingsScreen.Dispose();
            fullEventStoryboard.Dispose();
        }

        /// <summary>
        /// The field initialiser runs before the constructor body, which then overwrites this no-op
        /// with the given setter.
        /// </summary>
        private Action<GGScreen> _setter = it => { };
        /// <summary>
        /// Write-only property: assigning MainPage forwards the screen to _setter and stores
        /// nothing.
        /// </summary>
        private GGScreen MainPage { set => _setter(value); }
        /// <summary>
        /// Null until an event is opened from the results screen.
        /// </summary>
        private ISNEvent[] _proxyEvents = null;
    }
}
