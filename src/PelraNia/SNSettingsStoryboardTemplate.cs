/*
 * Runs the settings flow as a state machine with the settings screen as its hub.
 * SettingsStateRunner shows Settings, awaits the screen's result and uses Match to pick the add
 * server, edit passcode or emergency number runner, or ExitStateRunner on Back. Each child screen
 * has only a Back result, which always creates a fresh SettingsState, so the flow ends only from
 * the settings screen. A subclass implements the four abstract screen methods and ends each screen
 * by calling a CompleteWith method on the state it received.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORVITRO;

namespace PelraNia
{
    /// <summary>
    /// State machine of SNSettingsStoryboard: the settings screen and the screens it opens.
    /// </summary>
    public abstract class SNSettingsStoryboardTemplate : SNStoryboardTemplate
    {
        #region Run

        public async Task RunFromStart(CancellationToken externalToken)
        {
            // The token passed to Run comes from GGUtils.NewCts, given the shared cts field by
            // reference and the caller's token.
            var token = GGUtils.NewCts(ref cts, externalToken).Token;
            // The settings hub is the first and only entry state; Run is awaited after it is
            // registered.
            Continue(SettingsStateRunner, new SettingsState());
            await Run(token);
        }

        #endregion

        #region State runners

        async Task AddNewServerStateRunner(CancellationToken token, AddNewServerState state)
        {
            AddNewServer(state);
            var result = await state.GetResult(token);
            // Back from adding a server returns to a new settings screen; the passcode and
            // emergency number runners below do the same.
            result.Match(() => Continue(SettingsStateRunner, new SettingsState()));
        }

        async Task EditPasscodeStateRunner(CancellationToken token, EditPasscodeState state)
        {
            EditPasscode(state);
            var result = await state.GetResult(token);
            result.Match(() => Continue(SettingsStateRunner, new SettingsState()));
        }

        async Task EmergencyNumberStateRunner(CancellationToken token, EmergencyNumberState state)
        {
            EmergencyNumber(state);
            var result = await state.GetResult(token);
            result.Match(() => Continue(SettingsStateRunner, new SettingsState()));
        }

        async Task SettingsStateRunner(CancellationToken token, SettingsState state)
        {
            Settings(state);
            var result = await state.GetResult(token);
            // The four lambdas must follow the Match parameter order addnewserver, back,
            // openeditpasscode, openemergencynumber. All are plain Action, so a wrong order still
            // compiles but sends each choice to the wrong screen.
            result.Match(() => Continue(AddNewServerStateRunner, new AddNewServerState()),
                         () => Continue(ExitStateRunner, new ExitState()),
                         () => Continue(EditPasscodeStateRunner, new EditPasscodeState()),
                         () => Continue(EmergencyNumberStateRunner, new EmergencyNumberState()));
        }

        #endregion

        #region States

        public class AddNewServerState : State<AddNewServerState.Result>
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

        public class EditPasscodeState : State<EditPasscodeState.Result>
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

        public class EmergencyNumberState : State<EmergencyNumberState.Result>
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

        public class SettingsState : State<SettingsState.Result>
        {

            #region Completion

            /// <summary>
            /// Each CompleteWith method here builds one Result subclass; the runner awaiting
            /// GetResult receives it and dispatches through Match.
            /// </summary>
            public void CompleteWithAddNewServer()
            {
                completion.TrySetResult(new Result.AddNewServer());
            }

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            public void CompleteWithOpenEditPasscode()
            {
                completion.TrySetResult(new Result.OpenEditPasscode());
            }

            public void CompleteWithOpenEmergencyNumber()
            {
                completion.TrySetResult(new Result.OpenEmergencyNumber());
            }

            #endregion

            public abstract class Result
            {
                /// <summary>
                /// Each override calls only its own action. Adding a settings outcome means a new
                /// parameter here, in every override and in SettingsStateRunner.
                /// </summary>
                public abstract void Match(Action addnewserver, Action back, Action openeditpasscode, Action openemergencynumber);

                public class AddNewServer : Result
                {
                    public override void Match(Action addnewserver, Action back, Action openeditpasscode, Action openemergencynumber)
                    {
                        addnewserver();
                    }
                }

                public class Back : Result
                {
                    public override void Match(Action addnewserver, Action back, Action openeditpasscode, Action openemergencynumber)
                    {
                        back();
                    }
                }

                public class OpenEditPasscode : Result
                {
                    public override void Match(Action addnewserver, Action back, Action openeditpasscode, Action openemergencynumber)
                    {
                        openeditpasscode();
                    }
                }

                public class OpenEmergencyNumber : Result
                {
                    public override void Match(Action addnewserver, Action back, Action openeditpasscode, Action openemergencynumber)
                    {
                        openemergencynumber();
                    }
                }

            }

        }

        #endregion

        #region Abstract methods

        protected abstract void AddNewServer(AddNewServerState state);
        protected abstract void EditPasscode(EditPasscodeState state);
        protected abstract void EmergencyNumber(EmergencyNumberState state);
        /// <summary>
        /// The hub screen: its implementation must end the screen with one of the four
        /// SettingsState CompleteWith methods for the flow to move on.
        /// </summary>
        protected abstract void Settings(SettingsState state);

        #endregion
    }
}
