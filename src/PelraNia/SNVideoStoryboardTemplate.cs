/*
 * Runs a screen flow as a state machine over two states, video and draw-region. Each runner calls
 * its abstract hook (Video or DrawRegion) so a subclass can show the screen, then awaits the
 * state's result, then passes the next runner and a fresh state to Continue. A subclass ends a
 * state through that state's CompleteWith methods. The Result subclass that such a call creates
 * decides, through Match, which runner follows. The saveRegion callback travels from the video
 * state's OpenDrawRegion result into DrawRegion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORVITRO;

namespace PelraNia
{
    /// <summary>
    /// State machine of SNVideoStoryboard: the player, another channel in it, and drawing a
    /// search region.
    /// </summary>
    public abstract class SNVideoStoryboardTemplate : SNStoryboardTemplate
    {
        #region Run

        public async Task RunFromStartVideo(CancellationToken externalToken)
        {
            // The token comes from GGUtils.NewCts, which is given the shared cts field by
            // reference and the caller's token; Run below is awaited with it.
            var token = GGUtils.NewCts(ref cts, externalToken).Token;
            // The first runner is handed to Continue before Run starts, so the flow always begins
            // in the video state.
            Continue(VideoStateRunner, new VideoState());
            await Run(token);
        }

        #endregion

        #region State runners

        async Task DrawRegionStateRunner(CancellationToken token, DrawRegionState state, Action<SNPostFactumResult> saveRegion)
        {
            // The hook is called before the await, so the subclass already holds the state it has
            // to complete.
            DrawRegion(state, saveRegion);
            var result = await state.GetResult(token);
            // Back is the only result of this state, and it returns to a new video state rather
            // than exiting.
            result.Match(() => Continue(VideoStateRunner, new VideoState()));
        }

        async Task VideoStateRunner(CancellationToken token, VideoState state)
        {
            Video(state);
            var result = await state.GetResult(token);
            // Match takes its actions in the order back, another channel, draw region. Back exits,
            // OpenAnotherChannel restarts with a new video state, and OpenDrawRegion passes its
            // saveRegion on to the draw-region runner.
            result.Match(() => Continue(ExitStateRunner, new ExitState()),
                         () => Continue(VideoStateRunner, new VideoState()),
                         (saveRegion) => Continue(DrawRegionStateRunner, new DrawRegionState(), saveRegion));
        }

        #endregion

        #region States

        public class DrawRegionState : State<DrawRegionState.Result>
        {

            #region Completion

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            #endregion

            /// <summary>
            /// This is a closed set of outcomes: each nested subclass overrides Match to call only
            /// the action for its own case, so the runners branch without type checks.
            /// </summary>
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

            public void CompleteWithOpenAnotherChannel()
            {
                completion.TrySetResult(new Result.OpenAnotherChannel());
            }

            public void CompleteWithOpenDrawRegion(Action<SNPostFactumResult> saveRegion)
            {
                completion.TrySetResult(new Result.OpenDrawRegion(saveRegion));
            }

            #endregion

            public abstract class Result
            {
                public abstract void Match(Action back, Action openanotherchannel, Action<Action<SNPostFactumResult>> opendrawregion);

                public class Back : Result
                {
                    public override void Match(Action back, Action openanotherchannel, Action<Action<SNPostFactumResult>> opendrawregion)
                    {
                        back();
                    }
                }

                public class OpenAnotherChannel : Result
                {
                    public override void Match(Action back, Action openanotherchannel, Action<Action<SNPostFactumResult>> opendrawregion)
                    {
                        openanotherchannel();
                    }
                }

                public class OpenDrawRegion : Result
                {
                    /// <summary>
                    /// The callback is held from CompleteWithOpenDrawRegion until Match hands it to
                    /// the draw-region runner.
                    /// </summary>
                    Action<SNPostFactumResult> saveRegion;

                    public OpenDrawRegion(Action<SNPostFactumResult> saveRegion)
                    {
                        this.saveRegion = saveRegion;
                    }

                    public override void Match(Action back, Action openanotherchannel, Action<Action<SNPostFactumResult>> opendrawregion)
                    {
                        opendrawregion(saveRegion);
                    }
                }

            }

        }

        #endregion

        #region Abstract methods

        protected abstract void DrawRegion(DrawRegionState state, Action<SNPostFactumResult> saveRegion);
        protected abstract void Video(VideoState state);

        #endregion
    }
}
