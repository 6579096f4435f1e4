/*
 * Drives a screen flow as a chain of state runners: each runner shows its screen through an
 * abstract method, waits for its state object to be completed, and then picks the next runner with
 * Continue. From the events list, Back leads to the exit state, opening the region drawer leads to
 * DrawRegion with the save callback, and opening an event leads to FullEvent. Back from either of
 * those returns to a fresh events list. Subclasses only draw screens and call the CompleteWith
 * methods of the state they were given.
 */
using PelraNia.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;
using TORVITRO;

namespace PelraNia
{
    /// <summary>
    /// State machine of SNEventsStoryboard: the event list, one event, and drawing a search
    /// region.
    /// </summary>
    public abstract class SNEventsStoryboardTemplate : SNStoryboardTemplate
    {
        #region Run

        public async Task RunFromStart(CancellationToken externalToken)
        {
            // The first runner is queued with Continue before Run starts, so Run has a state to
            // begin with.
            var token = GGUtils.NewCts(ref cts, externalToken).Token;
            Continue(EventsStateRunner, new EventsState());
            await Run(token);
        }

        #endregion

        #region State runners

        async Task DrawRegionStateRunner(CancellationToken token, DrawRegionState state, Action<SNPostFactumResult> saveRegion)
        {
            DrawRegion(state, saveRegion);
            // The runner stays here until the subclass calls a CompleteWith method on this state.
            var result = await state.GetResult(token);
            result.Match(() => Continue(EventsStateRunner, new EventsState()));
        }

        async Task EventsStateRunner(CancellationToken token, EventsState state)
        {
            Events(state);
            var result = await state.GetResult(token);
            // Each handler queues the next runner; Match calls only the one that fits the result's
            // class.
            result.Match(() => Continue(ExitStateRunner, new ExitState()),
                         (saveRegion) => Continue(DrawRegionStateRunner, new DrawRegionState(), saveRegion),
                         (itEvent) => Continue(FullEventStateRunner, new FullEventState(), itEvent));
        }

        async Task FullEventStateRunner(CancellationToken token, FullEventState state, ISNEvent itEvent)
        {
            FullEvent(state, itEvent);
            var result = await state.GetResult(token);
            result.Match(() => Continue(EventsStateRunner, new EventsState()));
        }

        #endregion

        #region States

        /// <summary>
        /// Each state type pairs its CompleteWith methods with one Result subclass per way out, so
        /// runners branch by calling Match rather than by testing types.
        /// </summary>
        public class DrawRegionState : State<DrawRegionState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                // TrySetResult keeps the first result, so a second completion of the same state is
                // ignored rather than throwing.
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

            /// <summary>
            /// The save callback rides inside the result and reaches DrawRegion through
            /// DrawRegionStateRunner.
            /// </summary>
            public void CompleteWithOpenDrawRegion(Action<SNPostFactumResult> saveRegion)
            {
                completion.TrySetResult(new Result.OpenDrawRegion(saveRegion));
            }

            public void CompleteWithOpenEvent(ISNEvent itEvent)
            {
                completion.TrySetResult(new Result.OpenEvent(itEvent));
            }

            #endregion

            public abstract class Result
            {
                /// <summary>
                /// One handler per way out; adding a way out means a new subclass, a new parameter
                /// here and a new branch in EventsStateRunner.
                /// </summary>
                public abstract void Match(Action back, Action<Action<SNPostFactumResult>> opendrawregion, Action<ISNEvent> openevent);

                public class Back : Result
                {
                    public override void Match(Action back, Action<Action<SNPostFactumResult>> opendrawregion, Action<ISNEvent> openevent)
                    {
                        back();
                    }
                }

                public class OpenDrawRegion : Result
                {
                    Action<SNPostFactumResult> saveRegion;

                    public OpenDrawRegion(Action<SNPostFactumResult> saveRegion)
                    {
                        this.saveRegion = saveRegion;
                    }

                    public override void Match(Action back, Action<Action<SNPostFactumResult>> opendrawregion, Action<ISNEvent> openevent)
                    {
                        opendrawregion(saveRegion);
                    }
                }

                public class OpenEvent : Result
                {
                    ISNEvent itEvent;

                    public OpenEvent(ISNEvent itEvent)
                    {
                        this.itEvent = itEvent;
                    }

                    public override void Match(Action back, Action<Action<SNPostFactumResult>> opendrawregion, Action<ISNEvent> openevent)
                    {
                        openevent(itEvent);
                    }
                }

            }

        }

        public class FullEventState : State<FullEventState.Result>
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

        /// <summary>
        /// Implementations get the same saveRegion that the events screen passed to
        /// CompleteWithOpenDrawRegion.
        /// </summary>
        protected abstract void DrawRegion(DrawRegionState state, Action<SNPostFactumResult> saveRegion);
        /// <summary>
        /// Implementations must complete the given state through one of its three CompleteWith
        /// methods for the flow to move on.
        /// </summary>
        protected abstract void Events(EventsState state);
        protected abstract void FullEvent(FullEventState state, ISNEvent itEvent);

        #endregion
    }
}
