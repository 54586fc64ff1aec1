/*
 * The tray application: creates the app's parts once at start-up and joins them. The refresh token
 * lives beside AppState's state.json; the dictation pipeline reports its state into the tray's view
 * model; the tray popup's buttons open Settings or the welcome window, sign out, apply a downloaded
 * update or quit; the update service's announcement shows "Restart to update". On first run the
 * welcome window and the tray welcome balloon are shown once each. While signed in, the tray shows
 * the account's email and subscription line, and one realtime channel refreshes the commands or
 * the subscription line when their rows change elsewhere.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using Peltato.App.Dictation;
using Peltato.App.Logging;
using Peltato.App.Storage;
using Peltato.App.Tray;
using Peltato.App.Updates;
using Peltato.Core.Auth;
using Peltato.Core.Realtime;
using Peltato.Core.Subscription;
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
    private SubscriptionService _subscriptions = null!;
    private RealtimeClient _realtime = null!;
    private SettingsWindow? _settings;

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
            onAfterDictation: () => _ = RefreshSubscriptionAsync(),
            onSessionExpired: () =>
            {
                // The refresh token is no longer good: forget it and ask the user to sign in again.
                SignOut();
                OpenSettings();
            });
        _subscriptions = new SubscriptionService();
        _realtime = new RealtimeClient(_auth.GetAccessTokenAsync)
        {
            Log = PeltatoLog.Log.Information,
            LogWarning = PeltatoLog.Log.Warning,
        };
        _realtime.Start();

        _updates = new UpdateService(PeltatoLog.Log.Information, PeltatoLog.Log.Warning);
        _updates.UpdatePending += () =>
            Dispatcher.BeginInvoke(() => _tray.UpdateAvailableVisibility = Visibility.Visible);

        _trayHost = new TrayIconHost(_tray,
            openSettings: OpenSettings,
            openWelcome: () => new WelcomeWindow().Show(),
            signOut: SignOut,
            quit: Quit,
            onPopupOpening: () => _ = RefreshSubscriptionAsync(),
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

        if (_auth.HasSession) _ = ShowAccountAsync();
        else ShowSignedOut();
    }

    private void OpenSettings()
    {
        if (_settings is not null)
        {
            _settings.Activate();
            return;
        }
        _settings = new SettingsWindow(_auth, _pipeline, async () =>
        {
            await _pipeline.RefreshCommandsAsync();
            await ShowAccountAsync();
        });
        _settings.Closed += (_, _) => _settings = null;
        _settings.Show();
        _settings.Activate();
    }

    /// <summary>
    /// Brings the tray and the realtime channel up to the signed-in account. The token fetch also
    /// mints the session (and so the email) after a start with only a stored refresh token.
    /// </summary>
    private async Task ShowAccountAsync()
    {
        try
        {
            await _auth.GetAccessTokenAsync();
            _tray.Email = _auth.UserEmail ?? "Signed in";
            await RefreshSubscriptionAsync();
            await _realtime.UnsubscribeAllAsync();
            var own = $"user_id=eq.{_auth.UserId}";
            await _realtime.SubscribeAsync($"user:{_auth.UserId}",
                [
                    new PostgresChangeSpec("*", "public", "commands", own),
                    new PostgresChangeSpec("*", "public", "subscriptions", own),
                    new PostgresChangeSpec("*", "public", "usage_meters", own),
                ],
                table => Dispatcher.BeginInvoke(() =>
                    _ = table == "commands" ? _pipeline.RefreshCommandsAsync() : RefreshSubscriptionAsync()));
        }
        catch (Exception ex)
        {
            PeltatoLog.Log.Warning(ex, "could not load the account");
            // A refused refresh token has been forgotten by now.
            if (!_auth.HasSession) ShowSignedOut();
        }
    }

    private void SignOut()
    {
        _auth.SignOut();
        ShowSignedOut();
    }

    private void ShowSignedOut()
    {
        _tray.Email = "Not signed in";
        _tray.SubscriptionLine = "Sign in from Settings";
        _tray.SubscriptionGlyph = "";
        _ = _realtime.UnsubscribeAllAsync();
        _settings?.ShowAccount();
    }

    /// <summary>Fetches the subscription state into the tray's line; skipped while signed out.</summary>
    private async Task RefreshSubscriptionAsync()
    {
        if (!_auth.HasSession) return;
        SubscriptionState state;
        try { state = await _subscriptions.FetchAsync(await _auth.GetAccessTokenAsync()); }
        catch (Exception ex)
        {
            PeltatoLog.Log.Warning(ex, "subscription refresh failed");
            return;
        }
        var (line, glyph, color) = state switch
        {
            SubscriptionState.Subscribed { CancelAtPeriodEnd: true } s =>
                ($"Subscribed, ends {s.PeriodEnd?.LocalDateTime.ToShortDateString() ?? "at period end"}", "●", Color.FromRgb(0xE0, 0x8A, 0x00)),
            SubscriptionState.Subscribed => ("Subscribed", "●", Color.FromRgb(0x2E, 0x9E, 0x4F)),
            SubscriptionState.Grandfathered => ("Early supporter, free for life", "★", Color.FromRgb(0x2E, 0x9E, 0x4F)),
            SubscriptionState.NotSubscribed t when t.TrialSecondsUsed >= t.TrialLimitSeconds =>
                ("Free trial used up", "●", Color.FromRgb(0xC0, 0x30, 0x30)),
            SubscriptionState.NotSubscribed t =>
                ($"Free trial: {t.TrialSecondsUsed / 60} of {t.TrialLimitSeconds / 60} min used", "●", Color.FromRgb(0x1F, 0x6F, 0xC0)),
            _ => ("Subscription unknown", "?", Color.FromRgb(0x88, 0x88, 0x88)),
        };
        _tray.SubscriptionLine = line;
        _tray.SubscriptionGlyph = glyph;
        _tray.SubscriptionGlyphBrush = new SolidColorBrush(color);
    }

    private void Quit()
    {
        PeltatoLog.Log.Information("=== Peltato quitting ===");
        _updates.Dispose();
        _settings?.Close();
        _realtime.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        _subscriptions.Dispose();
        _pipeline.Dispose();
        _trayHost.Dispose();
        _auth.Dispose();
        Shutdown();
    }
}
