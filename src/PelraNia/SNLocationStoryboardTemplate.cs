/*
 * Runs the location flow as a state machine around a zone's details screen, with side screens for
 * one event, a filtered event list, plans, and a channel's video. Each runner calls an abstract
 * screen method with a fresh state and any argument, awaits the state's result, and calls Match to
 * choose the next runner for Continue. Location and Plans each have two runners: one that receives
 * the zone or plan when entered forward, and one without it used when a child screen goes back.
 * Returning therefore never passes the zone or plan again, so the argument-less screen overloads
 * must work from whatever the subclass kept. Back on the location screen is the only route to
 * ExitStateRunner.
 */
using PelraNia.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;
using TORVITRO;

namespace PelraNia
{
    /// <summary>
    /// State machine of SNLocationStoryboard: a zone's details, its plans, and the video and
    /// events opened from them.
    /// </summary>
    public abstract class SNLocationStoryboardTemplate : SNStoryboardTemplate
    {
        #region Run

        public async Task RunFromStart(ISNZone zone, CancellationToken externalToken)
        {
            // The token passed to Run comes from GGUtils.NewCts, given the shared cts field by
            // reference and the caller's token.
            var token = GGUtils.NewCts(ref cts, externalToken).Token;
            // Passing zone selects the three-argument LocationStateRunner overload, so only this
            // first entry hands the zone to Location(state, zone).
            Continue(LocationStateRunner, new LocationState(), zone);
            await Run(token);
        }

        #endregion

        #region State runners

        async Task EventStateRunner(CancellationToken token, EventState state, ISNEvent itEvent)
        {
            Event(state, itEvent);
            var result = await state.GetResult(token);
            // Back from a single event always returns to a fresh LocationState without the zone,
            // which runs the Location(state) overload.
            result.Match(() => Continue(LocationStateRunner, new LocationState()));
        }

        async Task EventsStateRunner(CancellationToken token, EventsState state, SNEventFilter filter)
        {
            Events(state, filter);
            var result = await state.GetResult(token);
            // As with the single event, Back from the event list returns to the location screen
            // through the overload that takes no zone.
            result.Match(() => Continue(LocationStateRunner, new LocationState()));
        }

        /// <summary>
        /// Entered only when a child screen goes back. Its Match mapping is the same as the zone
        /// overload below, so a change to one mapping must be made in both.
        /// </summary>
        async Task LocationStateRunner(CancellationToken token, LocationState state)
        {
            Location(state);
            var result = await state.GetResult(token);
            // Lambdas must follow the Match parameter order back, openevent, openevents, openplan,
            // openvideo; each typed argument is forwarded unchanged as the third Continue
            // argument.
            result.Match(() => Continue(ExitStateRunner, new ExitState()),
                         (itEvent) => Continue(EventStateRunner, new EventState(), itEvent),
                         (filter) => Continue(EventsStateRunner, new EventsState(), filter),
                         (plan) => Continue(PlansStateRunner, new PlansState(), plan),
                         (channel) => Continue(VideoStateRunner, new VideoState(), channel));
        }

        /// <summary>
        /// Entered once, from RunFromStart, with the zone the caller supplied.
        /// </summary>
        async Task LocationStateRunner(CancellationToken token, LocationState state, ISNZone zone)
        {
            Location(state, zone);
            var result = await state.GetResult(token);
            result.Match(() => Continue(ExitStateRunner, new ExitState()),
                         (itEvent) => Continue(EventStateRunner, new EventState(), itEvent),
                         (filter) => Continue(EventsStateRunner, new EventsState(), filter),
                         (plan) => Continue(PlansStateRunner, new PlansState(), plan),
                         (channel) => Continue(VideoStateRunner, new VideoState(), channel));
        }

        /// <summary>
        /// Entered when PlansEvents or PlansVideo goes back, so Plans(state) gets no plan and must
        /// rely on what the subclass kept from the earlier entry.
        /// </summary>
        async Task PlansStateRunner(CancellationToken token, PlansState state)
        {
            Plans(state);
            var result = await state.GetResult(token);
            // Back from plans goes to the location screen, not to the screen that opened plans.
            // Event lists and videos opened here go to the Plans variants, whose Back returns to
            // plans rather than to the location.
            result.Match(() => Continue(LocationStateRunner, new LocationState()),
                         (filter) => Continue(PlansEventsStateRunner, new PlansEventsState(), filter),
                         (channel) => Continue(PlansVideoStateRunner, new PlansVideoState(), channel));
        }

