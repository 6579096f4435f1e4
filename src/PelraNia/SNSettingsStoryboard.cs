/*
 * Runs the settings flow, where each override shows one screen via SNUtils.StoryboardShowPage and
 * hands the result to the parent through the constructor's setter. Each call passes the screen's
 * holder, a freshly built screen whose callbacks complete the current state, and state.GetResult.
 * Exit stops the flow, then raises BackAction, and Dispose stops it before disposing the four
 * holders.
 */
using System;
using TORVITRO;

namespace PelraNia;

internal class SNSettingsStoryboard : SNSettingsStoryboardTemplate, IDisposable
{
    #region --Interface--

    /// <summary>
    /// Back <see cref="Action"/>
    /// </summary>
    public Action BackAction;

    /// <summary>
    /// Сеттер <see cref="GGScreen"/> для родительского стад-борда (SNMainStoryboard)
    /// </summary>
    private GGScreen MainPage
    {
        // Write-only: each assigned screen goes straight to _setter.
        set => _setter(value);
    }

    public SNSettingsStoryboard(Action<GGScreen> setter)
    {
        _setter = setter;
    }

    /// <summary>
    /// No-op default, replaced by the setter given to the only constructor.
    /// </summary>
    private Action<GGScreen> _setter
        = _ => {};

    #endregion
    #region --Vars--

    /// <summary>
    /// One holder per screen, each passed to StoryboardShowPage and disposed in Dispose.
    /// </summary>
    private readonly GGSerialDisposable<SNEditServersScreen2>
        editServersScreen = new();

    private readonly GGSerialDisposable<SNAddServerScreen>
        addServerScreen = new();

    private readonly GGSerialDisposable<SNPasscodeEditScreen>
        passcodeEditScreen = new();

    private readonly GGSerialDisposable<SNEmergencyNumberScreen>
        emergencyNumberScreen = new();

    #endregion
    #region --Disposable--

    public void Dispose()
    {
        // The flow is stopped before its holders are disposed.
        Stop();

        editServersScreen.Dispose();
        addServerScreen.Dispose();
        passcodeEditScreen.Dispose();
        emergencyNumberScreen.Dispose();
    }

    #endregion
    #region --Methods--

    protected override void Exit(ExitState state)
    {
        Stop();

        BackAction.TryInvoke();
    }

    protected override void Settings(SettingsState state)
    {
        // Each of the four navigation callbacks completes the settings state toward the matching
        // screen or back.
        MainPage = SNUtils.StoryboardShowPage(editServersScreen, new SNEditServersScreen2
        {
            BackAction = state.CompleteWithBack,
            OpenAddServerAction = state.CompleteWithAddNewServer,
            OpenEditPasscodeAction = state.CompleteWithOpenEditPasscode,
            OpenEmergencyNumberAction = state.CompleteWithOpenEmergencyNumber
            
        }, state.GetResult);
    }

    protected override void AddNewServer(AddNewServerState state)
    {
        // Only a back action is wired, so leaving this screen always completes back.
        MainPage = SNUtils.StoryboardShowPage(addServerScreen, new SNAddServerScreen
        {
            BackAction = state.CompleteWithBack

        }, state.GetResult);
    }

    protected override void EditPasscode(EditPasscodeState state)
    {
        MainPage = SNUtils.StoryboardShowPage(passcodeEditScreen, new SNPasscodeEditScreen
        {
            BackAction = state.CompleteWithBack

        }, state.GetResult);
    }

    protected override void EmergencyNumber(EmergencyNumberState state)
    {
        // Constructed with null and only a back callback.
        MainPage = SNUtils.StoryboardShowPage(emergencyNumberScreen, new SNEmergencyNumberScreen(null)
        {
            BackAction = state.CompleteWithBack

        }, state.GetResult);
    }

    #endregion
}
