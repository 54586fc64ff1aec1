/*
 * Test plumbing: points both service settings at one loopback port before any Core class reads
 * them, answers HTTP through a recording fake handler, and runs a small Kestrel server on that
 * port for the two clients that open their own connections (realtime socket, usage events).
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Peltato.Core.Auth;

namespace Peltato.Core.Tests;

/// <summary>
/// Port shared by the module initializer, the Kestrel server and the URL assertions.
/// </summary>
internal static class Loopback
{
    public static int Port { get; private set; }

    /// <summary>
    /// Runs once when the test assembly loads, before any test or Core static reads the
    /// environment. Binding port 0 lets the OS pick a free port, and the listener is stopped so
    /// that Kestrel can bind that same port later.
    /// </summary>
    [ModuleInitializer]
    internal static void PointSettingsHere()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The Supabase and API base URLs both point at the same port, so one server handles
        // realtime, events and any other path.
        Environment.SetEnvironmentVariable("PELTATO_SUPABASE_URL", $"http://127.0.0.1:{Port}");
        Environment.SetEnvironmentVariable("PELTATO_API_URL", $"http://127.0.0.1:{Port}");
    }
}

/// <summary>One request as the fake handler saw it, body read eagerly.</summary>
internal sealed record Sent(HttpMethod Method, Uri Uri, HttpRequestHeaders Headers, string? ContentType, string Body)
{
    /// <summary>
    /// Returns null when the header is absent; Single throws if the header was sent more than once.
    /// </summary>
    public string? Header(string name) => Headers.TryGetValues(name, out var v) ? v.Single() : null;
}

/// <summary>
/// answer receives the recorded request, so a response can depend on the path, the body or outside
/// state.
/// </summary>
internal sealed class FakeHandler(Func<Sent, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<Sent> Requests { get; } = new();

    /// <summary>
    /// Answers every request with the same status and plain-text body.
    /// </summary>
    public FakeHandler(HttpStatusCode status, string body = "")
        : this(_ => new HttpResponseMessage(status) { Content = new StringContent(body) }) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read as text before answering so that tests can inspect it afterwards; a
        // request without content records an empty string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        var sent = new Sent(request.Method, request.RequestUri!, request.Headers,
            request.Content?.Headers.ContentType?.MediaType, body);
        // The list is locked because an HttpClient may send several requests at once.
        lock (Requests) Requests.Add(sent);
        return answer(sent);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>
/// Keeps the refresh token in memory; Delete sets it back to null.
/// </summary>
internal sealed class MemoryTokenStorage(string? token = null) : IRefreshTokenStorage
{
    public string? Token { get; private set; } = token;
    public string? Read() => Token;
    public void Write(string refreshToken) => Token = refreshToken;
    public void Delete() => Token = null;
}

/// <summary>
/// Kestrel on <see cref="Loopback.Port"/>: records usage events, and on the realtime socket
/// records every frame and answers the first <c>phx_join</c> with a <c>postgres_changes</c> frame.
/// </summary>
internal static class LoopbackServer
{
    /// <summary>
    /// Each POST to /v1/events adds its Authorization header text and raw body here.
    /// </summary>
    public static readonly Channel<(string? Auth, string Body)> Events = Channel.CreateUnbounded<(string?, string)>();
    public static readonly Channel<(string Query, string Frame)> Frames = Channel.CreateUnbounded<(string, string)>();
    /// <summary>
    /// Lazy makes StartAsync run once, and later callers await the same task.
    /// </summary>
    private static readonly Lazy<Task> Started = new(StartAsync);

    public static Task EnsureStartedAsync() => Started.Value;

    private static async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{Loopback.Port}");
        var app = builder.Build();
        // Must be added before AcceptWebSocketAsync can succeed on the realtime route.
        app.UseWebSockets();
        app.MapPost("/v1/events", async (HttpContext ctx) =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            await Events.Writer.WriteAsync((ctx.Request.Headers.Authorization.ToString(), await reader.ReadToEndAsync()));
            return Results.Accepted();
        });
        app.Map("/realtime/v1/websocket", async (HttpContext ctx) =>
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[16384];
            var first = true;
            while (true)
            {
                // Each ReceiveAsync result is recorded as one frame, decoded as UTF-8 from the
                // 16384-byte buffer; a close message ends the loop.
                var res = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (res.MessageType == WebSocketMessageType.Close) break;
                var frame = Encoding.UTF8.GetString(buffer, 0, res.Count);
                await Frames.Writer.WriteAsync((ctx.Request.QueryString.Value ?? "", frame));
                // Only the first frame gets a reply; later ones, such as phx_leave, are only
                // recorded.
                if (!first) continue;
                first = false;
                // The topic matches the user-data channel that the realtime test joins.
                var change = "{\"topic\":\"realtime:user-data\",\"event\":\"postgres_changes\",\"ref\":null," +
                             "\"payload\":{\"data\":{\"table\":\"commands\",\"type\":\"INSERT\",\"record\":{}}}}";
                await ws.SendAsync(Encoding.UTF8.GetBytes(change), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        });
        // Returns once the server is listening, and the server keeps running for the rest of the
        // test run.
        await app.StartAsync();
    }
}
