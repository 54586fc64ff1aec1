using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Peltato.Core.Auth;

namespace Peltato.Core.Realtime;

/// <summary>
/// Hand-rolled Phoenix-Realtime client. Speaks the wire protocol directly over
/// <see cref="ClientWebSocket"/>; does not depend on
/// <c>supabase-csharp.Realtime</c>.
/// </summary>
/// <remarks>
/// <para>
/// Lifecycle:
/// <list type="number">
///   <item><see cref="Start"/> kicks off a background task that owns the websocket,
///         heartbeats on a 25s timer, and reconnects with exponential backoff on drop.</item>
///   <item><see cref="SubscribeAsync"/> registers a topic + callback keyed on the channel name;
///         re-sends <c>phx_join</c> on every reconnect.</item>
///   <item><see cref="DisposeAsync"/> closes the socket cleanly + cancels the background task.</item>
/// </list>
/// </para>
/// <para>JWT refresh: we push a fresh token via the <c>access_token</c> event every
/// 50 min while connected and also reauth on reconnect. All JWTs come from
/// <c>jwtProvider</c>.</para>
/// </remarks>
public sealed class RealtimeClient : IAsyncDisposable
{
    public Action<string>? Log { get; set; }
    public Action<Exception, string>? LogWarning { get; set; }

    private readonly Uri _wsUrl;
    private readonly Func<CancellationToken, Task<string>> _jwtProvider;
    private readonly object _sendGate = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly List<Channel> _channels = new();

    private CancellationTokenSource? _cts;
    private Task? _runnerTask;
    private Task? _heartbeatTask;
    private Task? _tokenRefreshTask;
    private ClientWebSocket? _ws;
    private int _refCounter;

    public RealtimeClient(Func<CancellationToken, Task<string>> jwtProvider)
    {
        // Derive the websocket URL from the Supabase project host so it always
        // matches `SupabaseConfig.ProjectUrl` — a hardcoded ref here would
        // silently point at a different tenant if we ever change projects.
        // Realtime lives at /realtime/v1/websocket on the same host and port, ws for http.
        var host = SupabaseConfig.ProjectUrl.Authority;
        _wsUrl = new Uri(
            $"{(SupabaseConfig.ProjectUrl.Scheme == "http" ? "ws" : "wss")}://{host}/realtime/v1/websocket" +
            $"?apikey={SupabaseConfig.PublishableKey}&vsn=1.0.0");
        _jwtProvider = jwtProvider;
    }

