/*
 * Exercises the HTTP clients for subscription state, transcription, assist, data export and
 * checkout links. Each client is built on an HttpClient whose FakeHandler records every request
 * and returns a canned answer. The tests check both what the clients return and what they sent:
 * method, path, query, bearer header and body. Support's module initializer points the service
 * settings at a loopback port before Core reads them, so the URLs asserted here contain that port.
 * The failure cases show which errors become a result (subscription state becomes Unknown) and
 * which surface as HttpRequestException with the status kept.
 */
using System.Net;
using System.Text.Json;
using Peltato.Core.Gdpr;
using Peltato.Core.Subscription;
using Peltato.Core.Transcribe;
using Xunit;

namespace Peltato.Core.Tests;

/// <summary>
/// Subscription lookups read a subscriptions row first and fall back to the trial usage meter.
/// </summary>
public class SubscriptionServiceTests
{
    /// <summary>
    /// Routes by path: requests whose path ends in "subscriptions" get the first JSON array, and
    /// all others, such as the usage meter read, get the meters array, which defaults to an empty
    /// array.
    /// </summary>
    private static FakeHandler Rest(string subscriptions, string meters = "[]")
        => new(req => FakeHandler.Json(req.Uri.AbsolutePath.EndsWith("subscriptions") ? subscriptions : meters));

    [Fact]
    public async Task An_active_subscription_is_Subscribed()
    {
        // The row has cancel_at_period_end set to true and a period end, so both fields can be
        // checked on the Subscribed result; the test expects manage_url to come back in
        // ExpiryLabel.
        var http = Rest("""
            [{"provider":"shop","status":"active","current_period_end":"2027-01-31T00:00:00Z",
              "cancel_at_period_end":true,"manage_url":"https://shop.example/manage"}]
            """);
        using var svc = new SubscriptionService(new HttpClient(http));

        var state = await svc.FetchAsync("jwt");

        var sub = Assert.IsType<SubscriptionState.Subscribed>(state);
        Assert.True(sub.CancelAtPeriodEnd);
        Assert.Equal(new DateTimeOffset(2027, 1, 31, 0, 0, 0, TimeSpan.Zero), sub.PeriodEnd);
        Assert.Equal("https://shop.example/manage", sub.ExpiryLabel);
        // Exactly one request is made, because with an active row the usage meter is never read;
        // the query selects five columns and limits the result to one row.
        var req = Assert.Single(http.Requests);
        Assert.Equal("Bearer jwt", req.Headers.Authorization!.ToString());
        Assert.Equal("?select=provider,status,current_period_end,cancel_at_period_end,manage_url&limit=1", req.Uri.Query);
    }

    [Fact]
    public async Task Trialing_counts_as_subscribed_and_internal_is_Grandfathered()
    {
        // A trialing row without a period end still yields Subscribed, with CancelAtPeriodEnd
        // false and a null PeriodEnd.
        using var trialing = new SubscriptionService(new HttpClient(Rest("""[{"provider":"shop","status":"trialing"}]""")));
        var sub = Assert.IsType<SubscriptionState.Subscribed>(await trialing.FetchAsync("jwt"));
        Assert.False(sub.CancelAtPeriodEnd);
        Assert.Null(sub.PeriodEnd);

        // Provider "internal" maps to Grandfathered rather than Subscribed, even though its status
        // is active.
        using var internalPlan = new SubscriptionService(new HttpClient(Rest("""[{"provider":"internal","status":"active"}]""")));
        Assert.IsType<SubscriptionState.Grandfathered>(await internalPlan.FetchAsync("jwt"));
    }

    [Fact]
    public async Task Without_an_active_row_the_trial_meter_is_read()
    {
        // A canceled row does not count as active, so a second request reads trial_seconds_used;
        // 300 seconds used against a limit of 1200 is expected.
        var http = Rest("""[{"provider":"shop","status":"canceled"}]""", """[{"trial_seconds_used":300}]""");
        using var svc = new SubscriptionService(new HttpClient(http));
        Assert.Equal(new SubscriptionState.NotSubscribed(300, 1200), await svc.FetchAsync("jwt"));
        Assert.Equal("/rest/v1/usage_meters?select=trial_seconds_used&limit=1", http.Requests[1].Uri.PathAndQuery);

        // With no subscription row and an empty meter array, used seconds default to zero and the
        // limit to TrialLimitSeconds.
        using var none = new SubscriptionService(new HttpClient(Rest("[]")));
        Assert.Equal(new SubscriptionState.NotSubscribed(0, SubscriptionService.TrialLimitSeconds), await none.FetchAsync("jwt"));
    }

    [Fact]
    public async Task A_failure_is_Unknown()
    {
        // A thrown transport error and a 200 body that is not JSON are both caught inside
        // FetchAsync and reported as Unknown instead of being thrown.
        using var down = new SubscriptionService(new HttpClient(new FakeHandler(_ => throw new HttpRequestException("down"))));
        Assert.IsType<SubscriptionState.Unknown>(await down.FetchAsync("jwt"));
        using var garbled = new SubscriptionService(new HttpClient(new FakeHandler(HttpStatusCode.OK, "<html>")));
        Assert.IsType<SubscriptionState.Unknown>(await garbled.FetchAsync("jwt"));
    }
}

/// <summary>
/// Transcribe and assist clients post to the backend API and return the text field of the JSON
/// reply.
/// </summary>
public class TranscribeAndAssistTests
{
    /// <summary>
    /// A non-empty audio payload whose length is compared with the body the handler recorded.
    /// </summary>
    private static readonly byte[] Wav = new byte[2000];

