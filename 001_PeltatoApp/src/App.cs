/*
 * The tray application: creates the app's parts once at start-up and joins them. The refresh token
 * lives beside AppState's state.json; the dictation pipeline reports its state into the tray's view
 * model; the tray popup's buttons open the welcome window, sign out, apply a downloaded update or
 * quit; the update service's announcement shows "Restart to update". On first run the welcome
 * window and the tray welcome balloon are shown once each.
 */
using System.IO;
using System.Windows;
using Peltato.App.Dictation;
using Peltato.App.Logging;
using Peltato.App.Storage;
using Peltato.App.Tray;
using Peltato.App.Updates;
using Peltato.Core.Auth;
using Peltato.Core.Telemetry;

namespace Peltato.App;

public sealed class App : Application
{
    private AppState _state = null!;
    private AuthService _auth = null!;
    private TrayViewModel _tray = null!;
    private DictationPipeline _pipeline = null!;
    private TrayIconHost _trayHost = null!;
    private UpdateService _updates = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A tray app has no main window; it ends only through Quit.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        PeltatoLog.Log.Information("=== Peltato starting ===");

        _state = AppState.Load();
        _auth = new AuthService(new RefreshTokenFile(
            Path.Combine(Path.GetDirectoryName(_state.FilePath)!, "refresh_token")));
        UsageReporter.Configure(_auth.GetAccessTokenAsync);

        _tray = new TrayViewModel();
        _pipeline = new DictationPipeline(_auth, Dispatcher,
            onDictationStateChanged: state => _tray.DictationState = state,
            onAfterDictation: () => PeltatoLog.Log.Information("dictation done"),
            onSessionExpired: () => PeltatoLog.Log.Warning("session expired"));

        _updates = new UpdateService(PeltatoLog.Log.Information, PeltatoLog.Log.Warning);
        _updates.UpdatePending += () =>
            Dispatcher.BeginInvoke(() => _tray.UpdateAvailableVisibility = Visibility.Visible);

        _trayHost = new TrayIconHost(_tray,
            openSettings: () => { },
            openWelcome: () => new WelcomeWindow().Show(),
            signOut: _auth.SignOut,
            quit: Quit,
            onPopupOpening: () => { },
            applyUpdate: _updates.ApplyAndRestart);
        _updates.Start();

        if (!_state.WelcomeWindowShown)
        {
            new WelcomeWindow().Show();
            _state.WelcomeWindowShown = true;
        }
        if (!_state.TrayWelcomeShown)
        {
            _trayHost.ShowBalloon("Peltato is running", "Hold Ctrl + Win to dictate, release to paste.");
            _state.TrayWelcomeShown = true;
        }
        _state.Save();
    }

    private void Quit()
    {
        PeltatoLog.Log.Information("=== Peltato quitting ===");
        _updates.Dispose();
        _pipeline.Dispose();
        _trayHost.Dispose();
        _auth.Dispose();
        Shutdown();
    }
}
