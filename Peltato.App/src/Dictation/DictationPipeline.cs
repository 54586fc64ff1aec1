/*
 * Runs the hold-to-dictate loop: hotkey events start audio capture, and on release the recorded
 * WAV goes to the transcription client, optionally through the assist client, and the resulting
 * text is pasted into the focused app. Each press resets the timing fields and bumps a dictation
 * ID. The async release handler snapshots that ID and, after every await, touches the HUD only if
 * no newer press has taken over. Command-letter and Shift events only repaint the HUD; the release
 * reads the hotkey's flags to choose the path. Every release that gets past the stop-and-collect
 * step ends in exactly one telemetry event, and HTTP 402 and 401 branch to a subscribe modal or to
 * the session-expired callback.
 */
using System.Diagnostics;
using System.Net;
using Peltato.App.Audio;
using Peltato.App.Dialogs;
using Peltato.App.Dictation;
using Peltato.App.Hotkey;
using Peltato.App.Hud;
using Peltato.App.Input;
using Peltato.App.Logging;
using Peltato.Core;
using Peltato.Core.Auth;
using Peltato.Core.Commands;
using Peltato.Core.Telemetry;
using Peltato.Core.Transcribe;

namespace Peltato.App.Dictation;

/// <summary>
/// The actual product loop: hold Ctrl+Win → record → release → transcribe → paste.
///
/// Peltato sits in the system tray until the hotkey fires, then the only thing the
/// user sees is the floating "Listening..." pill followed by the text appearing
/// at their cursor.
/// </summary>
public sealed class DictationPipeline : IDisposable
{
    /// <summary>
    /// Shared with the rest of the app; used for the session check on press, per-dictation access
    /// tokens and the email placed in the checkout URL.
    /// </summary>
    private readonly AuthService _auth;
    /// <summary>
    /// Owns the microphone. It is started on press and drained on release or Esc, and its
    /// LevelChanged event feeds the HUD waveform.
    /// </summary>
    private readonly AudioCapture _audio = new();
    /// <summary>
    /// Both HTTP clients are built from the configured endpoints, live as long as the pipeline and
    /// are disposed in Dispose.
    /// </summary>
    private readonly TranscribeClient _transcribe = new(BackendConfig.TranscribeUrl);
    private readonly AssistClient _assist = new(BackendConfig.AssistUrl);
    private readonly PeltatoHotkey _hotkey;
    private readonly FloatingHud _hud = new();
    /// <summary>
    /// In this class it is used only to marshal CommandsChanged onto the UI thread; it is also
    /// handed to the hotkey so the hotkey can do the same for its own events.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly CommandStore _commands = new();
    private readonly Action<string> _onDictationStateChanged;
    private readonly Action _onAfterDictation;
    private readonly Action _onSessionExpired;

    /// <summary>
    /// Exposes the same store instance the hotkey letters are derived from, so outside callers see
    /// the commands that dictation will use.
    /// </summary>
    public CommandStore Commands => _commands;

    // Telemetry timing state — populated across the hotkey lifecycle and reported on success/error.
    private DateTime _pressAt;
    /// <summary>
    /// Null until the first accepted press and again after a rejected one, so the release of a
    /// press without a session does nothing.
    /// </summary>
    private Stopwatch? _recordStopwatch;
    /// <summary>
    /// These three are overwritten on each stage that completes and are also copied into the event
    /// dictionary. They keep the last hold's values until the next press zeroes them.
    /// </summary>
    private long _stopAndCollectMs;
    private long _transcribeMs;
    private long _assistMs;

    // Monotonic ID identifying the current holder. Incremented at the start of
    // each new hold. Used by the release handler to decide whether it still owns
    // the HUD when awaits resume — without it, a HUD/finally write from release
    // N can clobber the "Listening…" HUD the user just opened for press N+1.
    private int _activeDictationID;