    [Fact]
    public async Task Transcribe_posts_the_wav_and_returns_the_trimmed_text()
    {
        var http = new FakeHandler(_ => FakeHandler.Json("""{"text":"  hello world \n"}"""));
        using var client = new TranscribeClient(BackendConfig.TranscribeUrl, new HttpClient(http));

        Assert.Equal("hello world", await client.TranscribeAsync(Wav, "jwt"));

        var req = Assert.Single(http.Requests);
        Assert.Equal(HttpMethod.Post, req.Method);
        // The transcribe URL is built from the loopback address that the module initializer set.
        Assert.Equal($"http://127.0.0.1:{Loopback.Port}/v1/transcribe", req.Uri.ToString());
        Assert.Equal("audio/wav", req.ContentType);
        Assert.Equal("Bearer jwt", req.Headers.Authorization!.ToString());
        Assert.Equal(Wav.Length, req.Body.Length);

        // Empty audio returns an empty string without sending anything, so the request count stays
        // at one.
        Assert.Equal("", await client.TranscribeAsync([], "jwt"));
        Assert.Single(http.Requests);
    }

    [Fact]
    public async Task Assist_sends_the_prompt_only_when_given()
    {
        var http = new FakeHandler(_ => FakeHandler.Json("""{"text":"Done."}"""));
        using var client = new AssistClient(BackendConfig.AssistUrl, new HttpClient(http));

        Assert.Equal("Done.", await client.AssistAsync("do it", "jwt"));
        // The prompt key appears in the JSON only when a prompt is passed, as the two recorded
        // bodies show.
        Assert.Equal("Done.", await client.AssistAsync("do it", "jwt", "As an email"));

        Assert.Equal("/v1/assist", http.Requests[0].Uri.AbsolutePath);
        Assert.Equal("""{"text":"do it"}""", http.Requests[0].Body);
        Assert.Equal("""{"text":"do it","prompt":"As an email"}""", http.Requests[1].Body);
        // Whitespace-only text returns an empty string with no request, which leaves the count at
        // two.
        Assert.Equal("", await client.AssistAsync("  ", "jwt"));
        Assert.Equal(2, http.Requests.Count);
    }

    /// <summary>
    /// Both 402 and 401 are thrown as HttpRequestException with StatusCode set, so callers can
    /// branch on the refusal kind.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.PaymentRequired)]
    [InlineData(HttpStatusCode.Unauthorized)]
    public async Task Refusals_keep_their_status_code(HttpStatusCode status)
    {
        using var transcribe = new TranscribeClient(BackendConfig.TranscribeUrl, new HttpClient(new FakeHandler(status, "no")));
        Assert.Equal(status, (await Assert.ThrowsAsync<HttpRequestException>(() => transcribe.TranscribeAsync(Wav, "jwt"))).StatusCode);
        using var assist = new AssistClient(BackendConfig.AssistUrl, new HttpClient(new FakeHandler(status, "no")));
        Assert.Equal(status, (await Assert.ThrowsAsync<HttpRequestException>(() => assist.AssistAsync("x", "jwt"))).StatusCode);
    }

    [Fact]
    public async Task Bad_json_is_an_HttpRequestException()
    {
        using var transcribe = new TranscribeClient(BackendConfig.TranscribeUrl, new HttpClient(new FakeHandler(HttpStatusCode.OK, "{oops")));
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => transcribe.TranscribeAsync(Wav, "jwt"));
        // A success body that cannot be parsed becomes an HttpRequestException whose message names
        // the endpoint.
        Assert.StartsWith("Bad JSON from transcribe", ex.Message);
        using var assist = new AssistClient(BackendConfig.AssistUrl, new HttpClient(new FakeHandler(HttpStatusCode.OK, "[1")));
        Assert.StartsWith("Bad JSON from assist", (await Assert.ThrowsAsync<HttpRequestException>(() => assist.AssistAsync("x", "jwt"))).Message);
    }
}

/// <summary>
/// Export returns raw archive bytes, and the checkout link is built locally without any request.
/// </summary>
public class ExportAndCheckoutTests
{
    [Fact]
    public async Task Export_gets_the_archive_bytes()
    {
        byte[] zip = [0x50, 0x4B, 0x03, 0x04, 1, 2, 3];
        var http = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) });
        using var export = new GdprExportService(new HttpClient(http));

        // The response bytes come back unchanged.
        Assert.Equal(zip, await export.FetchAsync("jwt"));

        var req = Assert.Single(http.Requests);
        Assert.Equal(HttpMethod.Get, req.Method);
        Assert.Equal("/v1/me/export", req.Uri.AbsolutePath);
        Assert.Equal("Bearer jwt", req.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task A_failed_export_carries_its_status()
    {
        using var export = new GdprExportService(new HttpClient(new FakeHandler(HttpStatusCode.Forbidden, "no")));
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => export.FetchAsync("jwt"));
        Assert.Equal(HttpStatusCode.Forbidden, ex.StatusCode);
    }

    [Fact]
    public void Checkout_address_carries_the_email_with_plus_kept()
    {
        // The email goes into a checkout[email] query parameter and is percent-encoded, so '+'
        // becomes %2B and is not read as a space; an empty email leaves the base URL unchanged.
        Assert.Equal(BackendConfig.CheckoutUrl + "?checkout%5Bemail%5D=ada%2Btrial%40example.com",
            BackendConfig.CheckoutUrlForEmail("ada+trial@example.com"));
        Assert.Equal(BackendConfig.CheckoutUrl, BackendConfig.CheckoutUrlForEmail(""));
    }
}
