/*
 * Runs a two-screen loop: the full event screen and a video screen opened from it. Each runner
 * calls an abstract screen method with a fresh state, awaits that state's result, and hands
 * Continue the next runner and state. The subclass implements FullEvent and Video and ends a
 * screen by calling a CompleteWith method on the state it received. Back from the video always
 * leads to a new full event state, so only Back on the full event screen reaches ExitStateRunner.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORVITRO;

namespace PelraNia
{
    /// <summary>
    /// State machine of SNFullEventStoryboard: the full event and the video opened from it.
    /// </summary>
    public abstract class SNFullEventStoryboardTemplate : SNStoryboardTemplate
    {
        #region Run

        public async Task RunFromStart(CancellationToken externalToken)
        {
            // The token passed to Run comes from GGUtils.NewCts, which is given the shared cts
            // field by reference together with the caller's token.
            var token = GGUtils.NewCts(ref cts, externalToken).Token;
            // The first runner is registered with Continue before Run is awaited; every later
            // screen is reached only through the Continue calls the runners make.
            Continue(FullEventStateRunner, new FullEventState());
            await Run(token);
        }

        #endregion

        #region State runners

        async Task FullEventStateRunner(CancellationToken token, FullEventState state)
        {
            FullEvent(state);
            var result = await state.GetResult(token);
            // Match takes its actions in the order back, openvideo. Both are plain Action, so
            // swapping the two lambdas still compiles but reverses the navigation.
            result.Match(() => Continue(ExitStateRunner, new ExitState()),
                         () => Continue(VideoStateRunner, new VideoState()));
        }

        async Task VideoStateRunner(CancellationToken token, VideoState state)
        {
            Video(state);
            var result = await state.GetResult(token);
            result.Match(() => Continue(FullEventStateRunner, new FullEventState()));
        }

        #endregion

        #region States

        public class FullEventState : State<FullEventState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                // The Result created here is what GetResult returns to FullEventStateRunner, which
                // dispatches on it through Match.
                completion.TrySetResult(new Result.Back());
            }

            public void CompleteWithOpenVideo()
            {
                completion.TrySetResult(new Result.OpenVideo());
            }

            #endregion

            public abstract class Result
            {
                public abstract void Match(Action back, Action openvideo);

                public class Back : Result
                {
                    public override void Match(Action back, Action openvideo)
                    {
                        back();
                    }
                }

                public class OpenVideo : Result
                {
                    public override void Match(Action back, Action openvideo)
                    {
                        openvideo();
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

        protected abstract void FullEvent(FullEventState state);
        protected abstract void Video(VideoState state);

        #endregion
    }
}
