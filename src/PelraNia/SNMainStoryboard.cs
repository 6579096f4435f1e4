/*
 * Drives the app's top-level navigation by overriding one handler per state of the template
 * storyboard. Each handler shows a screen or a child storyboard and wires its callbacks to the
 * state's CompleteWith methods, which pick the next state. Screens reach the host through MainPage
 * and the setter passed to the constructor; child storyboards get the same setter and run with
 * cts.Token. The deeplink, push and initialization states show a wait screen, do async work, then
 * complete the state, and errors are logged and turned into a failed result.
 */
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia.Models;

namespace PelraNia {

    internal class SNMainStoryboard : SNMainStoryboardTemplate {

        /// <summary>
        /// Write-only: assigning a screen only forwards it to _setter, so the host decides how it
        /// is displayed.
        /// </summary>
        TORVITRO.GGScreen MainPage { set => _setter(value); }

        /// <summary>
        /// Replaced by the constructor argument; child storyboards are given this same delegate so
        /// they can set pages themselves.
        /// </summary>
        System.Action<TORVITRO.GGScreen> _setter = it => { };

        /// <summary>
        /// Each field is passed with a fresh instance to the SNUtils show helpers. Some fields
        /// serve two states: eventsStoryboard, locationStoryboard, settingsStoryboard,
        /// addServerScreen and unauthorizedScreen are reused by the matching Push, Map or plain
        /// handlers below.
        /// </summary>
        readonly GGSerialDisposable<SNWaitScreen> waitScreen = new();
        readonly GGSerialDisposable<SNServerScreen> serverScreen = new();
        readonly GGSerialDisposable<SNEmergencyNumberScreen> emergencyNumberScreen = new();
        readonly GGSerialDisposable<SNUnauthorizedScreen> unauthorizedScreen = new();
        readonly GGSerialDisposable<SNMapScreen> mapScreen = new();
        readonly GGSerialDisposable<SNVideoStoryboard> videoStoryboard = new();
        readonly GGSerialDisposable<SNSettingsStoryboard> settingsStoryboard = new();
        readonly GGSerialDisposable<SNAddServerScreen> addServerScreen = new();
        readonly GGSerialDisposable<SNLocationStoryboard> locationStoryboard = new();
        readonly GGSerialDisposable<SNEventsStoryboard> eventsStoryboard = new();
        readonly GGSerialDisposable<SNFullEventStoryboard> fullEventStoryboard = new();

        public SNMainStoryboard(System.Action<TORVITRO.GGScreen> setter)
        {
            _setter = setter;
        }

        /// <summary>
        /// The handler is async void, so the template cannot await it; completion happens only
        /// through the state's CompleteWith calls.
        /// </summary>
        protected override async void DeeplinkLoading(DeeplinkLoadingState state, System.Uri uri)
        {
            MainPage = SNUtils.StoryboardShowPage(waitScreen, new SNWaitScreen(Localization.T("Loading")), state.GetResult);

            try {

                // The link resolves to one of two branches: the first loads a video payload, and
                // the second hands its value straight to the sign-in completion.
                await SNDeeplink.FromAnyLink(uri).MatchAsync
                (
                    async it => {
                        var payload = await SNDeeplinkLoader.LoadDeeplinkAsync(it);
                        // A null payload means the link led nowhere, so the state fails instead of
                        // opening a video.
                        if (payload != null) {
                            state.CompleteWithOpenVideo(payload);
                        } else {
                            state.CompleteWithFailed();
                        }
                    },
                    async it => {
                        state.CompleteWithSingIn(it); 
                        // The state is already completed here; the short delay only gives this
                        // handler an await, so it returns a Task like the first branch.
                        await Task.Delay(1);
                    }
                );

            } catch (System.Exception exc) {
                // A throw while parsing, loading or inside a branch still completes the state as
                // failed.
                TORVITRO.GGDebug.LogException(exc);
                state.CompleteWithFailed();
            }
        }

        protected override void DeeplinkVideo(DeeplinkVideoState state, object secret)
        {
            // The secret must be a Tuple of channel and time; any other object throws
            // InvalidCastException. Playback starts five seconds early, so a time of 12:00:10
            // opens at 12:00:05.
            var payload = (System.Tuple<PelraNia.Interfaces.ISNChannel, System.DateTime>)secret;
            SNUtils.StoryboardShowStoryboard(videoStoryboard, new SNVideoStoryboard(_setter) {
                BackAction = state.CompleteWithBack,
                Channel = payload.Item1,
                Time = payload.Item2.AddSeconds(-5),
            }, it => it.RunFromStartVideo, cts.Token);
        }

