/*
 * Sends a transcript, and optionally a custom prompt, to an assist endpoint as JSON with a bearer
 * token, and returns the trimmed "text" field of the reply. A blank or whitespace-only transcript
 * returns an empty string without sending any request. A non-success status or an unparsable body
 * throws HttpRequestException with the body cut to 200 characters. The HttpClient is disposed only
 * if this instance created it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Peltato.Core.Transcribe;

public sealed class AssistClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly Uri _endpoint;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public AssistClient(Uri endpoint, HttpClient? httpClient = null) {
        _endpoint = endpoint;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _ownsHttp = httpClient == null;
    }

    public async Task<string> AssistAsync(
        string transcript,
        string jwt,
        string? customPrompt = null,
        CancellationToken ct = default) {
        if (string.IsNullOrWhiteSpace(transcript)) return string.Empty;

        using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        // The prompt key is left out when customPrompt is null, for example {"text":"hi"}, but an
        // empty string is still sent as "prompt":"". The cast lets the two anonymous types share
        // one variable.
        var payload = customPrompt is null
            ? (object)new { text = transcript }
            : new { text = transcript, prompt = customPrompt };
        req.Content = JsonContent.Create(payload);

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so that the error message can quote it.
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!res.IsSuccessStatusCode) {
            throw new HttpRequestException($"HTTP {(int)res.StatusCode}: {Snip(body)}", null, res.StatusCode);
        }

        try {
            var parsed = JsonSerializer.Deserialize<AssistResponse>(body, JsonOpts);
            return (parsed?.Text ?? string.Empty).Trim();
        }
        catch (JsonException je) {
            throw new HttpRequestException($"Bad JSON from assist: {je.Message} — body: {Snip(body)}");
        }
    }

    /// <summary>
    /// A 500-character body becomes its first 200 characters followed by an ellipsis.
    /// </summary>
    private static string Snip(string s) => s.Length <= 200 ? s : s[..200] + "…";

    public void Dispose() { if (_ownsHttp) _http.Dispose(); }

    private sealed class AssistResponse
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
    }
}