    /// <param name="auth">Shared sign-in state.</param>
    /// <param name="dispatcher">UI thread, used to route the post-await paste back to the UI thread.</param>
    /// <param name="onDictationStateChanged">Callback up to the tray so its icon reflects pipeline state.</param>
    /// <param name="onAfterDictation">
    /// Called on the success path after the paste lands (and when the trial is
    /// exhausted) so the tray can refresh its quota state.
    /// </param>
    /// <param name="onSessionExpired">
    /// Called when the worker returns HTTP 401 — the session is no longer valid and
    /// the user has to sign in again.
    /// </param>
    public DictationPipeline(AuthService auth, System.Windows.Threading.Dispatcher dispatcher,
                             Action<string> onDictationStateChanged,
                             Action onAfterDictation,
                             Action onSessionExpired)
    {
        _auth = auth;
        _dispatcher = dispatcher;
        _onDictationStateChanged = onDictationStateChanged;
        _onAfterDictation = onAfterDictation;
        _onSessionExpired = onSessionExpired;
        // Every handler is wired before Start runs, so no hotkey event can fire into an
        // unsubscribed pipeline.
        _hotkey = new PeltatoHotkey(dispatcher);
        _hotkey.OnPress += OnDictationPress;
        _hotkey.OnRelease += OnDictationRelease;
        _hotkey.OnCancel += OnDictationCancel;
        _hotkey.OnCommandActivated += OnCommandActivated;
        _hotkey.OnCommandDeactivated += OnCommandDeactivated;
        _hotkey.OnToolUseActivated += OnToolUseActivated;
        _hotkey.OnToolUseDeactivated += OnToolUseDeactivated;
        // Forward live mic level into the HUD's waveform bars.
        _audio.LevelChanged += _hud.UpdateAudioLevel;
        // CommandsChanged may fire from arbitrary thread contexts.
        // Marshal back onto the UI thread so DictationPipeline's
        // _hotkey.SetActiveCommandLetters usage stays thread-isolated.
        _commands.CommandsChanged += () =>
        {
            // When the event is already raised on the UI thread the letter set is updated
            // synchronously; otherwise the update is queued without blocking the raising thread.
            if (_dispatcher.CheckAccess())
                _hotkey.SetActiveCommandLetters(_commands.ActiveLetterVks);
            else _dispatcher.BeginInvoke(() =>
                _hotkey.SetActiveCommandLetters(_commands.ActiveLetterVks));
        };

        // Pre-warm the hidden FloatingHud while we're on the UI thread.
        _hud.Prewarm();

        // Installs the hook only after the HUD is prewarmed, so the first press can show the pill
        // at once.
        _hotkey.Start();
        Log("[hook installed]");

        // Kick off an initial commands fetch. RefreshCommandsAsync isn't
        // awaited — the store emits change notifications when populated.
        Log(_auth.UserEmail != null ? $"[signed in as {_auth.UserEmail}]" : "[refresh token loaded, will mint access on first dictation]");
        // Fire-and-forget is tolerable because RefreshCommandsAsync catches every exception
        // itself, so the discarded task can never fault.
        _ = RefreshCommandsAsync();
    }

    /// <summary>
    /// True when the error is an HTTP 402 — server wants the user to pay before continuing.
    /// </summary>
    private static bool IsTrialExhausted(HttpRequestException ex)
        => ex.StatusCode == HttpStatusCode.PaymentRequired;

    /// <summary>
    /// True when the worker rejected our JWT as no-longer-valid. The client should
    /// treat this as "session expired" and prompt the user to sign in again, not
    /// show a generic transcribe/assist failure.
    /// </summary>
    private static bool IsSessionExpired(HttpRequestException ex)
        => ex.StatusCode == HttpStatusCode.Unauthorized;

