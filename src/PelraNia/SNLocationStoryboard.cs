/*
 * Drives a zone-centred navigation flow in which each override puts up a screen or a nested
 * storyboard for one state of the template. Each screen's callbacks are wired to that state's
 * Complete methods, so user actions advance the flow. Pages come from
 * SNUtils.StoryboardShowReusablePage and go to the parent through the constructor's setter. Nested
 * storyboards get the same setter plus the inherited cts token. The zone from Location(state,
 * zone) and the event list captured on zone details are kept in fields for later states.
 */
using System;
using Android.Widget;
using TORVITRO;
using PelraNia.Interfaces;

namespace PelraNia;

internal class SNLocationStoryboard : SNLocationStoryboardTemplate, IDisposable
{
    #region --Interface--

    /// <summary>
    /// "Back" event action
    /// </summary>
    public Action BackAction;

    /// <summary>
    /// Сеттер <see cref="GGScreen"/> для родительского стад-борда (SNMainStoryboard)
    /// </summary>
    private GGScreen MainPage
    {
        // Write-only: assigning a screen passes it straight to _setter.
        set => _setter(value);
    }

    /// <summary>
    /// Attach <see cref="GGScreen"/> setter
    /// </summary>
    /// <param name="setter"></param>
    public SNLocationStoryboard(Action<GGScreen> setter)
    {
        _setter = setter;
    }

    /// <summary>
    /// The only constructor overwrites this no-op default with the caller's delegate, which is also
    /// handed to every nested storyboard.
    /// </summary>
    private Action<GGScreen> _setter
        = _ => { };

    #endregion
    #region --Vars--

    /// <summary>
    /// Each holder is passed to the SNUtils show helper for its state and disposed in Dispose. Both
    /// video states share videoStoryboard, and both events states share eventsStoryboard.
    /// </summary>
    private readonly GGSerialDisposable<SNZoneDetailsScreen2> 
        zoneDetailsPage = new();
    
    private readonly GGSerialDisposable<SNLocationPlanScreen> 
        locationPlanScreen = new();
    
    private readonly GGSerialDisposable<SNVideoStoryboard> 
        videoStoryboard = new();

    private readonly GGSerialDisposable<SNEventsStoryboard>
        eventsStoryboard = new();

    private readonly GGSerialDisposable<SNFullEventStoryboard>
        fullEventStoryboard = new();

    /// <summary>
    /// Stays null until Location(state, zone) runs. The factory lambdas read the field when invoked
    /// rather than capturing a copy.
    /// </summary>
    private ISNZone _zone
        = null;

    /// <summary>
    /// Filled only by the zone details OpenEventAction, so it stays null if the event state is
    /// reached without it.
    /// </summary>
    private ISNEvent[] _proxyEvents = null;

    #endregion
    #region --Disposable--

    public void Dispose()
    {
        // The flow is stopped before any holder is disposed.
        Stop();

        zoneDetailsPage.Dispose();
        locationPlanScreen.Dispose();

        videoStoryboard.Dispose();
        eventsStoryboard.Dispose();
        
        fullEventStoryboard.Dispose();
    }

    #endregion
    #region --Mthods--

    protected override void Exit(ExitState state)
    {
        // Stop runs before BackAction so the owner is told only after this flow has halted.
        Stop();

        BackAction.TryInvoke();
    }

    protected override void Location(LocationState state, ISNZone zone)
    {
        // Stored first so the zone details factory in Location(state) builds its screen for this
        // zone.
        _zone = zone;

        Location(state);
    }

    protected override void Location(LocationState state)
    {
        // The factory builds a screen for the current _zone, and the callback rewires its actions
        // to this state's Complete methods. The returned screen goes to the parent via MainPage.
        MainPage = SNUtils.StoryboardShowReusablePage(zoneDetailsPage, () => new SNZoneDetailsScreen2(_zone), screen =>
        {
            screen.BackAction = state.CompleteWithBack;
            screen.OpenEventsAction = state.CompleteWithOpenEvents;
            screen.OpenPlanAction = it => state.CompleteWithOpenPlan(it);
            screen.OpenVideoAction = state.CompleteWithOpenVideo;
            screen.OpenEventAction = (e, events) =>
            {
                // Saved before completing, because the Event state reads _proxyEvents to hand the
                // whole list along with the chosen event.
                _proxyEvents = events;
                
                state.CompleteWithOpenEvent(e);
            };
            screen.OpenEventsAction = state.CompleteWithOpenEvents;
        });
    }

    protected override void Plans(PlansState state)
    {
        // A null plan leaves the screen's LastActivePlanId untouched.
        Plans(state, null);
    }

    protected override void Plans(PlansState state, ISNPlan plan)
    {
        MainPage = SNUtils.StoryboardShowReusablePage(locationPlanScreen, () => new SNLocationPlanScreen(_zone), screen =>
        {
            screen.BackAction = state.CompleteWithBack;
            screen.OpenVideoAction = state.CompleteWithOpenVideo;
            screen.OpenEventsAction = state.CompleteWithOpenEvents;

            // For example, returning with plan Id 7 sets LastActivePlanId to 7, while null keeps
            // the previous value.
            if (plan != null)
                screen.LastActivePlanId = plan.Id;
        });
    }

    protected override void PlansVideo(PlansVideoState state, ISNChannel channel)
    {
        // The child storyboard receives _setter so its own screens reach the same parent. It
        // starts through RunFromStartVideo under this flow's cts token.
        SNUtils.StoryboardShowStoryboard(videoStoryboard, new SNVideoStoryboard(_setter)
        {
            BackAction = state.CompleteWithBack,
            Channel = channel
        }, it => it.RunFromStartVideo, cts.Token);
    }

    protected override void PlansEvents(PlansEventsState state, SNEventFilter filter)
    {
        // Same wiring as the video case, but starting with RunFromStart and carrying the filter.
        SNUtils.StoryboardShowStoryboard(eventsStoryboard, new SNEventsStoryboard(_setter)
        {
            BackAction = state.CompleteWithBack,
            Filter = filter,
        }, it => it.RunFromStart, cts.Token);
    }

    protected override void Video(VideoState state, ISNChannel channel)
    {
        // Same as PlansVideo, but completing back into VideoState.
        SNUtils.StoryboardShowStoryboard(videoStoryboard, new SNVideoStoryboard(_setter)
        {
            BackAction = state.CompleteWithBack,
            Channel = channel
        }, it => it.RunFromStartVideo, cts.Token);
    }
    
    protected override void Events(EventsState state, SNEventFilter filter)
    {
        SNUtils.StoryboardShowStoryboard(eventsStoryboard, new SNEventsStoryboard(_setter)
        {
            BackAction = state.CompleteWithBack,
            Filter = filter,
        }, it => it.RunFromStart, cts.Token);
    }

    protected override void Event(EventState state, ISNEvent itEvent)
    {
        // Passes the event list saved from zone details, or null if none was saved.
        SNUtils.StoryboardShowStoryboard(fullEventStoryboard, new SNFullEventStoryboard(_setter)
        {
            BackAction = state.CompleteWithBack,
            Event = itEvent,
            Events = _proxyEvents
            
        }, it => it.RunFromStart, cts.Token);
    }
    
    #endregion
}
