/*
 * Works out a signed-in user's plan state from up to two REST reads made with the caller's JWT.
 * The subscription row is read first; the trial usage meter is read only when there is no active
 * or trialing row. An active or trialing row with provider "internal" yields Grandfathered, and
 * any other such row yields Subscribed. Otherwise NotSubscribed reports the seconds used against
 * the fixed limit. A non-success status or an empty result counts as a missing row, while any
 * thrown exception, including cancellation, becomes Unknown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Peltato.Core.Auth;

namespace Peltato.Core.Subscription;

public sealed class SubscriptionService : IDisposable
{
    /// <summary>
    /// Trial allowance of 1200 seconds (20 minutes), reported with every NotSubscribed state.
    /// </summary>
    public const int TrialLimitSeconds = 1200;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the client, so Dispose never disposes a
    /// caller-supplied HttpClient.
    /// </summary>
    private readonly bool _ownsHttp;

    public SubscriptionService(HttpClient? httpClient = null) {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _ownsHttp = httpClient is null;
    }

    public async Task<SubscriptionState> FetchAsync(string jwt, CancellationToken ct = default) {
        try {
            var sub = await FetchOneAsync<SubscriptionRow>(
                jwt,
                "/rest/v1/subscriptions?select=provider,status,current_period_end,cancel_at_period_end,manage_url&limit=1",
                ct);

            // The comparison is ordinal and case-sensitive, so "Active" does not match. A null row
            // or any other status falls through to the meter lookup.
            if (sub is not null
                && (string.Equals(sub.Status, "active", StringComparison.Ordinal)
                    || string.Equals(sub.Status, "trialing", StringComparison.Ordinal))) {
                if (string.Equals(sub.Provider, "internal", StringComparison.Ordinal)) {
                    return new SubscriptionState.Grandfathered();
                }
                return new SubscriptionState.Subscribed(
                    ExpiryLabel: sub.ManageUrl,
                    CancelAtPeriodEnd: sub.CancelAtPeriodEnd ?? false,
                    PeriodEnd: ParseIso(sub.CurrentPeriodEnd));
            }

            var meter = await FetchOneAsync<UsageMeterRow>(
                jwt,
                "/rest/v1/usage_meters?select=trial_seconds_used&limit=1",
                ct);
            // A missing meter row, an error status or an empty array counts as zero, giving
            // NotSubscribed(0, 1200).
            var used = meter?.TrialSecondsUsed ?? 0;
            return new SubscriptionState.NotSubscribed(
                TrialSecondsUsed: used,
                TrialLimitSeconds: TrialLimitSeconds);
        }
        catch (Exception) {
            // Network, JSON and cancellation exceptions all land here, so this method never throws
            // to its caller.
            return new SubscriptionState.Unknown();
        }
    }

    /// <summary>
    /// Sends an authenticated GET and returns the first element of the JSON array. It returns null
    /// on a non-success status or an empty array, and lets transport and parse errors reach
    /// FetchAsync.
    /// </summary>
    private async Task<T?> FetchOneAsync<T>(string jwt, string path, CancellationToken ct) where T : class {
        var uri = new Uri(SupabaseConfig.ProjectUrl, path);
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        req.Headers.TryAddWithoutValidation("apikey", SupabaseConfig.PublishableKey);
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) return null;
        var json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var rows = JsonSerializer.Deserialize<System.Collections.Generic.List<T>>(json, JsonOpts);
        return rows is { Count: > 0 } ? rows[0] : null;
    }

    /// <summary>
    /// Null or unparsable text gives null instead of throwing. The parse uses the current culture.
    /// </summary>
    private static DateTimeOffset? ParseIso(string? s)
        => DateTimeOffset.TryParse(s, out var dto) ? dto : (DateTimeOffset?)null;

    public void Dispose() { if (_ownsHttp) _http.Dispose(); }

    private sealed class SubscriptionRow
    {
        [JsonPropertyName("provider")] public string? Provider { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("current_period_end")] public string? CurrentPeriodEnd { get; set; }
        [JsonPropertyName("cancel_at_period_end")] public bool? CancelAtPeriodEnd { get; set; }
        [JsonPropertyName("manage_url")] public string? ManageUrl { get; set; }
    }

    private sealed class UsageMeterRow
    {
        /// <summary>
        /// The property is non-nullable, so a JSON null here makes deserialization throw and
        /// FetchAsync return Unknown.
        /// </summary>
        [JsonPropertyName("trial_seconds_used")] public int TrialSecondsUsed { get; set; }
    }
}
