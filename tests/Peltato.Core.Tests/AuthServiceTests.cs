/*
 * Drives AuthService against a FakeHandler that answers with canned responses and keeps each
 * request it got in Requests, so a test can check the path, query, apikey header and JSON body
 * sent. A test MemoryTokenStorage, optionally seeded with a refresh token, exposes what
 * AuthService stored or cleared through its Token property.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peltato.Core.Auth;
using Xunit;

namespace Peltato.Core.Tests;

public class AuthServiceTests
{
    /// <summary>
    /// A fixed id, so the user.id in Session's JSON can be compared with auth.UserId.
    /// </summary>
    private static readonly Guid UserId = Guid.Parse("6f1c2a7e-0d7b-4c55-9a53-2f4b1f6f0a11");

    /// <summary>
    /// The $$$ raw string makes {{{...}}} the interpolation holes, so the JSON's own braces stay
    /// literal; the default 3600 s keeps the access token far outside the refresh skew, so it is
    /// cached.
    /// </summary>
    private static HttpResponseMessage Session(string access, string refresh, int expiresIn = 3600)
        => FakeHandler.Json($$$"""
            {"access_token":"{{{access}}}","refresh_token":"{{{refresh}}}","expires_in":{{{expiresIn}}},
             "user":{"id":"{{{UserId}}}","email":"ada@example.com"}}
            """);

    [Fact]
    public async Task SignIn_posts_password_grant_and_stores_the_session()
    {
        var http = new FakeHandler(_ => Session("acc-1", "ref-1"));
        var storage = new MemoryTokenStorage();
        using var auth = new AuthService(storage, new HttpClient(http));

        await auth.SignInAsync("ada@example.com", "hunter22");

        var req = Assert.Single(http.Requests);
        Assert.Equal(HttpMethod.Post, req.Method);
        Assert.Equal("/auth/v1/token", req.Uri.AbsolutePath);
        // The grant type travels in the query string, the credentials in the JSON body.
        Assert.Equal("?grant_type=password", req.Uri.Query);
        Assert.Equal(SupabaseConfig.PublishableKey, req.Header("apikey"));
        using var body = JsonDocument.Parse(req.Body);
        Assert.Equal("ada@example.com", body.RootElement.GetProperty("email").GetString());
        Assert.Equal("hunter22", body.RootElement.GetProperty("password").GetString());
        Assert.Equal("ada@example.com", auth.UserEmail);
        Assert.Equal(UserId, auth.UserId);
        Assert.True(auth.HasSession);
        Assert.Equal("ref-1", storage.Token);
        Assert.Equal("acc-1", await auth.GetAccessTokenAsync());
        Assert.Single(http.Requests); // cached, no refresh
    }

    [Fact]
    public async Task SignUp_is_pending_without_a_token_and_signed_in_with_one()
    {
        // A sign-up answer without tokens means the confirmation is pending: SignUpAsync returns
        // false and no session exists.
        var pending = new FakeHandler(HttpStatusCode.OK, """{"id":"x","email":"new@example.com"}""");
        using var a = new AuthService(new MemoryTokenStorage(), new HttpClient(pending));
        Assert.False(await a.SignUpAsync("new@example.com", "secret1"));
        Assert.Equal("/auth/v1/signup", pending.Requests[0].Uri.AbsolutePath);
        Assert.Equal("new@example.com", a.PendingConfirmationEmail);
        Assert.False(a.HasSession);

        var storage = new MemoryTokenStorage();
        // A sign-up answer that carries a session counts as signed in, and its refresh token is
        // stored.
        using var b = new AuthService(storage, new HttpClient(new FakeHandler(_ => Session("acc", "ref"))));
        Assert.True(await b.SignUpAsync("ada@example.com", "secret1"));
        Assert.Null(b.PendingConfirmationEmail);
        Assert.Equal("ref", storage.Token);
    }

    [Fact]
    public async Task Failed_sign_in_raises_AuthException_with_the_status()
    {
        var http = new FakeHandler(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}""");
        using var auth = new AuthService(new MemoryTokenStorage(), new HttpClient(http));
        var ex = await Assert.ThrowsAsync<AuthException>(() => auth.SignInAsync("a@b.c", "wrong"));
        Assert.Contains("400", ex.Message);
        Assert.False(auth.HasSession);
    }

    [Fact]
    public async Task Resend_confirmation_posts_a_signup_resend_and_reports_success()
    {
        var ok = new FakeHandler(HttpStatusCode.OK, "{}");
        using var auth = new AuthService(new MemoryTokenStorage(), new HttpClient(ok));
        Assert.True(await auth.ResendConfirmationAsync("new@example.com"));
        Assert.Equal("/auth/v1/resend", ok.Requests[0].Uri.AbsolutePath);
        // The body must match exactly, property order and absence of whitespace included.
        Assert.Equal("""{"type":"signup","email":"new@example.com"}""", ok.Requests[0].Body);

        using var refused = new AuthService(new MemoryTokenStorage(),
            new HttpClient(new FakeHandler(HttpStatusCode.TooManyRequests)));
        Assert.False(await refused.ResendConfirmationAsync("new@example.com"));
    }

    [Fact]
    public async Task Pkce_challenge_matches_the_verifier_and_the_code_is_exchanged()
    {
        var (verifier, challenge) = PkceHelper.Create();
        // The expected challenge is computed independently: base64url of the SHA-256 of the ASCII
        // verifier, without padding.
        var expected = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(expected, challenge);
        Assert.DoesNotMatch("[+/=]", verifier + challenge);
        // Each call must give a fresh verifier.
        Assert.NotEqual(verifier, PkceHelper.Create().Verifier);

        var http = new FakeHandler(_ => Session("acc", "ref"));
        using var auth = new AuthService(new MemoryTokenStorage(), new HttpClient(http));
        await auth.SignInWithCodeAsync("code-9", verifier);
        Assert.Equal("?grant_type=pkce", http.Requests[0].Uri.Query);
        Assert.Equal($$"""{"auth_code":"code-9","code_verifier":"{{verifier}}"}""", http.Requests[0].Body);
        Assert.Equal("ada@example.com", auth.UserEmail);
    }

    [Fact]
    public async Task A_stored_refresh_token_mints_an_access_token_and_a_near_expiry_one_is_refreshed()
    {
        var n = 0;
        // The counter makes each answer's tokens distinct: acc-1 and ref-1, then acc-2 and ref-2,
        // so the rotation can be traced.
        var http = new FakeHandler(_ => { n++; return Session($"acc-{n}", $"ref-{n}", expiresIn: 30); });
        // Seeded with a stored token, the service has a session before any request, and the first
        // GetAccessTokenAsync must refresh.
        var storage = new MemoryTokenStorage("stored");
        using var auth = new AuthService(storage, new HttpClient(http));
        Assert.True(auth.HasSession);

        Assert.Equal("acc-1", await auth.GetAccessTokenAsync());
        Assert.Equal("?grant_type=refresh_token", http.Requests[0].Uri.Query);
        Assert.Equal("""{"refresh_token":"stored"}""", http.Requests[0].Body);
        Assert.Equal("ref-1", storage.Token);

        // 30 s left is inside the 60 s skew: the next call refreshes with the rotated token.
        Assert.Equal("acc-2", await auth.GetAccessTokenAsync());
        Assert.Equal("""{"refresh_token":"ref-1"}""", http.Requests[1].Body);
    }

    /// <summary>
    /// Both 400 and 401 count as a refusal of the refresh token, which is then deleted from
    /// storage.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest)]
    [InlineData(HttpStatusCode.Unauthorized)]
    public async Task A_refused_refresh_clears_the_stored_token(HttpStatusCode status)
    {
        var storage = new MemoryTokenStorage("revoked");
        using var auth = new AuthService(storage, new HttpClient(new FakeHandler(status, "{}")));
        await Assert.ThrowsAsync<AuthException>(() => auth.GetAccessTokenAsync());
        Assert.Null(storage.Token);
        Assert.False(auth.HasSession);
    }

    [Fact]
    public async Task A_refresh_that_fails_otherwise_keeps_the_stored_token()
    {
        var storage = new MemoryTokenStorage("kept");
        // A 502 is not a refusal: the call still throws, but the stored token stays for a later
        // try.
        using var auth = new AuthService(storage, new HttpClient(new FakeHandler(HttpStatusCode.BadGateway)));
        await Assert.ThrowsAsync<AuthException>(() => auth.GetAccessTokenAsync());
        Assert.Equal("kept", storage.Token);
    }

    [Fact]
    public async Task Sign_out_forgets_the_session_and_the_stored_token()
    {
        var http = new FakeHandler(_ => Session("acc", "ref"));
        var storage = new MemoryTokenStorage();
        using var auth = new AuthService(storage, new HttpClient(http));
        await auth.SignInAsync("ada@example.com", "hunter22");

        auth.SignOut();

        Assert.Null(storage.Token);
        Assert.Null(auth.UserEmail);
        Assert.Null(auth.UserId);
        Assert.False(auth.HasSession);
        var ex = await Assert.ThrowsAsync<AuthException>(() => auth.GetAccessTokenAsync());
        Assert.Equal("Not signed in.", ex.Message);
        // The only request recorded is the sign-in, so the failing GetAccessTokenAsync after
        // sign-out sent nothing.
        Assert.Single(http.Requests);
    }
}