    /// <summary>
    /// Refresh the command store from the worker. Failures are logged and swallowed.
    /// </summary>
    public async Task RefreshCommandsAsync()
    {
        try
        {
            // A failure in either the token fetch or the store refresh jumps to the catch before
            // SetActiveCommandLetters runs, so the hotkey keeps whatever letter set it had.
            var token = await _auth.GetAccessTokenAsync();
            await _commands.RefreshAsync(token);
            // Re-register the hotkey's letter set now that we know which custom
            // commands are active.
            _hotkey.SetActiveCommandLetters(_commands.ActiveLetterVks);
            Log($"[loaded {_commands.All.Count} command shortcut(s)]");
        }
        catch (Exception ex)
        {
            Log($"command store refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts a hold: it rejects the press when there is no session, otherwise resets telemetry,
    /// claims a new dictation ID, paints the Listening pill and opens the mic.
    /// </summary>
    private void OnDictationPress()
    {
        Log("=== DICTATION PRESS ===");

        // This returns before the ID increment and mic start, so a signed-out press neither
        // records audio nor takes ownership of the HUD, and clears the stopwatch so that its
        // release leaves the sign-in prompt in place.
        if (!_auth.HasSession)
        {
            // Not signed in yet. Surface the HUD and let the user know.
            Log("press while signed out — showing sign-in prompt");
            _hud.ShowState(HudState.SignInRequired, "Sign in to dictate");
            _recordStopwatch = null;
            return;
        }

        // Snapshot press time + start stopwatch for press→release duration.
        _pressAt = DateTime.UtcNow;
        // The timings are reset per hold so that a stage skipped in this hold cannot report a
        // duration left over from the previous one.
        _recordStopwatch = Stopwatch.StartNew();
        _stopAndCollectMs = 0;
        _transcribeMs = 0;
        _assistMs = 0;

        // Start a new dictation generation. Any in-flight release handler still
        // running its trial-exhausted/error path will see the ID has moved on
        // and skip its HUD/finally writes — see OnDictationRelease.
        _activeDictationID++;

        // At press time only the Tool use flavor can already be active; command
        // flavors repaint the HUD later via OnCommandActivated.
        var flavor = _hotkey.ToolUseFlavorActive ? HudFlavor.ToolUse : HudFlavor.Plain;
        _hud.ShowState(HudState.Listening, flavor: flavor);
        _onDictationStateChanged(flavor == HudFlavor.ToolUse ? "Tool use…" : "Listening…");
        // A mic failure is reported as a blocked dictation rather than a failed one. The ID has
        // already moved, so this hold still owns the HUD showing the error.
        try { _audio.Start(); }
        catch (Exception ex)
        {
            Log($"audio.Start failed: {ex.Message}");
            _hud.ShowState(HudState.Error, "Mic failed");
            _onDictationStateChanged("Mic failed");
            UsageReporter.Report(new Dictionary<string, object?>
            {
                ["event_type"] = "dictation_blocked",
                ["reason"]     = "mic_start_failed",
            });
        }
    }

    /// <summary>
    /// Esc during chord-held recording: stop the mic and drop the audio. The
    /// chord is still physically held — the LL hook stays in recording-held
    /// state and only returns to idle when the user actually releases Ctrl and
    /// Win — but no paste fires on that release since there's no collected WAV.
    /// Net effect: "Listening…" disappears and the dictation is discarded.
    /// </summary>
    private void OnDictationCancel()
    {
        Log("=== DICTATION CANCEL (esc) ===");
        // Errors are swallowed because the audio is being thrown away; the overlay and tray text
        // must be reset either way.
        try { _audio.StopAndCollect(); } catch { }
        _hud.HideOverlay();
        _onDictationStateChanged("Hold Ctrl + Win to dictate");

        // Telemetry: count esc-cancellations as a distinct UX event so the
        // funnel can show "dictations cancelled mid-record" without polluting
        // error rates.
        UsageReporter.Report(new Dictionary<string, object?>
        {
            ["event_type"] = "dictation_cancelled",
            ["phase"]      = "recording",
        });
    }

    private void OnCommandActivated(int vk)
    {
        // An unknown or unmapped letter returns null, and then the HUD keeps whatever flavor it
        // was already showing.
        var cmd = _commands.FindByVk(vk);
        if (cmd is not null)
        {
            Log($"command activated: {cmd.Name} (vk=0x{vk:X2})");
            _hud.ShowState(HudState.Listening, label: $"{cmd.Name}…", HudFlavor.CustomCommand);
            _onDictationStateChanged($"{cmd.Name}…");
        }
    }

    /// <summary>
    /// Releasing the letter falls back to Tool use or Plain depending on whether Shift is still
    /// reported as held.
    /// </summary>
    private void OnCommandDeactivated()
    {
        Log("command deactivated (letter released)");
        // Repaint the HUD with the right label for whatever flavor is still
        // active. If the user is still holding Shift Tool use remains; else
        // collapse to the plain Listening pill.
        if (_hotkey.ToolUseFlavorActive)
        {
            _hud.ShowState(HudState.Listening, label: "Tool use…", flavor: HudFlavor.ToolUse);
            _onDictationStateChanged("Tool use…");
        }
        else
        {
            _hud.ShowState(HudState.Listening);
            _onDictationStateChanged("Listening…");
        }
    }

    private void OnToolUseActivated()
    {
        // Command flavor wins if the chord is command-driven — a command hold
        // already painted the pill, so re-painting with the ToolUse label would
        // visually downgrade. Gate it.
        if (_hotkey.ActiveCommandFlavorVk is not null)
        {
            return;
        }
        Log("tool-use activated (Shift pressed while chord held)");
        _hud.ShowState(HudState.Listening, label: "Tool use…", flavor: HudFlavor.ToolUse);
        _onDictationStateChanged("Tool use…");
    }

    private void OnToolUseDeactivated()
    {
        // This mirrors the activation gate, so letting go of Shift during a command hold does not
        // repaint the command pill as plain Listening.
        if (_hotkey.ActiveCommandFlavorVk is not null)
        {
            return;
        }
        Log("tool-use deactivated (Shift released while chord held)");
        _hud.ShowState(HudState.Listening, label: null, flavor: HudFlavor.Plain);
        _onDictationStateChanged("Listening…");
    }

    /// <summary>
    /// The release path goes stop mic, size check, token, transcribe, then optional assist, then
    /// paste. Each failure returns early after exactly one ReportDictation call, and ownership
    /// checks by ID guard the HUD writes that follow awaits.
    /// </summary>
    private async void OnDictationRelease()
    {
        // The press was turned away for want of a session: no mic to stop, nothing to report.
        if (_recordStopwatch is null) return;

        // Snapshot the dictation ID we belong to, then re-read the flags the LL-hook
        // thread wrote for this hold. The command-flavor snapshot and Shift flag
        // are sampled at the same instant so the assist prompt and HUD label
        // reflect the same "mode" the user was actually in. With both off, this
        // is a normal dictation — paste the raw transcript.
        var myDictationID = _activeDictationID;
        var toolUse = _hotkey.ToolUseActive;
        var activeCommandVk = _hotkey.ActiveCommandVk;
        // If the held letter maps to no command, this is null and the hold is treated as plain or
        // tool use, with no custom_command field.
        var command = activeCommandVk is not null ? _commands.FindByVk(activeCommandVk.Value) : null;
        var recordDurationMs = _recordStopwatch?.ElapsedMilliseconds ?? 0;

        Log($"=== DICTATION RELEASE === toolUse={toolUse} command={command?.Name ?? "—"}");

        // Command beats tool use, which beats plain. This matches OnToolUseActivated, which
        // refuses to repaint while a command flavor is active. For example, a command letter plus
        // Shift paints CustomCommand, yet the command's prompt still goes to assist.
        var releaseFlavor = command is not null ? HudFlavor.CustomCommand
                          : toolUse ? HudFlavor.ToolUse
                          : HudFlavor.Plain;
        _hud.ShowState(HudState.Transcribing, flavor: releaseFlavor);
        _onDictationStateChanged("Transcribing…");

        // The dictionary collects fields as each stage finishes. Whatever has been filled in when
        // a path exits is what gets reported, so a transcribe failure carries stop_and_collect_ms
        // but no transcribe_ms.
        var evt = new Dictionary<string, object?>
        {
            ["audio_seconds"]       = 0.0,            // filled after capture
            ["provider"]            = "peltato-worker",
            ["tool_use"]            = toolUse,
            ["record_duration_ms"]  = recordDurationMs,
            ["press_to_release_ms"] = recordDurationMs,
        };
        if (command is not null) evt["custom_command"] = command.Name;

        byte[] wav;
        try
        {
            var swStop = Stopwatch.StartNew();
            wav = _audio.StopAndCollect();
            swStop.Stop();
            _stopAndCollectMs = swStop.ElapsedMilliseconds;
            evt["stop_and_collect_ms"] = _stopAndCollectMs;
        }
        catch (Exception ex)
        {
            Log($"audio.StopAndCollect failed: {ex.Message}");
            _hud.ShowState(HudState.Error, "Mic failed");
            ReportDictation(evt, success: false, error: "audio_stop_failed: " + ex.Message);
            return;
        }

        // The first 44 bytes are left out of the sample math. For example, 33,044 bytes gives
        // 33,000 / 2 = 16,500 samples and 33,000 / 32,000 ≈ 1.03 s.
        if (wav.Length > 44)
        {
            // 16-bit mono @ 16kHz: 2 bytes per sample, 32 bytes per millisecond.
            evt["sample_count"] = (wav.Length - 44) / 2;
            evt["audio_seconds"] = (wav.Length - 44) / 32000.0;
        }

        // Anything under ~30ms of audio is almost certainly a misfire — skip transcribe.
        if (wav.Length < 1_044)
        {
            Log($"audio too short ({wav.Length} bytes) — skipping transcribe");
            _hud.HideOverlay();
            _onDictationStateChanged("Hold Ctrl + Win to dictate");
            ReportDictation(evt, success: false, error: "empty");
            return;
        }

        string jwt;
        // A token is fetched on every dictation, and the same JWT is reused for both the
        // transcribe and assist calls of this hold.
        try { jwt = await _auth.GetAccessTokenAsync(); }
        catch (Exception ex)
        {
            Log($"auth failed: {ex.Message}");
            if (_activeDictationID == myDictationID)
                _hud.ShowState(HudState.Error, "Sign in expired");
            ReportDictation(evt, success: false, error: "auth_failed: " + ex.Message);
            return;
        }

        string transcript;
        try
        {
            var sw = Stopwatch.StartNew();
            transcript = await _transcribe.TranscribeAsync(wav, jwt);
            sw.Stop();
            _transcribeMs = sw.ElapsedMilliseconds;
            evt["transcribe_ms"] = _transcribeMs;
            Log($"transcribe ok in {sw.ElapsedMilliseconds}ms (length={transcript.Length})");
            evt["transcript_length"] = transcript.Length;
        }
        catch (HttpRequestException ex) when (IsTrialExhausted(ex))
        {
            Log("transcribe: trial exhausted (HTTP 402)");
            HandleTrialExhausted();
            ReportDictation(evt, success: false, error: "trial_exhausted");
            return;
        }
        catch (HttpRequestException ex) when (IsSessionExpired(ex))
        {
            Log("transcribe: session expired (HTTP 401)");
            HandleSessionExpired();
            ReportDictation(evt, success: false, error: "session_expired");
            return;
        }
        catch (Exception ex)
        {
            Log($"transcribe failed: {ex.Message}");
            ReportDictation(evt, success: false, error: "transcribe_failed: " + ex.Message);
            // Only stomp the HUD if we still own it — otherwise we'd overwrite
            // whatever the newer dictation is showing.
            if (_activeDictationID == myDictationID)
            {
                _hud.ShowState(HudState.Error, "Transcribe failed");
                _onDictationStateChanged("Transcribe failed");
                // This keeps the error visible for three seconds. The ID is checked again
                // afterwards because a new press may have started during the delay and must not
                // lose its Listening pill.
                try { await Task.Delay(3000); } catch { }
                if (_activeDictationID == myDictationID)
                {
                    _hud.HideOverlay();
                    _onDictationStateChanged("Hold Ctrl + Win to dictate");
                }
            }
            return;
        }

        if (string.IsNullOrEmpty(transcript))
        {
            // Empty result — nothing to paste. Skip the assist call entirely;
            // there's no text to wrap a command around.
            if (_activeDictationID == myDictationID)
            {
                _hud.HideOverlay();
                _onDictationStateChanged("Hold Ctrl + Win to dictate");
            }
            ReportDictation(evt, success: false, error: "empty_transcript");
            return;
        }

        // Custom command or Tool use path: the transcript is sent to the assist
        // endpoint, with the command's prompt when a command is active.
        string final;
        // With tool use alone, command?.Prompt is null and assist gets the transcript without a
        // command prompt.
        if (command is not null || toolUse)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                final = await _assist.AssistAsync(transcript, jwt, command?.Prompt);
                sw.Stop();
                _assistMs = sw.ElapsedMilliseconds;
                evt["assist_ms"] = _assistMs;
                evt["final_length"] = final.Length;
                Log($"assist ok in {sw.ElapsedMilliseconds}ms (length={final.Length}){(command is not null ? " [cmd=" + command.Name + "]" : "")}");
            }
            catch (HttpRequestException ex) when (IsTrialExhausted(ex))
            {
                Log("assist: trial exhausted (HTTP 402)");
                HandleTrialExhausted();
                ReportDictation(evt, success: false, error: "trial_exhausted");
                return;
            }
            catch (HttpRequestException ex) when (IsSessionExpired(ex))
            {
                Log("assist: session expired (HTTP 401)");
                HandleSessionExpired();
                ReportDictation(evt, success: false, error: "session_expired");
                return;
            }
            catch (Exception ex)
            {
                // Assist failure: transcribe succeeded but the assist call failed.
                // Don't silently paste the raw transcript — the user's intent was
                // "do the task" and pasting the raw voice text contradicts that.
                // Surface the modal instead.
                Log($"assist failed: {ex.Message}");
                if (_activeDictationID == myDictationID)
                {
                    _hud.HideOverlay();
                    _onDictationStateChanged("Hold Ctrl + Win to dictate");
                }
                // ShowDialog is modal and blocks until the user closes the dialog, so this
                // telemetry is sent only after it is dismissed.
                ShowAssistFailedModal();
                ReportDictation(evt, success: false, error: "assist_failed: " + ex.Message);
                return;
            }
        }
        else
        {
            final = transcript;
        }

        // An empty assist result pastes nothing yet still falls through and is reported as
        // success.
        if (!string.IsNullOrEmpty(final))
        {
            // The trailing space keeps back-to-back dictations from running into each other at the
            // cursor.
            TextInjector.Paste(final + " ");
            Log("pasted into focused app");
        }

        // Only the release whose ID equals _activeDictationID gets to tear
        // down the HUD on the success path — otherwise we'd hide a
        // "Listening…" the user just opened for the press they started a
        // moment ago.
        if (_activeDictationID == myDictationID)
        {
            _hud.HideOverlay();
            _onDictationStateChanged("Hold Ctrl + Win to dictate");
        }

        // Refresh the tray's quota state now that the worker has acknowledged
        // the work.
        _onAfterDictation();

        ReportDictation(evt, success: true, error: null);
    }

    /// <summary>
    /// Mutates the caller's dictionary in place. On success no error key is written, so the event
    /// only carries one when a failure reason exists.
    /// </summary>
    private static void ReportDictation(Dictionary<string, object?> evt, bool success, string? error)
    {
        evt["success"] = success;
        if (error is not null) evt["error"] = error;
        UsageReporter.Report(evt);
    }

    private void ShowAssistFailedModal()
    {
        var dialog = new AssistFailedDialog();
        // Activating and focusing on Loaded brings the modal to the foreground, even though the
        // user was typing in another app.
        dialog.Loaded += (_, _) =>
        {
            dialog.Activate();
            dialog.Focus();
        };
        dialog.ShowDialog();
        // No further action needed — paste already suppressed.
    }

    /// <summary>
    /// Worker rejected our JWT as no longer valid. Tear down the same way the
    /// trial path does so a stuck "Listening / Transcribing" HUD doesn't persist,
    /// then hand off to the session-expired callback.
    /// </summary>
    private void HandleSessionExpired()
    {
        _hud.HideOverlay();
        _onDictationStateChanged("Hold Ctrl + Win to dictate");
        // The callback runs after the HUD and tray text are reset, so any sign-in UI it raises
        // does not appear over a stale Transcribing pill.
        _onSessionExpired();
    }

    /// <summary>
    /// Tear down the "Listening / Transcribing" HUD and pop the subscribe modal.
    ///
    /// On subscribe the user's default browser opens the checkout URL. Otherwise
    /// we leave the app quiet — the next dictation will still hit the same 402 and
    /// the modal returns.
    /// </summary>
    private void HandleTrialExhausted()
    {
        // Pipeline's HUD has already drawn (Listening / Transcribing) — replace it.
        _hud.HideOverlay();
        // The quota callback runs before the modal blocks, so the tray is already updated while
        // the user reads it.
        _onDictationStateChanged("Hold Ctrl + Win to dictate");
        // Refresh the tray's quota state so it matches what the modal announces.
        _onAfterDictation();

        Log("[trial exhausted: showing subscribe modal]");
        var dialog = new TrialExhaustedDialog();
        dialog.Loaded += (_, _) => { dialog.Activate(); dialog.Focus(); };
        dialog.ShowDialog();

        // This is read only after ShowDialog returns, so the choice is final once the dialog has
        // closed.
        if (dialog.UserChoseSubscribe)
        {
            // Open the checkout URL, with the user's email when we have one on file.
            var url = BackendConfig.CheckoutUrlForEmail(_auth.UserEmail);
            try
            {
                // UseShellExecute is required on .NET for a URL to open in the default browser;
                // without it, Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log($"failed to open checkout URL: {ex.Message}");
            }
        }
    }

    // Diagnostic sink: routes through the app's Serilog logger.
    private void Log(string message)
    {
        PeltatoLog.Log.Information(message);
    }

    public void Dispose()
    {
        // The hook is disposed first so that no press or release can reach the audio, clients or
        // store after they have been disposed.
        _hotkey.Dispose();
        _audio.Dispose();
        _transcribe.Dispose();
        _assist.Dispose();
        _commands.Dispose();
        // The HUD is closed rather than disposed, since it is a window.
        _hud.Close();
    }
}
