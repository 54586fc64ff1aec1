using System.Net.Http;
using System.Net.Http.Headers;
using Peltato.Core;
using Peltato.Core.Auth;

namespace Peltato.Core.Gdpr;

/// <summary>
/// Client-side GDPR Art. 15 export. Pulls the caller's export from
/// <c>BackendConfig.ExportUrl</c> and hands the archive bytes back to the caller.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>GET, no body. <c>Authorization: Bearer &lt;supabase jwt&gt;</c>.</item>
///   <item>Any non-2xx response is raised as an <see cref="HttpRequestException"/> carrying the status code.</item>
/// </list>
/// </remarks>
public sealed class GdprExportService : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public GdprExportService(HttpClient? httpClient = null)
    {
        // The export payload can be several MB, so allow a generous 2-min timeout.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        _ownsHttp = httpClient == null;
    }

    public async Task<byte[]> FetchAsync(string jwt, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, BackendConfig.ExportUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var bytes = await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

        if (!res.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Export failed (HTTP {(int)res.StatusCode}).",
                null,
                res.StatusCode);
        }

        return bytes;
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