        protected override async void PushLoading(PushLoadingState state, object pushNotification)
        {
            MainPage = SNUtils.StoryboardShowPage(waitScreen, new SNWaitScreen(Localization.T("Loading")), state.GetResult);

            try {

                // The notification object must be a string-to-string Dictionary, or the cast
                // throws and the outer catch fails the state.
                var payload = await SNPushNotification.LoadNotificationAsync((System.Collections.Generic.Dictionary<string, string>)pushNotification);
                if (payload != null)
                {
                    // This is set before either success result, so it holds even if the event
                    // lookup below fails.
                    SNServerScreen.LastServerId = payload.Channel.Zone.Organization.Server.ServerId;

                    // Errors in the event lookup are logged and fall through to the single-event
                    // result rather than failing the state.
                    try {
                        var level = payload.Channel.Zone.Organization.DevicesLevel;
                        // The window runs from 15 minutes before the pushed event up to its start;
                        // for a start of 10:30 it is 10:15 to 10:30.
                        var filter = new Interfaces.SNEventFilter(120, payload.Channel.Zone) {
                            Since = payload.StartTime.AddMinutes(-15),
                            Until = payload.StartTime,
                        };

                        var events = SNUtils.GetEvents(filter);
                        await events.UpdateAsync();

                        // The loaded events are filtered again here, by the organization's device
                        // level and the same window, so only these bounds decide the count.
                        var filtered = events
                            .Where(it => it.Level >= level)
                            .Where(it => it.StartTime >= filter.Since)
                            .Where(it => it.StartTime <= filter.Until)
                            .ToArray();

                        // Three or more matching events open the list view; zero to two fall
                        // through to the single-event view.
                        if (filtered.Length > 2) {
                            GGDebug.Trace($"----------- PushLoading ---------- filtered: {filtered.Length}, level:{level}, e.Level:{payload.Level}");
                            state.CompleteWithSuccessList(payload);
                            return;
                        }

                    } catch (System.Exception exc) {
                        TORVITRO.GGDebug.LogException(exc);
                    }

                    state.CompleteWithSuccess(payload);

                } else {
                    state.CompleteWithFailed();
                }

            } catch (System.Exception exc) {
                TORVITRO.GGDebug.LogException(exc);
                state.CompleteWithFailed();
            }
        }

        /// <summary>
        /// Until is set one second past the event's start, e.g. 10:30:00 becomes 10:30:01, and no
        /// Since is set.
        /// </summary>
        protected override void PushEventsList(PushEventsListState state, Interfaces.ISNEvent itEvent) => SNUtils.StoryboardShowStoryboard(
            eventsStoryboard,
            new SNEventsStoryboard(_setter) {
                BackAction = state.CompleteWithBack,
                Filter = new(120, itEvent.Channel.Zone) {
                    Until = itEvent.StartTime.AddSeconds(1),
                }
            },
            it => it.RunFromStart,
            cts.Token
        );

        /// <summary>
        /// The full-event view gets a list holding only this event.
        /// </summary>
        protected override void PushEvent(PushEventState state, Interfaces.ISNEvent itEvent) => SNUtils.StoryboardShowStoryboard(
            fullEventStoryboard,
            new SNFullEventStoryboard(_setter) {
                BackAction = state.CompleteWithBack,
                Event = itEvent,
                Events = new[] { itEvent },
            },
            it => it.RunFromStart,
            cts.Token
        );

        /// <summary>
        /// The state always completes with success, even when loading servers or config throws.
        /// </summary>
        protected override async void Initialization(InitializationState state)
        {
            MainPage = SNUtils.StoryboardShowPage(waitScreen, new SNWaitScreen(Localization.T("Loading")), state.GetResult);

            try {

                var servers = await SNServerCollection.GetAll();
                // The config request starts only after the server list has loaded.
                var configTask = SNRemoteConfig.GetConfigAsync();

                try {

                    // A server is created from remote config only when none are stored yet.
                    if (servers.Count == 0) {

                        // Waits at most five seconds; if the config has not arrived by then, no
                        // server is created and the config task is left running.
                        await GGUtils.WhenAny(new Task[] { configTask, Task.Delay(System.TimeSpan.FromSeconds(5)) });

                        if (configTask.IsCompleted)
                        {
                            // Config is fetched a second time rather than read from configTask;
                            // configTask has already finished here, so this await adds no further
                            // wait on that first request.
                            var remoteConfig = await SNRemoteConfig.GetConfigAsync();

                            // Address and credentials all come from the remote config.
                            await SNServerCollection.CreateServer2(remoteConfig.ServerAddr, remoteConfig.Username, remoteConfig.Password);
                        }
                    }

                } catch (System.Exception exc) {
                    TORVITRO.GGDebug.LogException(exc);
                }

            } catch (System.Exception exc) {
                TORVITRO.GGDebug.LogException(exc);
            }

            // Reached after every caught error, so startup never stalls on the wait screen.
            state.CompleteWithSuccess();
        }

        /// <summary>
        /// Exit only asks SNQuitAppService to quit and completes no state.
        /// </summary>
        protected override void Exit(ExitState state) => SNQuitAppService.Quit();

        /// <summary>
        /// Every server-screen callback maps one-to-one onto a state transition; state.GetResult is
        /// passed with the screen, as in every page shown here.
        /// </summary>
        protected override void Server(ServerState state) => MainPage = SNUtils.StoryboardShowPage(serverScreen,
            new SNServerScreen {
                BackAction = state.CompleteWithBack,
                OpenSettingsAction = state.CompleteWithOpenSettings,
                OpenLocationAction = state.CompleteWithOpenLocation,
                OpenLocationEventsAction = state.CompleteWithOpenLocationEvents,
                OpenLocationMapAction = state.CompleteWithOpenLocationMap,
                OpenEmergencyNumberAction = state.CompleteWithOpenEmergencyNumber,
                OpenAddServerAction = state.CompleteWithAddNewServer,
                OpenMapAction = state.CompleteWithOpenMap,
                UnauthorizedAction = state.CompleteWithUnauthorized,
            },
            state.GetResult
        );

