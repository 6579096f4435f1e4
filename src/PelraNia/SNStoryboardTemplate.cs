using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia
{
    /// <summary>
    /// The run loop, the state hand-over and the awaitable state that the storyboard templates share:
    /// each state runner shows its screen, awaits the state's outcome and continues with the next runner.
    /// </summary>
    public abstract class SNStoryboardTemplate
    {
        protected CancellationTokenSource cts;
        Func<CancellationToken, Task> stateRunner;

        /// <summary>
        /// Ends the run; safe before any run and when called twice.
        /// </summary>
        protected void Stop()
        {
            cts?.Cancel();
        }

        protected async Task Run(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await stateRunner(token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        protected void Continue<TState>(Func<CancellationToken, TState, Task> nextRunner, TState state)
        {
            stateRunner = token => nextRunner(token, state);
        }

        protected void Continue<TState, T1>(Func<CancellationToken, TState, T1, Task> nextRunner, TState state, T1 arg1)
        {
            stateRunner = token => nextRunner(token, state, arg1);
        }

        protected async Task ExitStateRunner(CancellationToken token, ExitState state)
        {
            Exit(state);
            var result = await state.GetResult(token);
            result.Match();
        }

        protected abstract void Exit(ExitState state);

        public class ExitState : State<ExitState.Result>
        {
            public abstract class Result
            {
                public abstract void Match();
            }
        }

        public class State<T>
        {
            protected TaskCompletionSource<T> completion = new TaskCompletionSource<T>();

            public async Task<T> GetResult(CancellationToken token)
            {
                using (token.Register(() => completion.TrySetCanceled()))
                {
                    return await completion.Task;
                }
            }

            /// <summary>
            /// Waits without a token; SNUtils.StoryboardShowPage awaits it to release the page.
            /// </summary>
            public Task<T> GetResult()
            {
                return completion.Task;
            }
        }
    }
}