        /// <summary>
        /// Entered from the location screen with the plan chosen there in
        /// LocationState.CompleteWithOpenPlan.
        /// </summary>
        async Task PlansStateRunner(CancellationToken token, PlansState state, ISNPlan plan)
        {
            Plans(state, plan);
            var result = await state.GetResult(token);
            result.Match(() => Continue(LocationStateRunner, new LocationState()),
                         (filter) => Continue(PlansEventsStateRunner, new PlansEventsState(), filter),
                         (channel) => Continue(PlansVideoStateRunner, new PlansVideoState(), channel));
        }

        async Task PlansEventsStateRunner(CancellationToken token, PlansEventsState state, SNEventFilter filter)
        {
            PlansEvents(state, filter);
            var result = await state.GetResult(token);
            // Returning uses the PlansStateRunner overload without a plan.
            result.Match(() => Continue(PlansStateRunner, new PlansState()));
        }

        async Task PlansVideoStateRunner(CancellationToken token, PlansVideoState state, ISNChannel channel)
        {
            PlansVideo(state, channel);
            var result = await state.GetResult(token);
            // Like PlansEvents, Back from the plans video returns to the plans screen without the
            // plan.
            result.Match(() => Continue(PlansStateRunner, new PlansState()));
        }

        async Task VideoStateRunner(CancellationToken token, VideoState state, ISNChannel channel)
        {
            Video(state, channel);
            var result = await state.GetResult(token);
            // The channel is used only for this screen; going back rebuilds the location screen
            // without it.
            result.Match(() => Continue(LocationStateRunner, new LocationState()));
        }

        #endregion

        #region States

        public class EventState : State<EventState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            #endregion

            public abstract class Result
            {
                public abstract void Match(Action back);

                public class Back : Result
                {
                    public override void Match(Action back)
                    {
                        back();
                    }
                }

            }

        }

        public class EventsState : State<EventsState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            #endregion

            public abstract class Result
            {
                public abstract void Match(Action back);

