using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Peltato.Core.Telemetry;

/// <summary>
/// Fire-and-forget event POST to /v1/events. Caller asks for a Supabase JWT via the
/// provided delegate; this class never blocks the calling thread on network I/O
/// and silently swallows all errors. A failed report is acceptable; a blocked
/// dictation flow is not.
/// </summary>
public static class UsageReporter
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static Func<CancellationToken, Task<string>>? _tokenProvider;

    /// <summary>Client-context fields auto-stamped onto every event. Keep these scalar.</summary>
    private static readonly Dictionary<string, object?> _clientContext = new();

    public static void Configure(Func<CancellationToken, Task<string>> tokenProvider) {
        _tokenProvider = tokenProvider;
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
        _clientContext["app_version"] = version;
        _clientContext["platform"] = "windows";
        _clientContext["os_version"] = Environment.OSVersion.VersionString;
        _clientContext["locale"] = System.Globalization.CultureInfo.CurrentCulture.Name;
        _clientContext["language"] = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        _clientContext["timezone"] = TimeZoneInfo.Local.Id;
    }

    /// <summary>
    /// Bag of (key → value) for the per-event payload. Client context is auto-stamped
    /// from the configured client-context dictionary; per-event fields here win on collision.
    /// </summary>
    public static void Report(IReadOnlyDictionary<string, object?> evt) {
        if (_tokenProvider == null) return;

        // Merge per-event fields on top of the auto-stamped client context. Caller wins.
        var payload = new Dictionary<string, object?>(_clientContext);
        foreach (var (k, v) in evt) payload[k] = v;
        payload["ts"] = DateTimeOffset.UtcNow.ToString("O");

        _ = PostAsync(payload);
    }

    private static async Task PostAsync(Dictionary<string, object?> payload) {
        try {
            string token;
            try { token = await _tokenProvider!(CancellationToken.None).ConfigureAwait(false); }
            catch { return; } // no JWT available — drop silently

            using var req = new HttpRequestMessage(HttpMethod.Post, BackendConfig.EventsUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(payload);
            using var res = await _http.SendAsync(req).ConfigureAwait(false);
            // Intentionally don't act on the response — telemetry must not affect the
            // dictation flow.
        } catch {
            // Swallow I/O / serialization / cancellation alike.
        }
    }
}
