/*
 * Polls a Velopack update feed on a timer, downloads any newer release in the background, and
 * holds it until the caller asks to install it. Start arms the timer only for an installed build,
 * and each tick runs CheckOnceAsync. That method checks, downloads, then records the release in
 * _pendingUpdate and raises UpdatePending. ApplyAndRestart reads the same field to hand the
 * release back to the manager, and Dispose only stops further polling.
 */
using Velopack;

namespace Peltato.App.Updates;

/// <summary>
/// Checks the update feed for a newer Peltato build (via Velopack), downloads it quietly in the
/// background, and exposes a flow that applies the update + restarts Peltato on demand.
/// Polling and auto-apply behavior are deliberately decoupled — this service only announces
/// "an update is ready"; the caller decides when to apply.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Release hosting URL. Velopack appends its own feed path (e.g. <c>/releases.win.json</c>,
    /// <c>/Peltato-&lt;version&gt;-full.nupkg</c>) to whatever this is pointed at.
    /// </summary>
    public const string UpdateFeedUrl = "https://dl.updates.example/win/";

    /// <summary>
    /// Built once against the feed URL; every check, download and apply in this class goes through
    /// this one instance.
    /// </summary>
    private readonly UpdateManager _manager;
    private readonly Action<string> _log;
    private readonly Action<Exception, string> _logWarn;
    /// <summary>
    /// Null until Start arms it and again after Dispose; Start treats a non-null value as already
    /// started.
    /// </summary>
    private System.Threading.Timer? _pollTimer;
    /// <summary>
    /// Set only after a download completes; once set, later polls return early and ApplyAndRestart
    /// can proceed.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    /// <summary>Raised (on whatever thread the download finished on) once an update is downloaded and ready to install.</summary>
    public event Action? UpdatePending;

    public bool IsUpdatePending => _pendingUpdate != null;

    public UpdateService(Action<string> log, Action<Exception, string> logWarn)
    {
        _manager = new UpdateManager(UpdateFeedUrl);
        _log = log;
        _logWarn = logWarn;
    }

    /// <summary>Check 30 seconds after start, then every 6 hours. Ignored when not running as an installed Velopack build (e.g. <c>dotnet run</c>).</summary>
    public void Start()
    {
        // A repeated Start call keeps the first timer instead of stacking a second poll schedule.
        if (_pollTimer != null) return;
        if (!_manager.IsInstalled)
        {
            _log("[updates] not running an installed build (e.g. dotnet run) — skipping update checks");
            return;
        }
        // The returned task is discarded, so CheckOnceAsync catches everything itself and reports
        // failures through _logWarn.
        _pollTimer = new System.Threading.Timer(_ => _ = CheckOnceAsync(),
            null,
            TimeSpan.FromSeconds(30),
            TimeSpan.FromHours(6));
    }

    private async Task CheckOnceAsync()
    {
        if (_pendingUpdate != null) return; // already have one waiting
        try
        {
            var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result means the feed offers nothing newer than the installed version.
            if (info == null)
            {
                _log("[updates] no update available");
                return;
            }
            _log($"[updates] update found: {info.TargetFullRelease.Version}");
            await _manager.DownloadUpdatesAsync(info).ConfigureAwait(false);
            _log("[updates] update downloaded, ready to install on restart");
            _pendingUpdate = info; // only set once download succeeds, so ApplyAndRestart never sees an unverified pending update
            UpdatePending?.Invoke();
        }
        catch (Exception ex)
        {
            // A failure in either the check or the download leaves _pendingUpdate unset, so the
            // next tick starts over from the check.
            _logWarn(ex, "[updates] check failed");
        }
    }

    /// <summary>Swap in the downloaded update and restart Peltato. No-op if none is pending.</summary>
    public void ApplyAndRestart()
    {
        // The pattern both tests for null and copies the field into a local that the apply call
        // uses.
        if (_pendingUpdate is not { } info)
        {
            _log("[updates] ApplyAndRestart called with no pending update — no-op");
            return;
        }
        _log("[updates] applying update + restarting");
        // Velopack exits this process to swap in the downloaded files and then relaunches the app.
        _manager.ApplyUpdatesAndRestart(info);
    }

    public void Dispose()
    {
        // Only the poll timer is released; a recorded pending update stays in place, so
        // ApplyAndRestart still works afterwards.
        _pollTimer?.Dispose();
        _pollTimer = null;
    }
}