                public class Back : Result
                {
                    public override void Match(Action back)
                    {
                        back();
                    }
                }

            }

        }

        public class LocationState : State<LocationState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            /// <summary>
            /// Each CompleteWith method wraps its argument in the matching Result subclass. Match
            /// later hands that same value to the chosen runner.
            /// </summary>
            public void CompleteWithOpenEvent(ISNEvent itEvent)
            {
                completion.TrySetResult(new Result.OpenEvent(itEvent));
            }

            public void CompleteWithOpenEvents(SNEventFilter filter)
            {
                completion.TrySetResult(new Result.OpenEvents(filter));
            }

            public void CompleteWithOpenPlan(ISNPlan plan)
            {
                completion.TrySetResult(new Result.OpenPlan(plan));
            }

            public void CompleteWithOpenVideo(ISNChannel channel)
            {
                completion.TrySetResult(new Result.OpenVideo(channel));
            }

            #endregion

            /// <summary>
            /// A closed set of outcomes: each subclass overrides Match to call exactly one of the
            /// supplied actions, so the runner's lambdas act like a switch over the result type.
            /// </summary>
            public abstract class Result
            {
                /// <summary>
                /// Adding an outcome means a new parameter here and in every override, and a new
                /// lambda in both LocationStateRunner overloads.
                /// </summary>
                public abstract void Match(Action back, Action<ISNEvent> openevent, Action<SNEventFilter> openevents, Action<ISNPlan> openplan, Action<ISNChannel> openvideo);

                public class Back : Result
                {
                    public override void Match(Action back, Action<ISNEvent> openevent, Action<SNEventFilter> openevents, Action<ISNPlan> openplan, Action<ISNChannel> openvideo)
                    {
                        back();
                    }
                }

                public class OpenEvent : Result
                {
                    /// <summary>
                    /// Holds the event given to CompleteWithOpenEvent until Match passes it to
                    /// openevent.
                    /// </summary>
                    ISNEvent itEvent;

                    public OpenEvent(ISNEvent itEvent)
                    {
                        this.itEvent = itEvent;
                    }

                    public override void Match(Action back, Action<ISNEvent> openevent, Action<SNEventFilter> openevents, Action<ISNPlan> openplan, Action<ISNChannel> openvideo)
                    {
                        openevent(itEvent);
                    }
                }

                public class OpenEvents : Result
                {
                    SNEventFilter filter;

                    public OpenEvents(SNEventFilter filter)
                    {
                        this.filter = filter;
                    }

                    public override void Match(Action back, Action<ISNEvent> openevent, Action<SNEventFilter> openevents, Action<ISNPlan> openplan, Action<ISNChannel> openvideo)
                    {
                        openevents(filter);
                    }
                }

                public class OpenPlan : Result
                {
                    ISNPlan plan;

                    public OpenPlan(ISNPlan plan)
                    {
                        this.plan = plan;
                    }

                    public override void Match(Action back, Action<ISNEvent> openevent, Action<SNEventFilter> openevents, Action<ISNPlan> openplan, Action<ISNChannel> openvideo)
                    {
                        openplan(plan);
                    }
                }

                public class OpenVideo : Result
                {
                    ISNChannel channel;

                    public OpenVideo(ISNChannel channel)
                    {
                        this.channel = channel;
                    }

                    public override void Match(Action back, Action<ISNEvent> openevent, Action<SNEventFilter> openevents, Action<ISNPlan> openplan, Action<ISNChannel> openvideo)
                    {
                        openvideo(channel);
                    }
                }

            }

        }

        public class PlansState : State<PlansState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            public void CompleteWithOpenEvents(SNEventFilter filter)
            {
                completion.TrySetResult(new Result.OpenEvents(filter));
            }

            public void CompleteWithOpenVideo(ISNChannel channel)
            {
                completion.TrySetResult(new Result.OpenVideo(channel));
            }

            #endregion

            /// <summary>
            /// Plans results carry only an event filter or a channel; Back carries nothing.
            /// </summary>
            public abstract class Result
            {
                /// <summary>
                /// Parameter order back, openevents, openvideo must match the lambda order in both
                /// PlansStateRunner overloads.
                /// </summary>
                public abstract void Match(Action back, Action<SNEventFilter> openevents, Action<ISNChannel> openvideo);

                public class Back : Result
                {
                    public override void Match(Action back, Action<SNEventFilter> openevents, Action<ISNChannel> openvideo)
                    {
                        back();
                    }
                }

                public class OpenEvents : Result
                {
                    SNEventFilter filter;

                    public OpenEvents(SNEventFilter filter)
                    {
                        this.filter = filter;
                    }

                    public override void Match(Action back, Action<SNEventFilter> openevents, Action<ISNChannel> openvideo)
                    {
                        openevents(filter);
                    }
                }

                public class OpenVideo : Result
                {
                    ISNChannel channel;

                    public OpenVideo(ISNChannel channel)
                    {
                        this.channel = channel;
                    }

                    public override void Match(Action back, Action<SNEventFilter> openevents, Action<ISNChannel> openvideo)
                    {
                        openvideo(channel);
                    }
                }

            }

        }

        public class PlansEventsState : State<PlansEventsState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            #endregion

            public abstract class Result
            {
                public abstract void Match(Action back);

                public class Back : Result
                {
                    public override void Match(Action back)
                    {
                        back();
                    }
                }

            }

        }

        public class PlansVideoState : State<PlansVideoState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            #endregion

            public abstract class Result
            {
                public abstract void Match(Action back);

                public class Back : Result
                {
                    public override void Match(Action back)
                    {
                        back();
                    }
                }

            }

        }

        public class VideoState : State<VideoState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            #endregion

            public abstract class Result
            {
                public abstract void Match(Action back);

                public class Back : Result
                {
                    public override void Match(Action back)
                    {
                        back();
                    }
                }

            }

        }

        #endregion

        #region Abstract methods

        protected abstract void Event(EventState state, ISNEvent itEvent);
        protected abstract void Events(EventsState state, SNEventFilter filter);
        protected abstract void Location(LocationState state);
        /// <summary>
        /// Called only from RunFromStart. Location(LocationState) without a zone covers every later
        /// return to this screen.
        /// </summary>
        protected abstract void Location(LocationState state, ISNZone zone);
        protected abstract void Plans(PlansState state);
        /// <summary>
        /// Called when plans are opened from the location screen. Plans(PlansState) covers returns
        /// from PlansEvents and PlansVideo.
        /// </summary>
        protected abstract void Plans(PlansState state, ISNPlan plan);
        protected abstract void PlansEvents(PlansEventsState state, SNEventFilter filter);
        protected abstract void PlansVideo(PlansVideoState state, ISNChannel channel);
        protected abstract void Video(VideoState state, ISNChannel channel);

        #endregion
    }
}