    /// <summary>
    /// Spawn the connection manager and kick off the websocket handshake.
    /// Idempotent — calling twice is a no-op once <see cref="Start"/> has run.
    /// </summary>
    public void Start()
    {
        if (_runnerTask != null) return;
        _cts = new CancellationTokenSource();
        _runnerTask = Task.Run(() => RunWithReconnectAsync(_cts.Token));
        _tokenRefreshTask = Task.Run(() => TokenRefreshLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Register a topic + callback. If the socket is already open the join is
    /// sent immediately; otherwise it's sent on the next successful reconnect.
    /// </summary>
    public async Task SubscribeAsync(
        string channelName,
        IReadOnlyList<PostgresChangeSpec> specs,
        Action<string> onTableChange)
    {
        var ch = new Channel(channelName, specs, onTableChange);
        lock (_channels) _channels.Add(ch);

        if (_ws?.State == WebSocketState.Open)
        {
            await JoinAsync(ch).ConfigureAwait(false);
        }
    }

    /// <summary>Send <c>phx_leave</c> for every registered channel and forget them.</summary>
    public async Task UnsubscribeAllAsync()
    {
        Channel[] snapshot;
        lock (_channels)
        {
            snapshot = _channels.ToArray();
            _channels.Clear();
        }

        foreach (var ch in snapshot)
        {
            try
            {
                if (_ws?.State == WebSocketState.Open)
                {
                    await SendAsync(new Dictionary<string, object?>
                    {
                        ["topic"] = $"realtime:{ch.Name}",
                        ["event"] = "phx_leave",
                        ["payload"] = new Dictionary<string, object?>(),
                        ["ref"] = NextRef(),
                    }).ConfigureAwait(false);
                }
            }
            catch { /* best effort */ }
        }
    }

    // ------------------------------------------------------------------
    // Connection manager (runs on a thread pool task)
    // ------------------------------------------------------------------

    private async Task RunWithReconnectAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ConnectAndReadAsync(ct).ConfigureAwait(false);
                backoff = TimeSpan.FromSeconds(1);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                LogWarning?.Invoke(ex, $"realtime disconnect, retry in {backoff.TotalSeconds:F0}s");
            }
            try
            {
                await Task.Delay(backoff, ct).ConfigureAwait(false);
            }
            catch { break; }
            backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 30));
        }
    }

    private async Task ConnectAndReadAsync(CancellationToken ct)
    {
        // The socket of the previous attempt is done with; release it before its replacement.
        _ws?.Dispose();
        _ws = new ClientWebSocket();
        await _ws.ConnectAsync(_wsUrl, ct).ConfigureAwait(false);

        Log?.Invoke("realtime connected");

        // Replay all joins after reconnect.
        Channel[] snapshot;
        lock (_channels) snapshot = _channels.ToArray();
        foreach (var ch in snapshot) await JoinAsync(ch).ConfigureAwait(false);

        // Heartbeat task — 25s timer.
        _heartbeatTask = Task.Run(() => HeartbeatLoopAsync(ct), ct);

        // Read loop.
        var rx = new byte[8192];
        using var ms = new MemoryStream();
        while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
        {
            ms.SetLength(0);
            WebSocketReceiveResult res;
            do
            {
                res = await _ws.ReceiveAsync(new ArraySegment<byte>(rx), ct).ConfigureAwait(false);
                if (res.MessageType == WebSocketMessageType.Close)
                {
                    Log?.Invoke($"realtime closed by server: {res.CloseStatus} {res.CloseStatusDescription}");
                    return;
                }
                ms.Write(rx, 0, res.Count);
            }
            while (!res.EndOfMessage);

            var json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            DispatchMessage(json);
        }
    }

    private void DispatchMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("event", out var evEl)) return;
            var evName = evEl.GetString();
            if (evName != "postgres_changes") return;

            var topic = root.GetProperty("topic").GetString() ?? "";
            if (!topic.StartsWith("realtime:")) return;
            var chName = topic.Substring("realtime:".Length);

            if (!root.TryGetProperty("payload", out var payload)) return;
            if (!payload.TryGetProperty("data", out var data)) return;
            var table = data.TryGetProperty("table", out var tableEl) ? tableEl.GetString() ?? "" : "";

            Action<string>? cb = null;
            lock (_channels)
            {
                foreach (var ch in _channels)
                {
                    if (ch.Name == chName) { cb = ch.OnTableChange; break; }
                }
            }
            try { cb?.Invoke(table); }
            catch (Exception ex) { LogWarning?.Invoke(ex, "realtime callback threw"); }
        }
        catch (Exception ex) { LogWarning?.Invoke(ex, "realtime parse error"); }
    }

    private async Task JoinAsync(Channel ch)
    {
        string jwt;
        try { jwt = await _jwtProvider(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex)
        {
            LogWarning?.Invoke(ex, $"realtime join {ch.Name}: no JWT");
            return;
        }

        var pgChanges = ch.Specs.Select(s => new Dictionary<string, object?>
        {
            ["event"] = s.Event,
            ["schema"] = s.Schema,
            ["table"] = s.Table,
            ["filter"] = s.Filter ?? ""
        }).ToArray();

        var message = new Dictionary<string, object?>
        {
            ["topic"] = $"realtime:{ch.Name}",
            ["event"] = "phx_join",
            ["payload"] = new Dictionary<string, object?>
            {
                ["config"] = new Dictionary<string, object?>
                {
                    ["postgres_changes"] = pgChanges,
                    ["broadcast"] = new Dictionary<string, object?> { ["self"] = false, ["ack"] = false },
                    ["presence"] = new Dictionary<string, object?> { ["key"] = "" },
                },
                ["access_token"] = jwt,
            },
            ["ref"] = NextRef(),
        };
        await SendAsync(message).ConfigureAwait(false);
        Log?.Invoke($"realtime joined {ch.Name}");
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(25), ct).ConfigureAwait(false); }
            catch { return; }
            try
            {
                await SendAsync(new Dictionary<string, object?>
                {
                    ["topic"] = "phoenix",
                    ["event"] = "heartbeat",
                    ["payload"] = new Dictionary<string, object?>(),
                    ["ref"] = NextRef(),
                }).ConfigureAwait(false);
            }
            catch (Exception ex) { LogWarning?.Invoke(ex, "realtime heartbeat send failed"); return; }
        }
    }

    /// <summary>
    /// Refresh the per-channel JWT every 50 min so long-lived sessions don't get
    /// dropped when the channel JWT lapses. We push the new token as an
    /// <c>access_token</c> event rather than reconnecting.
    /// </summary>
    private async Task TokenRefreshLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromMinutes(50), ct).ConfigureAwait(false); }
            catch { break; }
            if (_ws?.State != WebSocketState.Open) continue;
            string jwt;
            try { jwt = await _jwtProvider(ct).ConfigureAwait(false); }
            catch (Exception ex) { LogWarning?.Invoke(ex, "realtime token refresh: no JWT"); continue; }

            Channel[] snapshot;
            lock (_channels) snapshot = _channels.ToArray();
            foreach (var ch in snapshot)
            {
                try
                {
                    await SendAsync(new Dictionary<string, object?>
                    {
                        ["topic"] = $"realtime:{ch.Name}",
                        ["event"] = "access_token",
                        ["payload"] = new Dictionary<string, object?>
                        {
                            ["access_token"] = jwt,
                        },
                        ["ref"] = NextRef(),
                    }).ConfigureAwait(false);
                }
                catch (Exception ex) { LogWarning?.Invoke(ex, $"realtime token push {ch.Name} failed"); }
            }
        }
    }

    private async Task SendAsync(IDictionary<string, object?> msg)
    {
        if (_ws?.State != WebSocketState.Open) return;
        var json = JsonSerializer.Serialize(msg);
        var bytes = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await _ws.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                CancellationToken.None).ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    private string NextRef() => Interlocked.Increment(ref _refCounter).ToString();

    public async ValueTask DisposeAsync()
    {
        try { _cts?.Cancel(); } catch { }
        if (_ws?.State == WebSocketState.Open)
        {
            try
            {
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown",
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }
        _ws?.Dispose();
        _sendLock.Dispose();
        _cts?.Dispose();
    }

    private sealed class Channel
    {
        public string Name { get; }
        public IReadOnlyList<PostgresChangeSpec> Specs { get; }
        public Action<string> OnTableChange { get; }
        public Channel(string name, IReadOnlyList<PostgresChangeSpec> specs, Action<string> cb)
        {
            Name = name;
            Specs = specs;
            OnTableChange = cb;
        }
    }
}
