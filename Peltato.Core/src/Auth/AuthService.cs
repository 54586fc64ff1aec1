/*
 * Signs users in against the Supabase auth API and keeps the session in memory. Password sign-in,
 * sign-up and PKCE code exchange post through NewAuthRequest and SendAuth. ApplySession then
 * stores the access token, its expiry and user details, and persists the refresh token through the
 * injected storage. GetAccessTokenAsync serves the cached access token or, near expiry, exchanges
 * the refresh token for a new session.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Peltato.Core.Auth;

public sealed class AuthService : IDisposable
{
    /// <summary>
    /// Margin before expiry at which a token counts as stale. With expires_in 3600, the cached
    /// token is served for about 3540 seconds and then refreshed.
    /// </summary>
    private const int RefreshSkewSeconds = 60;

    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the client, so Dispose leaves a caller-supplied
    /// client alone.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly IRefreshTokenStorage _storage;
    /// <summary>
    /// A single permit, so concurrent callers of GetAccessTokenAsync send at most one refresh
    /// request at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    private string? _accessToken;
    private DateTimeOffset _accessExpiresAt;
    private string? _refreshToken;
    private string? _userEmail;
    private Guid? _userId;

    public string? UserEmail => _userEmail;
    public Guid? UserId => _userId;
    /// <summary>
    /// Depends only on the refresh token, so it is already true after construction when storage
    /// held one, before any access token exists.
    /// </summary>
    public bool HasSession => !string.IsNullOrEmpty(_refreshToken);
    public string? PendingConfirmationEmail { get; private set; }

    public AuthService(IRefreshTokenStorage storage, HttpClient? httpClient = null)
    {
        _storage = storage;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _ownsHttp = httpClient is null;
        _refreshToken = _storage.Read();
    }

    public async Task SignInAsync(string email, string password, CancellationToken ct = default)
    {
        using var req = NewAuthRequest("token?grant_type=password");
        req.Content = JsonContent.Create(new { email, password });
        var session = await SendAuth(req, ct).ConfigureAwait(false);
        ApplySession(session);
    }

    public async Task<bool> SignUpAsync(string email, string password, CancellationToken ct = default)
    {
        using var req = NewAuthRequest("signup");
        req.Content = JsonContent.Create(new { email, password });
        var session = await SendAuth(req, ct).ConfigureAwait(false);

        // An empty access token in the signup reply is taken to mean the account awaits email
        // confirmation, and the email is kept in PendingConfirmationEmail.
        if (string.IsNullOrEmpty(session.AccessToken))
        {
            PendingConfirmationEmail = email;
            return false;
        }

        PendingConfirmationEmail = null;
        ApplySession(session);
        return true;
    }

    public async Task<bool> ResendConfirmationAsync(string email, CancellationToken ct = default)
    {
        using var req = NewAuthRequest("resend");
        req.Content = JsonContent.Create(new { type = "signup", email });
        // This bypasses SendAuth, so a failure yields false instead of an exception and no session
        // is parsed.
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return res.IsSuccessStatusCode;
    }

    public async Task SignInWithCodeAsync(string code, string verifier, CancellationToken ct = default)
    {
        using var req = NewAuthRequest("token?grant_type=pkce");
        req.Content = JsonContent.Create(new { auth_code = code, code_verifier = verifier });
        var session = await SendAuth(req, ct).ConfigureAwait(false);
        ApplySession(session);
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_refreshToken))
            throw new AuthException("Not signed in.");

        if (!string.IsNullOrEmpty(_accessToken) &&
            DateTimeOffset.UtcNow.AddSeconds(RefreshSkewSeconds) < _accessExpiresAt)
        {
            return _accessToken!;
        }

        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The check is repeated after acquiring the gate because a caller that held it may
            // already have refreshed, which avoids a second refresh request.
            if (!string.IsNullOrEmpty(_accessToken) &&
                DateTimeOffset.UtcNow.AddSeconds(RefreshSkewSeconds) < _accessExpiresAt)
            {
                return _accessToken!;
            }

            using var req = NewAuthRequest("token?grant_type=refresh_token");
            req.Content = JsonContent.Create(new { refresh_token = _refreshToken });
            var session = await SendAuth(req, ct).ConfigureAwait(false);
            ApplySession(session);
            return _accessToken!;
        }
        finally
        {
            // Released in finally so that a failed or cancelled refresh does not leave later
            // callers blocked.
            _refreshGate.Release();
        }
    }

    public void SignOut()
    {
        _accessToken = null;
        _refreshToken = null;
        _userEmail = null;
        _userId = null;
        _accessExpiresAt = DateTimeOffset.MinValue;
        _storage.Delete();
    }

    public void Dispose()
    {
        _refreshGate.Dispose();
        if (_ownsHttp) _http.Dispose();
    }

    private HttpRequestMessage NewAuthRequest(string path)
    {
        var url = new Uri(SupabaseConfig.ProjectUrl, $"/auth/v1/{path}");
        var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("apikey", SupabaseConfig.PublishableKey);
        return req;
    }

    private async Task<SessionResponse> SendAuth(HttpRequestMessage req, CancellationToken ct)
    {
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!res.IsSuccessStatusCode)
        {
            // A 400 or 401 on a refresh request is treated as a dead refresh token, so it is
            // dropped from memory and storage and HasSession becomes false.
            if (((int)res.StatusCode is 400 or 401) &&
                req.RequestUri!.Query.Contains("refresh_token"))
            {
                _refreshToken = null;
                _storage.Delete();
            }
            throw new AuthException($"Supabase auth HTTP {(int)res.StatusCode}: {Snip(body)}");
        }

        return System.Text.Json.JsonSerializer.Deserialize<SessionResponse>(body)
               ?? throw new AuthException("Supabase returned empty session body");
    }

    private void ApplySession(SessionResponse session)
    {
        _accessToken = session.AccessToken;
        _refreshToken = session.RefreshToken;
        // Expiry is computed from the local clock when the reply arrives, not from a server
        // timestamp.
        _accessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(session.ExpiresIn);
        _userEmail = session.User?.Email;
        // An id that is missing or not a valid GUID leaves UserId null instead of failing.
        _userId = session.User?.Id is { } id && Guid.TryParse(id, out var g) ? g : null;
        PendingConfirmationEmail = null;

        // Storage is written only when the reply included a refresh token.
        if (!string.IsNullOrEmpty(_refreshToken))
            _storage.Write(_refreshToken!);
    }

    /// <summary>
    /// A 250-character body becomes its first 200 characters plus an ellipsis, which keeps
    /// exception messages short.
    /// </summary>
    private static string Snip(string s) => s.Length <= 200 ? s : s[..200] + "…";

    private sealed class SessionResponse
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expires_in")]    public int ExpiresIn { get; set; }
        [JsonPropertyName("user")]          public UserDto? User { get; set; }
    }
    private sealed class UserDto
    {
        [JsonPropertyName("id")]    public string? Id { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
    }
}

public sealed class AuthException : Exception
{
    public AuthException(string message) : base(message) { }
}
