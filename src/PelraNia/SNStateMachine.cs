/*
 * Runs a table-driven state machine. Callers register Transition entries in Transitions and queue
 * triggers with Fire from any thread, while one Run loop consumes them in order. For each trigger,
 * Run picks the first transition whose trigger type and current state match, switches to its next
 * state and raises StateChanged. It then awaits that transition's actions one after another before
 * reading the next trigger. State lives only inside Run, so each call starts from the given
 * initial value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TORVITRO;

namespace PelraNia
{
    internal class SNStateMachine<TStates, TTriggers, TArgs>
    {



        public static Transition Create(TStates current, TTriggers trigger, TStates next, params Func<TArgs, Task>[] actions) => Transition.Create(current, trigger, next, actions);
        public static Transition Ignore(TStates current, TTriggers trigger) => Transition.Ignore(current, trigger);


        public class Trigger
        {
            public TTriggers Type;
            public TArgs args;
        }

        public class Transition
        {
            public readonly TTriggers TriggerType;
            public readonly TStates CurrentState;
            public readonly TStates NextState;
            public readonly Func<TArgs, Task>[] Actions;

            private Transition(TStates current, TTriggers trigger, TStates next, params Func<TArgs, Task>[] actions)
            {
                this.TriggerType = trigger;
                this.CurrentState = current;
                this.NextState = next;
                this.Actions = actions;
            }

            public static Transition Create(TStates current, TTriggers trigger, TStates next, params Func<TArgs, Task>[] actions) =>
                new Transition(current, trigger, next, actions);

            /// <summary>
            /// An ignored trigger maps back to the same state with no actions, so it is consumed
            /// without an assertion. StateChanged is still raised with the unchanged state.
            /// </summary>
            public static Transition Ignore(TStates current, TTriggers trigger) =>
                new Transition(current, trigger, current);

        }

        private readonly List<Transition> transitions = new List<Transition>();


        public List<Transition> Transitions => transitions;

        /// <summary>
        /// ConcurrentQueue lets Fire be called from any thread while Run dequeues.
        /// </summary>
        private ConcurrentQueue<Trigger> triggers = new ConcurrentQueue<Trigger>();

        public event Action<TStates> StateChanged;

        private async Task<Trigger> GetNextTrigger(CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (triggers.TryDequeue(out var trigger))
                {
                    GGDebug.Trace($".......................... TRIGGER: {trigger.Type}");
                    return trigger;
                }
                // This polls every 5 ms while the queue is empty. Cancellation is checked before
                // each attempt, so a cancel is noticed after at most one delay.
                await Task.Delay(5);
            }
        }

        public async Task Run(TStates initial, CancellationToken token)
        {
            try
            {
                GGDebug.Trace(".......................... State Machine started");
                // Triggers fired before Run starts are discarded here.
                while (triggers.TryDequeue(out var tmp)) { } // Clear queue
                var currentState = initial;
                while (true)
                {
                    var trigger = await GetNextTrigger(token);
                    var type = trigger.Type;
                    // Equals is used because values of generic parameters cannot be compared with
                    // ==. When several transitions match, the earliest one added wins.
                    var transition = transitions.FirstOrDefault(it => Equals(it.TriggerType, type) && Equals(it.CurrentState, currentState));
                    GGDebug.Assert(transition != null, $"currentState:{currentState} -> trigger.Type:{trigger.Type}");
                    // A trigger with no transition for the current state fails the assertion and
                    // is then dropped, leaving the state unchanged.
                    if (transition == null)
                        continue;
                    GGDebug.Trace($".......................... STATE:{currentState} -> {transition.NextState}");
                    currentState = transition.NextState;
                    GGUtils.CallEvent(StateChanged, currentState);
                    foreach (var action in transition.Actions)
                    {
                        var task = action(trigger.args);
                        // A null task returned by an action is treated as already finished.
                        if (task != null)
                            await task;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                GGDebug.LogException(ex);
            }
            GGDebug.Trace(".......................... State Machine finished");
        }

        public void Fire(TTriggers type, TArgs args)
        {
            Fire(new Trigger() { Type = type, args = args });
        }

        public void Fire(Trigger trigger)
        {
            triggers.Enqueue(trigger);
        }
    }
}
