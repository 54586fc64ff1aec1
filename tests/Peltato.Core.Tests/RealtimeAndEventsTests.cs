/*
 * Runs two clients against the Kestrel server in Support: RealtimeClient over a WebSocket, and
 * UsageReporter posting events over HTTP. Each test reads what the server recorded from its static
 * channels, bounded by a ten-second wait so that a missing message fails the test instead of
 * hanging it. The realtime test follows the join, the server's single change reply and the leave,
 * in that order.
 */
using System.Text.Json;
using Peltato.Core.Auth;
using Peltato.Core.Realtime;
using Peltato.Core.Telemetry;
using Xunit;

namespace Peltato.Core.Tests;

public class RealtimeAndEventsTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Realtime_joins_with_the_specs_and_delivers_table_changes()
    {
        await LoopbackServer.EnsureStartedAsync();
        // RunContinuationsAsynchronously keeps the test's continuation off the client's receive
        // loop when the callback completes the source.
        var tables = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var client = new RealtimeClient(_ => Task.FromResult("jwt-rt"));
        // The subscription is registered before Start; the first frame the server records is its
        // join.
        await client.SubscribeAsync("user-data",
            [new PostgresChangeSpec("*", "public", "commands"), new PostgresChangeSpec("UPDATE", "public", "usage_meters", "user_id=eq.7")],
            table => tables.TrySetResult(table));
        client.Start();

        var (query, frame) = await LoopbackServer.Frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal($"?apikey={SupabaseConfig.PublishableKey}&vsn=1.0.0", query);
        using (var join = JsonDocument.Parse(frame))
        {
            var root = join.RootElement;
            Assert.Equal("realtime:user-data", root.GetProperty("topic").GetString());
            Assert.Equal("phx_join", root.GetProperty("event").GetString());
            var payload = root.GetProperty("payload");
            Assert.Equal("jwt-rt", payload.GetProperty("access_token").GetString());
            var specs = payload.GetProperty("config").GetProperty("postgres_changes");
            // A spec without a filter is sent with an empty filter string.
            Assert.Equal("""{"event":"*","schema":"public","table":"commands","filter":""}""", specs[0].GetRawText());
            Assert.Equal("user_id=eq.7", specs[1].GetProperty("filter").GetString());
        }

        // The server answers the first join with an INSERT on commands, and the callback receives
        // only the table name.
        Assert.Equal("commands", await tables.Task.WaitAsync(Wait));

        await client.UnsubscribeAllAsync();
        var (_, leave) = await LoopbackServer.Frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Contains("\"event\":\"phx_leave\"", leave);
        await client.DisposeAsync();
    }

    [Fact]
    public async Task Usage_events_are_posted_with_the_token_and_client_context()
    {
        await LoopbackServer.EnsureStartedAsync();
        // Configure sets a static token source that supplies the bearer header for reported
        // events.
        UsageReporter.Configure(_ => Task.FromResult("jwt-ev"));

        UsageReporter.Report(new Dictionary<string, object?> { ["event_type"] = "dictation", ["platform"] = "test" });

        var (auth, body) = await LoopbackServer.Events.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal("Bearer jwt-ev", auth);
        using var evt = JsonDocument.Parse(body);
        Assert.Equal("dictation", evt.RootElement.GetProperty("event_type").GetString());
        Assert.Equal("test", evt.RootElement.GetProperty("platform").GetString()); // the event's field wins
        // The reporter adds app_version and ts itself, with ts in a form DateTimeOffset can parse.
        Assert.True(evt.RootElement.TryGetProperty("app_version", out _));
        Assert.True(DateTimeOffset.TryParse(evt.RootElement.GetProperty("ts").GetString(), out _));
    }
}
