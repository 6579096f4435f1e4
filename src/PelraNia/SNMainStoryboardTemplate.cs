/*
 * Runs the app's screen flow as an asynchronous state machine whose screens come from a subclass.
 * Each of the three public entry points replaces the cancellation source, which cancels any
 * earlier run. It then stores a first step with Continue and loops in Run. A step builds a fresh
 * state object and hands it to the matching abstract hook. It then awaits the result that the
 * subclass sets through one of that state's CompleteWith methods, and passes callbacks to the
 * result's Match. Match invokes one callback, and that callback stores the next step in the shared
 * stateRunner field. The loop repeats until the run's token is cancelled.
 */
using PelraNia.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia
{
    /// <summary>
    /// A subclass implements the abstract hooks to show each screen and completes the state it is
    /// handed. This class only decides which hook follows which result. Until a state is completed,
    /// its runner waits, and only cancellation of the token ends that wait otherwise.
    /// </summary>
    public  abstract class SNMainStoryboardTemplate
    {
		/// <summary>
		/// Source for the run in progress. NewCts swaps it atomically and cancels the one it
		/// replaces. It is protected, so a subclass can reach the current source.
		/// </summary>
		protected CancellationTokenSource cts;
        /// <summary>
        /// Step that the Run loop calls next. Continue overwrites it with a closure over the next
        /// runner and its state and arguments. One field serves every entry point, so starting a
        /// new run replaces it as well.
        /// </summary>
        Func<CancellationToken, Task> stateRunner;

        #region Run

        /// <summary>
        /// Starts a run at deep-link loading. The returned task completes when the run is
        /// cancelled, through externalToken or by a later RunFrom call, and faults if a step throws
        /// anything other than a cancellation.
        /// </summary>
        public async Task RunFromDeeplink(Uri uri, CancellationToken externalToken)
        {
            // This comes before Continue and Run so that replacing the source first cancels any
            // run still in progress; that earlier Run loop then sees its own token cancelled and
            // stops.
            var token = NewCts(ref cts, externalToken).Token;
            // This only stores the first step, with the uri captured for DeeplinkLoading; nothing
            // runs until Run calls stateRunner.
            Continue(DeeplinkLoadingStateRunner, new DeeplinkLoadingState(), uri);
            // Awaiting keeps the caller's task pending for the whole life of the run, not just the
            // first step.
            await Run(token);
        }

        public async Task RunFromPushNotification(object pushNotification, CancellationToken externalToken)
        {
            var token = NewCts(ref cts, externalToken).Token;
            // The notification object is passed untouched to PushLoading. Its result picks the
            // single-event screen, the event-list screen, or the server screen on failure.
            Continue(PushLoadingStateRunner, new PushLoadingState(), pushNotification);
            await Run(token);
        }

        /// <summary>
        /// Starts at initialization. InitializationState has only a Success result, so the first
        /// step here always leads to the server screen.
        /// </summary>
        public async Task RunFromStart(CancellationToken externalToken)
        {
            var token = NewCts(ref cts, externalToken).Token;
            Continue(InitializationStateRunner, new InitializationState());
            await Run(token);
        }

        /// <summary>
        /// Each pass awaits whatever step is in stateRunner at that moment. A runner's Match
        /// callback sets the field before the runner returns, so the next pass runs the step that
        /// callback chose.
        /// </summary>
        async Task Run(CancellationToken token)
        {
            // GetResult throws TaskCanceledException, which derives from
            // OperationCanceledException, so cancellation ends the run quietly and the RunFrom
            // task completes without an error.
            try
            {
                // The token is checked before every step, so a cancellation that lands between
                // steps also stops the loop, with no exception at all.
                while (!token.IsCancellationRequested)
                {
                    // A step that is awaiting a state's result throws once the token is cancelled,
                    // because GetResult cancels that state's completion source.
                    await stateRunner(token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
				// Other exceptions, for example one thrown by an abstract hook or a Match
				// callback, reach the caller awaiting RunFrom. The bare throw keeps their original
				// stack trace.
				throw;
            }
        }

        #endregion

        #region Continue

        /// <summary>
        /// Records the next step without running it. The lambda captures nextRunner and state, so
        /// every call of this closure gets the same state object. The compiler picks this overload
        /// or the three-argument one by the runner's parameter count: Continue(MapStateRunner, new
        /// MapState()) binds to the MapStateRunner overload that takes only a MapState.
        /// </summary>
        protected void Continue<TState>(Func<CancellationToken,TState,Task> nextRunner, TState state)
        {
			stateRunner = token => nextRunner(token, state);
        }

        /// <summary>
        /// Same as the overload above, for runners that take one extra argument such as a zone,
        /// server, event, uri, secret or code. That argument is captured alongside the state.
        /// </summary>
        protected void Continue<TState, T1>(Func<CancellationToken, TState, T1, Task> nextRunner, TState state, T1 arg1)
        {
			stateRunner = token => nextRunner(token, state, arg1);
        }

        #endregion
        #region State runners

        /// <summary>
        /// Form without a code, reached from ServerState's AddNewServer result. Its only result,
        /// Back, returns to the server screen with a new ServerState.
        /// </summary>
        async Task AddNewServerStateRunner(CancellationToken token, AddNewServerState state)
		{
            // The hook sets up the screen before the wait starts. If it completes the state
            // synchronously, GetResult finds the task already finished and the await continues at
            // once.
            AddNewServer(state);
			var result = await state.GetResult(token);
			// Each transition builds a new state object. A completion source therefore serves one
			// visit only, and a later CompleteWith call on an old state is ignored by
			// TrySetResult.
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// Overload taken when deep-link loading ends with SingIn. The code from the link is
		/// forwarded to the subclass through AddNewServer(state, code).
		/// </summary>
		async Task AddNewServerStateRunner(CancellationToken token, AddNewServerState state, object code)
        {
            AddNewServer(state, code);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// First step of RunFromDeeplink. The uri is handed to the subclass, which decides which of
		/// the three results the link produces.
		/// </summary>
		async Task DeeplinkLoadingStateRunner(CancellationToken token, DeeplinkLoadingState state, Uri uri)
		{
            DeeplinkLoading(state, uri);
			var result = await state.GetResult(token);
			// Callbacks are positional and must follow the order of Result.Match: failed,
			// openvideo, singin. Failed falls back to the server screen, OpenVideo carries the
			// secret on to the video screen, and SingIn carries the code to the add-server screen.
			result.Match(
                () => Continue(ServerStateRunner, new ServerState()),
                (secret) => Continue(DeeplinkVideoStateRunner, new DeeplinkVideoState(), secret),
                (code) => Continue(AddNewServerStateRunner, new AddNewServerState(), code)
            );
		}

		/// <summary>
		/// Shows the video for the secret taken from the deep link, then moves to the server screen
		/// on Back.
		/// </summary>
		async Task DeeplinkVideoStateRunner(CancellationToken token, DeeplinkVideoState state, object secret)
        {
            DeeplinkVideo(state, secret);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// Reached from ServerState's OpenEmergencyNumber result, with the zone that result
		/// carried.
		/// </summary>
		async Task EmergencyNumberStateRunner(CancellationToken token, EmergencyNumberState state, ISNZone zone)
        {
            EmergencyNumber(state, zone);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// ExitState has no CompleteWith method, so this wait ends when the token is cancelled, and
		/// Run then stops.
		/// </summary>
		async Task ExitStateRunner(CancellationToken token, ExitState state)
        {
            Exit(state);
			var result = await state.GetResult(token);
			// Match takes no callbacks, so it selects no next step.
			result.Match();
		}

		/// <summary>
		/// First step of RunFromStart.
		/// </summary>
		async Task InitializationStateRunner(CancellationToken token, InitializationState state)
        {
            Initialization(state);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// Reached from ServerState's OpenLocation result with its zone. Back returns to the server
		/// screen.
		/// </summary>
		async Task LocationStateRunner(CancellationToken token, LocationState state, ISNZone zone)
        {
            Location(state, zone);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// Reached from ServerState's OpenLocationEvents result with its zone. Back returns to the
		/// server screen.
		/// </summary>
		async Task LocationEventsStateRunner(CancellationToken token, LocationEventsState state, ISNZone zone)
        {
            LocationEvents(state, zone);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// Map without a zone, reached from ServerState's OpenMap result and on Back from every map
		/// sub-screen. Back on the map leads to the exit step rather than the server screen; the
		/// OpenServer result is the way to the server screen.
		/// </summary>
		async Task MapStateRunner(CancellationToken token, MapState state)
		{
            Map(state);
			var result = await state.GetResult(token);
			// Order must match MapState.Result.Match: addnewserver, back, openlocation,
			// openserver, opensettings, unauthorized. Every sub-screen returns to a plain
			// MapState, so a zone given to the overload below is not kept after a sub-screen.
			result.Match(() => Continue(MapAddNewServerStateRunner, new MapAddNewServerState()),
                         () => Continue(ExitStateRunner, new ExitState()),
                         (zone) => Continue(MapLocationStateRunner, new MapLocationState(), zone),
                         () => Continue(ServerStateRunner, new ServerState()),
                         () => Continue(MapSettingsStateRunner, new MapSettingsState()),
                         (server) => Continue(MapUnauthorizedStateRunner, new MapUnauthorizedState(), server));
		}

		/// <summary>
		/// Map centred on a zone, reached from ServerState's OpenLocationMap result. It dispatches
		/// results exactly like the overload above.
		/// </summary>
		async Task MapStateRunner(CancellationToken token, MapState state, ISNZone zone)
        {
            Map(state, zone);
			var result = await state.GetResult(token);
			result.Match(() => Continue(MapAddNewServerStateRunner, new MapAddNewServerState()),
                         () => Continue(ExitStateRunner, new ExitState()),
                         (it) => Continue(MapLocationStateRunner, new MapLocationState(), it),
                         () => Continue(ServerStateRunner, new ServerState()),
                         () => Continue(MapSettingsStateRunner, new MapSettingsState()),
                         (server) => Continue(MapUnauthorizedStateRunner, new MapUnauthorizedState(), server));
        }

		/// <summary>
		/// Every screen opened from the map returns to the map on Back, not to the server screen.
		/// </summary>
		async Task MapAddNewServerStateRunner(CancellationToken token, MapAddNewServerState state)
        {
            MapAddNewServer(state);
			var result = await state.GetResult(token);
			result.Match(() => Continue(MapStateRunner, new MapState()));
		}

		/// <summary>
		/// For example, MapState.CompleteWithOpenLocation(zone) creates Result.OpenLocation, whose
		/// Match calls the third callback. Continue then stores MapLocationStateRunner with that
		/// zone. The next Run pass calls MapLocation(state, zone), and its Back stores
		/// MapStateRunner with a new MapState and no zone.
		/// </summary>
		async Task MapLocationStateRunner(CancellationToken token, MapLocationState state, ISNZone zone)
        {
            MapLocation(state, zone);
			var result = await state.GetResult(token);
			result.Match(() => Continue(MapStateRunner, new MapState()));
		}

		/// <summary>
		/// Settings opened from the map; Back returns to the map.
		/// </summary>
		async Task MapSettingsStateRunner(CancellationToken token, MapSettingsState state)
        {
            MapSettings(state);
			var result = await state.GetResult(token);
			result.Match(() => Continue(MapStateRunner, new MapState()));
		}

		/// <summary>
		/// Reached when the map reports Unauthorized; the server from that result is passed on to
		/// MapUnauthorized.
		/// </summary>
		async Task MapUnauthorizedStateRunner(CancellationToken token, MapUnauthorizedState state, ISNServer server)
        {
            MapUnauthorized(state, server);
			var result = await state.GetResult(token);
			result.Match(() => Continue(MapStateRunner, new MapState()));
		}

		/// <summary>
		/// Reached when push loading succeeds with a single event; Back returns to the server
		/// screen.
		/// </summary>
		async Task PushEventStateRunner(CancellationToken token, PushEventState state, ISNEvent itEvent)
        {
            PushEvent(state, itEvent);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// Reached from the SuccessList result. The list value is typed ISNEvent, like a single
		/// event, and is passed to PushEventsList as it is.
		/// </summary>
		async Task PushEventsListStateRunner(CancellationToken token, PushEventsListState state, ISNEvent itEvent)
        {
            PushEventsList(state, itEvent);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// First step of RunFromPushNotification.
		/// </summary>
		async Task PushLoadingStateRunner(CancellationToken token, PushLoadingState state, object pushNotification)
        {
            PushLoading(state, pushNotification);
			var result = await state.GetResult(token);
			// Order follows PushLoadingState.Result.Match: failed, success, successlist. Failed
			// leads to the server screen.
			result.Match(() => Continue(ServerStateRunner, new ServerState()),
                         (itEvent) => Continue(PushEventStateRunner, new PushEventState(), itEvent),
                         (itList) => Continue(PushEventsListStateRunner, new PushEventsListState(), itList));
		}

		/// <summary>
		/// Central step that every screen outside the map group returns to on Back or failure.
		/// </summary>
		async Task ServerStateRunner(CancellationToken token, ServerState state)
		{
            Server(state);
			var result = await state.GetResult(token);
			// Nine callbacks in the order of ServerState.Result.Match. Four of them take an
			// ISNZone, so swapping two still compiles but sends the zone to the wrong screen. Back
			// leads to the exit step, OpenLocationMap opens the map with a zone and OpenMap opens
			// it without one.
			result.Match(() => Continue(AddNewServerStateRunner, new AddNewServerState()),
                         () => Continue(ExitStateRunner, new ExitState()),
                         (zone) => Continue(EmergencyNumberStateRunner, new EmergencyNumberState(), zone),
                         (zone) => Continue(LocationStateRunner, new LocationState(), zone),
                         (zone) => Continue(LocationEventsStateRunner, new LocationEventsState(), zone),
                         (zone) => Continue(MapStateRunner, new MapState(), zone),
                         () => Continue(MapStateRunner, new MapState()),
                         () => Continue(SettingsStateRunner, new SettingsState()),
                         (server) => Continue(UnauthorizedStateRunner, new UnauthorizedState(), server));
		}

		/// <summary>
		/// Settings opened from the server screen; Back returns there.
		/// </summary>
		async Task SettingsStateRunner(CancellationToken token, SettingsState state)
        {
            Settings(state);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		/// <summary>
		/// Receives the server from ServerState's Unauthorized result; Back returns to the server
		/// screen.
		/// </summary>
		async Task UnauthorizedStateRunner(CancellationToken token, UnauthorizedState state, ISNServer server)
        {
            Unauthorized(state, server);
			var result = await state.GetResult(token);
			result.Match(() => Continue(ServerStateRunner, new ServerState()));
		}

		#endregion

		#region States

		/// <summary>
		/// Wraps a TaskCompletionSource that the subclass completes through a state's CompleteWith
		/// methods. Every CompleteWith method uses TrySetResult, so only the first completion
		/// counts; later calls, and calls after a cancellation, are ignored.
		/// </summary>
		public class State<T>
        {
            /// <summary>
            /// Created together with the state, so each state object can deliver one result only.
            /// </summary>
            protected TaskCompletionSource<T> completion = new TaskCompletionSource<T>();

            /// <summary>
            /// Cancels the completion if the token fires while waiting, which makes the await throw
            /// TaskCanceledException. If the token is already cancelled, Register runs the callback
            /// immediately, so the wait fails at once.
            /// </summary>
            public async Task<T> GetResult(CancellationToken token)
            {
                // Disposing the registration after the await removes the callback from the token
                // once this step is over.
                using(token.Register(() => completion.TrySetCanceled()))
				{
					return await completion.Task;
				}
			}
		
			/// <summary>
			/// Returns the bare task without any cancellation hook; the runners use only the token
			/// overload.
			/// </summary>
			public Task<T> GetResult()
			{
				return completion.Task;
			}
        }

        /// <summary>
        /// Each Result family is a closed set of cases. Every subclass's Match calls only the
        /// callback named after it, which is how the runners branch without type checks.
        /// </summary>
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

        /// <summary>
        /// Three outcomes for deep-link loading. OpenVideo and SingIn carry the object taken from
        /// the link into the next step.
        /// </summary>
        public class DeeplinkLoadingState : State<DeeplinkLoadingState.Result>
        {

			#region Completion

            public void CompleteWithFailed()
            {
                completion.TrySetResult(new Result.Failed());
            }

			public void CompleteWithOpenVideo(object secret)
			{
				completion.TrySetResult(new Result.OpenVideo(secret));
			}

            public void CompleteWithSingIn(object code)
            {
                completion.TrySetResult(new Result.SingIn(code));
            }

			#endregion

			public abstract class Result 
            {
                /// <summary>
                /// Every subclass overrides Match with these same three callbacks. Adding a case
                /// means changing this signature, each subclass and DeeplinkLoadingStateRunner
                /// together.
                /// </summary>
                public abstract void Match(Action failed, Action<object>openvideo, Action<object> singin);

                public class Failed : Result
                {
                    public override void Match(Action failed, Action<object> openvideo, Action<object> singin)
                    {
                        failed();
                    }
                }

                public class OpenVideo : Result
                {
                    /// <summary>
                    /// Held only to hand to the openvideo callback.
                    /// </summary>
                    object secret;

                    public OpenVideo(object secret)
                    {
                        this.secret = secret;
                    }

                    public override void Match(Action failed, Action<object> openvideo, Action<object> singin)
                    {
                        openvideo(secret);
                    }
                }

                public class SingIn : Result
                {
                    /// <summary>
                    /// Held only to hand to the singin callback.
                    /// </summary>
                    object code;

                    public SingIn(object code)
                    {
                        this.code = code;
                    }

                    public override void Match(Action failed, Action<object> openvideo, Action<object> singin)
                    {
                        singin(code);
                    }
                }

            }

        }

        /// <summary>
        /// Single Back outcome; the video step always returns to the server screen.
        /// </summary>
        public class DeeplinkVideoState : State<DeeplinkVideoState.Result>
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

        /// <summary>
        /// Single Back outcome.
        /// </summary>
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

        /// <summary>
        /// Has no completion methods, and its Result declares no subclasses here; see
        /// ExitStateRunner for how its wait ends.
        /// </summary>
        public class ExitState : State<ExitState.Result>
        {

			public abstract class Result 
            {
                public abstract void Match();

            }

        }

        /// <summary>
        /// Single Success outcome, which is why startup always reaches the server screen.
        /// </summary>
        public class InitializationState : State<InitializationState.Result>
        {

			#region Completion

            public void CompleteWithSuccess()
            {
                completion.TrySetResult(new Result.Success());
            }

			#endregion

			public abstract class Result 
            {
                public abstract void Match(Action success);

                public class Success : Result
                {
                    public override void Match(Action success)
                    {
                        success();
                    }
                }

            }

        }

        /// <summary>
        /// Single Back outcome.
        /// </summary>
        public class LocationState : State<LocationState.Result>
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

        /// <summary>
        /// Single Back outcome.
        /// </summary>
        public class LocationEventsState : State<LocationEventsState.Result>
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

        /// <summary>
        /// Six outcomes. OpenLocation and Unauthorized carry the zone or server that the next step
        /// needs; the other results carry nothing.
        /// </summary>
        public class MapState : State<MapState.Result>
        {

			#region Completion

            public void CompleteWithAddNewServer()
            {
                completion.TrySetResult(new Result.AddNewServer());
            }

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            public void CompleteWithOpenLocation(ISNZone zone)
            {
                completion.TrySetResult(new Result.OpenLocation(zone));
            }

            public void CompleteWithOpenServer()
            {
                completion.TrySetResult(new Result.OpenServer());
            }

			public void CompleteWithOpenSettings()
			{
				completion.TrySetResult(new Result.OpenSettings());
			}

            public void CompleteWithUnauthorized(ISNServer server)
            {
                completion.TrySetResult(new Result.Unauthorized(server));
            }

			#endregion

			public abstract class Result 
            {
                /// <summary>
                /// Callback order here defines the positional order that both MapStateRunner
                /// overloads must follow.
                /// </summary>
                public abstract void Match(Action addnewserver, Action back, Action<ISNZone> openlocation, Action openserver, Action opensettings, Action<ISNServer> unauthorized);

                public class AddNewServer : Result
                {
                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openlocation, Action openserver, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        addnewserver();
                    }
                }

                public class Back : Result
                {
                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openlocation, Action openserver, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        back();
                    }
                }

                public class OpenLocation : Result
                {
                    /// <summary>
                    /// Held only to hand to the openlocation callback.
                    /// </summary>
                    ISNZone zone;

                    public OpenLocation(ISNZone zone)
                    {
                        this.zone = zone;
                    }

                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openlocation, Action openserver, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        openlocation(zone);
                    }
                }

                public class OpenServer : Result
                {
                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openlocation, Action openserver, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        openserver();
                    }
                }

                public class OpenSettings : Result
                {
                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openlocation, Action openserver, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        opensettings();
                    }
                }

                public class Unauthorized : Result
                {
                    /// <summary>
                    /// Held only to hand to the unauthorized callback.
                    /// </summary>
                    ISNServer server;

                    public Unauthorized(ISNServer server)
                    {
                        this.server = server;
                    }

                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openlocation, Action openserver, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        unauthorized(server);
                    }
                }

            }

        }

        /// <summary>
        /// Single Back outcome, which returns to the map.
        /// </summary>
        public class MapAddNewServerState : State<MapAddNewServerState.Result>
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

        /// <summary>
        /// Single Back outcome, which returns to the map.
        /// </summary>
        public class MapLocationState : State<MapLocationState.Result>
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

        /// <summary>
        /// Single Back outcome, which returns to the map.
        /// </summary>
        public class MapSettingsState : State<MapSettingsState.Result>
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

        /// <summary>
        /// Single Back outcome, which returns to the map.
        /// </summary>
        public class MapUnauthorizedState : State<MapUnauthorizedState.Result>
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

        /// <summary>
        /// Single Back outcome.
        /// </summary>
        public class PushEventState : State<PushEventState.Result>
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

        /// <summary>
        /// Single Back outcome.
        /// </summary>
        public class PushEventsListState : State<PushEventsListState.Result>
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

        /// <summary>
        /// Three outcomes. Success and SuccessList both carry an ISNEvent, and the runner tells
        /// them apart only by which callback Match invokes.
        /// </summary>
        public class PushLoadingState : State<PushLoadingState.Result>
        {

			#region Completion

            public void CompleteWithFailed()
            {
                completion.TrySetResult(new Result.Failed());
            }

			public void CompleteWithSuccess(ISNEvent itEvent)
			{
				completion.TrySetResult(new Result.Success(itEvent));
			}

            public void CompleteWithSuccessList(ISNEvent itList)
            {
                completion.TrySetResult(new Result.SuccessList(itList));
            }

			#endregion

			public abstract class Result 
            {
                public abstract void Match(Action failed, Action<ISNEvent>success, Action<ISNEvent> successlist);

                public class Failed : Result
                {
                    public override void Match(Action failed, Action<ISNEvent> success, Action<ISNEvent> successlist)
                    {
                        failed();
                    }
                }

                public class Success : Result
                {
                    ISNEvent itEvent;

                    public Success(ISNEvent itEvent)
                    {
                        this.itEvent = itEvent;
                    }

                    public override void Match(Action failed, Action<ISNEvent> success, Action<ISNEvent> successlist)
                    {
                        success(itEvent);
                    }
                }

                public class SuccessList : Result
                {
                    ISNEvent itList;

                    public SuccessList(ISNEvent itList)
                    {
                        this.itList = itList;
                    }

                    public override void Match(Action failed, Action<ISNEvent> success, Action<ISNEvent> successlist)
                    {
                        successlist(itList);
                    }
                }

            }

        }

        /// <summary>
        /// Nine outcomes, the most of any state. Four carry an ISNZone, Unauthorized carries an
        /// ISNServer, and the rest carry nothing.
        /// </summary>
        public class ServerState : State<ServerState.Result>
        {

			#region Completion

            public void CompleteWithAddNewServer()
            {
                completion.TrySetResult(new Result.AddNewServer());
            }

            public void CompleteWithBack()
            {
                completion.TrySetResult(new Result.Back());
            }

            public void CompleteWithOpenEmergencyNumber(ISNZone zone)
            {
                completion.TrySetResult(new Result.OpenEmergencyNumber(zone));
            }

            public void CompleteWithOpenLocation(ISNZone zone)
            {
                completion.TrySetResult(new Result.OpenLocation(zone));
            }

            public void CompleteWithOpenLocationEvents(ISNZone zone)
            {
                completion.TrySetResult(new Result.OpenLocationEvents(zone));
            }

            public void CompleteWithOpenLocationMap(ISNZone zone)
            {
                completion.TrySetResult(new Result.OpenLocationMap(zone));
            }

            public void CompleteWithOpenMap()
            {
                completion.TrySetResult(new Result.OpenMap());
            }

			public void CompleteWithOpenSettings()
			{
				completion.TrySetResult(new Result.OpenSettings());
			}

            public void CompleteWithUnauthorized(ISNServer server)
            {
                completion.TrySetResult(new Result.Unauthorized(server));
            }

			#endregion

			public abstract class Result 
            {
                /// <summary>
                /// Callback order here defines the positional order ServerStateRunner must follow;
                /// four parameters share the type Action&lt;ISNZone&gt;.
                /// </summary>
                public abstract void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized);

                public class AddNewServer : Result
                {
                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        addnewserver();
                    }
                }

                public class Back : Result
                {
                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        back();
                    }
                }

                public class OpenEmergencyNumber : Result
                {
                    ISNZone zone;

                    public OpenEmergencyNumber(ISNZone zone)
                    {
                        this.zone = zone;
                    }

                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        openemergencynumber(zone);
                    }
                }

                public class OpenLocation : Result
                {
                    ISNZone zone;

                    public OpenLocation(ISNZone zone)
                    {
                        this.zone = zone;
                    }

                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        openlocation(zone);
                    }
                }

                public class OpenLocationEvents : Result
                {
                    ISNZone zone;

                    public OpenLocationEvents(ISNZone zone)
                    {
                        this.zone = zone;
                    }

                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        openlocationevents(zone);
                    }
                }

                public class OpenLocationMap : Result
                {
                    ISNZone zone;

                    public OpenLocationMap(ISNZone zone)
                    {
                        this.zone = zone;
                    }

                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        openlocationmap(zone);
                    }
                }

                public class OpenMap : Result
                {
                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        openmap();
                    }
                }

                public class OpenSettings : Result
                {
                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        opensettings();
                    }
                }

                public class Unauthorized : Result
                {
                    ISNServer server;

                    public Unauthorized(ISNServer server)
                    {
                        this.server = server;
                    }

                    public override void Match(Action addnewserver, Action back, Action<ISNZone> openemergencynumber, Action<ISNZone> openlocation, Action<ISNZone> openlocationevents, Action<ISNZone> openlocationmap, Action openmap, Action opensettings, Action<ISNServer> unauthorized)
                    {
                        unauthorized(server);
                    }
                }

            }

        }

        /// <summary>
        /// Single Back outcome.
        /// </summary>
        public class SettingsState : State<SettingsState.Result>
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

        /// <summary>
        /// Single Back outcome.
        /// </summary>
        public class UnauthorizedState : State<UnauthorizedState.Result>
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
        /// Each hook receives a new state before its result is awaited. The implementation shows
        /// its screen and later calls one CompleteWith method on that state; calling it
        /// synchronously inside the hook also works.
        /// </summary>
        protected abstract void AddNewServer(AddNewServerState state);
        /// <summary>
        /// Receives the code from a deep link's SingIn result.
        /// </summary>
        protected abstract void AddNewServer(AddNewServerState state, object code);
        protected abstract void DeeplinkLoading(DeeplinkLoadingState state, Uri uri);
        protected abstract void DeeplinkVideo(DeeplinkVideoState state, object secret);
        protected abstract void EmergencyNumber(EmergencyNumberState state, ISNZone zone);
        protected abstract void Exit(ExitState state);
        protected abstract void Initialization(InitializationState state);
        protected abstract void Location(LocationState state, ISNZone zone);
        protected abstract void LocationEvents(LocationEventsState state, ISNZone zone);
        /// <summary>
        /// Map hook without a zone; the overload below gets the zone from ServerState's
        /// OpenLocationMap result.
        /// </summary>
        protected abstract void Map(MapState state);
        protected abstract void Map(MapState state, ISNZone zone);
        protected abstract void MapAddNewServer(MapAddNewServerState state);
        protected abstract void MapLocation(MapLocationState state, ISNZone zone);
        protected abstract void MapSettings(MapSettingsState state);
        protected abstract void MapUnauthorized(MapUnauthorizedState state, ISNServer server);
        protected abstract void PushEvent(PushEventState state, ISNEvent itEvent);
        /// <summary>
        /// Receives the value from PushLoadingState's SuccessList result.
        /// </summary>
        protected abstract void PushEventsList(PushEventsListState state, ISNEvent itEvent);
        protected abstract void PushLoading(PushLoadingState state, object pushNotification);
        protected abstract void Server(ServerState state);
        protected abstract void Settings(SettingsState state);
        protected abstract void Unauthorized(UnauthorizedState state, ISNServer server);
        #endregion
		#region Utils

		/// <summary>
		/// Swaps in a fresh source and cancels the previous one, so starting a new run (from
		/// launch, deep link or push) stops any run already in progress. With no tokens it makes a
		/// standalone source; otherwise it links to the given tokens so cancelling any of them
		/// cancels the run. The old source is cancelled and disposed.
		/// </summary>
		static CancellationTokenSource NewCts(ref CancellationTokenSource cts, params CancellationToken[] tokens)
		{
			// The RunFrom methods each pass one token, so they always take the linked branch. A
			// default external token still yields a working source, which then cancels only
			// through a later NewCts call.
			var newCts = tokens.Length == 0
				? new CancellationTokenSource()
				: CancellationTokenSource.CreateLinkedTokenSource(tokens);
			// Exchange stores the new source and returns the old one in one step, so two
			// concurrent callers each cancel a different previous source rather than the same one
			// twice.
			var oldCts = Interlocked.Exchange(ref cts, newCts);
			if (oldCts != null)
			{
				// Cancel runs the old source's registrations, including the TrySetCanceled
				// callback of the earlier run's pending GetResult.
				oldCts.Cancel();
				oldCts.Dispose();
			}
			return newCts;
		}

		#endregion
	}
}