        protected override void Settings(SettingsState state) => SNUtils.StoryboardShowStoryboard(
            settingsStoryboard,
            new SNSettingsStoryboard(_setter) { BackAction = state.CompleteWithBack },
            it => it.RunFromStart,
            cts.Token);

        protected override void AddNewServer(AddNewServerState state, object code)
        {
            // The screen is shown before the auto-login below, because AutoLogin is called on the
            // instance stored in addServerScreen.
            MainPage = SNUtils.StoryboardShowPage(addServerScreen, new SNAddServerScreen {
                BackAction = state.CompleteWithBack,
            }, state.GetResult);

            // Only a SingInPayload, like the one the deeplink sign-in branch completes with,
            // triggers auto-login; null or any other code just shows the screen.
            if (code is SNDeeplink.SingInPayload signIn) {
                addServerScreen.Disposable.AutoLogin(signIn.ServerHost, signIn.Username, signIn.Password);
            }
        }

        /// <summary>
        /// No code is passed, so the screen opens without auto-login.
        /// </summary>
        protected override void AddNewServer(AddNewServerState state) => AddNewServer(state, null);

        /// <summary>
        /// The lambda captures zone and turns RunFromStart(zone, token) into a token-only delegate
        /// for the helper.
        /// </summary>
        protected override void Location(LocationState state, Interfaces.ISNZone zone) => SNUtils.StoryboardShowStoryboard(
            locationStoryboard,
            new SNLocationStoryboard(_setter) { BackAction = state.CompleteWithBack, },
            it => { return token => it.RunFromStart(zone, token); },
            cts.Token);

        protected override void LocationEvents(LocationEventsState state, Interfaces.ISNZone zone) => SNUtils.StoryboardShowStoryboard(eventsStoryboard,
            new SNEventsStoryboard(_setter) {
                BackAction = state.CompleteWithBack,
                Filter = new(120, zone),
            },
            it => it.RunFromStart,
            cts.Token
        );

        protected override void EmergencyNumber(EmergencyNumberState state, Interfaces.ISNZone zone) => MainPage = SNUtils.StoryboardShowPage(
            emergencyNumberScreen, new SNEmergencyNumberScreen(zone) { BackAction = state.CompleteWithBack }, state.GetResult);

        protected override void Unauthorized(UnauthorizedState state, Interfaces.ISNServer server) => MainPage = SNUtils.StoryboardShowPage(
            unauthorizedScreen, new SNUnauthorizedScreen(server) { BackAction = state.CompleteWithBack }, state.GetResult);

        /// <summary>
        /// Shows the same unauthorized screen as the Unauthorized state, sharing its field.
        /// </summary>
        protected override void MapUnauthorized(MapUnauthorizedState state, Interfaces.ISNServer server) => MainPage = SNUtils.StoryboardShowPage(
            unauthorizedScreen, new SNUnauthorizedScreen(server) { BackAction = state.CompleteWithBack }, state.GetResult);

        /// <summary>
        /// Without a zone, the map highlights no location.
        /// </summary>
        protected override void Map(MapState state) => Map(state, null);

        protected override void Map(MapState state, Interfaces.ISNZone zone) => MainPage = SNUtils.StoryboardShowPage(mapScreen,
            new SNMapScreen {
                BackAction = state.CompleteWithBack,
                OpenServerAction = state.CompleteWithOpenServer,
                OpenLocationAction = state.CompleteWithOpenLocation,
                OpenAddServerAction = state.CompleteWithAddNewServer,
                OpenSettingsAction = state.CompleteWithOpenSettings,
                UnauthorizedAction = state.CompleteWithUnauthorized,
                HighlightedLocation = zone,
            },
            state.GetResult
        );

        protected override void MapLocation(MapLocationState state, Interfaces.ISNZone zone) => SNUtils.StoryboardShowStoryboard(
            locationStoryboard,
            new SNLocationStoryboard(_setter) { BackAction = state.CompleteWithBack, },
            it => token => it.RunFromStart(zone, token),
            cts.Token);

        protected override void MapSettings(MapSettingsState state) => SNUtils.StoryboardShowStoryboard(
            settingsStoryboard,
            new SNSettingsStoryboard(_setter) { BackAction = state.CompleteWithBack },
            it => it.RunFromStart,
            cts.Token);

        /// <summary>
        /// Unlike AddNewServer, this path takes no code, so it never auto-logs in.
        /// </summary>
        protected override void MapAddNewServer(MapAddNewServerState state) => MainPage = SNUtils.StoryboardShowPage(addServerScreen, new SNAddServerScreen {
            BackAction = state.CompleteWithBack,
        }, state.GetResult);
    }
}
