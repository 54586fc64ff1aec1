/*
 * Posts WAV bytes as the raw audio/wav request body to a transcription endpoint with a bearer
 * token, and returns the trimmed "text" field of the JSON reply. Null or empty audio returns an
 * empty string without sending any request. Error statuses and malformed JSON become
 * HttpRequestException with the body cut to 200 characters. The default timeout is 15 seconds, and
 * a supplied client is never disposed here.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Peltato.Core.Transcribe;

public sealed class TranscribeClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly Uri _endpoint;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public TranscribeClient(Uri endpoint, HttpClient? httpClient = null) {
        _endpoint = endpoint;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _ownsHttp = httpClient == null;
    }

    public async Task<string> TranscribeAsync(byte[] wav, string jwt, CancellationToken ct = default) {
        if (wav == null || wav.Length == 0) return string.Empty;

        using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        req.Content = new ByteArrayContent(wav);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!res.IsSuccessStatusCode) {
            // The exception's StatusCode carries the status, such as 401, while the message holds
            // the shortened body.
            throw new HttpRequestException($"HTTP {(int)res.StatusCode}: {Snip(body)}", null, res.StatusCode);
        }

        try {
            var parsed = JsonSerializer.Deserialize<TranscribeResponse>(body, JsonOpts);
            // A JSON null body or a missing text field yields an empty string, and surrounding
            // whitespace is trimmed.
            return (parsed?.Text ?? string.Empty).Trim();
        }
        catch (JsonException je) {
            // Wraps the parse error so that callers handle only HttpRequestException. This
            // exception carries no status code.
            throw new HttpRequestException($"Bad JSON from transcribe: {je.Message} — body: {Snip(body)}");
        }
    }

    private static string Snip(string s) => s.Length <= 200 ? s : s[..200] + "…";

    public void Dispose() { if (_ownsHttp) _http.Dispose(); }

    private sealed class TranscribeResponse
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
    }
}
