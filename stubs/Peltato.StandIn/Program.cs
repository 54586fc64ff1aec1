/*
 * STAND-IN SERVER, not the real services. One small ASP.NET Core program on this machine that
 * answers what Peltato's Core calls, so its jobs can run here for real:
 *   - the Supabase project: /auth/v1 (a plain sign-in stand-in: users, confirmation links printed
 *     on this console, password, refresh and PKCE grants), /rest/v1 (the caller's commands rows,
 *     subscriptions and usage meter) and /realtime/v1/websocket (Phoenix frames, postgres_changes);
 *   - the dictation worker: /v1/transcribe (Debian's pocketsphinx), /v1/assist (a plain stand-in for
 *     the language model: the text, prefixed by the prompt in brackets), /v1/me/export (a zip of
 *     the caller's data) and /v1/events (printed as JSON lines).
 * Billing is a stand-in too: no subscription ever exists, so the free trial's limit stays in force
 * (HTTP 402 once it is used up). All state is in memory and gone when the server stops.
 * Start: dotnet run --project stubs/Peltato.StandIn -- --urls http://127.0.0.1:54321
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peltato.Core.Auth;
using Peltato.Core.Subscription;

// Endpoints that need a user find it from the bearer token through StandIn.Caller, which looks the
// token up among those StandIn.Issue handed out and still unexpired. All users, tokens, sign-in
// codes, commands rows and trial seconds live in the one StandIn instance. Each insert, update or
// delete of a commands row, and each addition to the trial seconds, goes through StandIn.Notify,
// which hands the change to every open RealtimeSocket. Each socket forwards it only to those of
// its channels that were joined with a token of that row's user and whose specs name that table
// and event.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var key = Environment.GetEnvironmentVariable("PELTATO_STANDIN_KEY") ?? SupabaseConfig.PublishableKey;
var state = new StandIn();

// The project key guards /auth/v1 and /rest/v1, except the two pages a browser opens.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    var guarded = path.StartsWithSegments("/auth/v1") || path.StartsWithSegments("/rest/v1");
    var browser = path.StartsWithSegments("/auth/v1/verify") || path.StartsWithSegments("/auth/v1/authorize");
    if (guarded && !browser && ctx.Request.Headers["apikey"] != key)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { message = "Invalid API key" });
        return;
    }
    await next();
});
app.UseWebSockets();

// ---------------------------------------------------------------- auth

app.MapPost("/auth/v1/signup", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    var email = (string?)body?["email"] ?? "";
    var password = (string?)body?["password"] ?? "";
    if (!email.Contains('@') || password.Length < 6)
        return Error(422, "validation_failed", "A valid email and a password of at least 6 characters are needed.");
    var user = state.SignUp(email, password);
    if (user is null) return Error(422, "user_already_exists", "User already registered");
    PrintConfirmation(ctx, user);
    return Results.Json(new { id = user.Id, email = user.Email, confirmation_sent_at = DateTimeOffset.UtcNow });
});

// Answers with a plain text page, where Supabase's verify endpoint redirects the browser on to the
// site or the redirect_to address.
app.MapGet("/auth/v1/verify", (string token) =>
    state.Confirm(token) is { } user
        ? Results.Text($"{user.Email} is confirmed. You can sign in to Peltato now.\n")
        : Error(400, "otp_expired", "Email link is invalid or has expired"));

app.MapPost("/auth/v1/resend", async (HttpContext ctx) =>
{
    var email = (string?)(await ReadJson(ctx))?["email"] ?? "";
    var user = state.NewConfirmation(email);
    if (user is null) return Error(422, "no_pending_confirmation", "No unconfirmed account for that email");
    PrintConfirmation(ctx, user);
    return Results.Json(new { });
});

app.MapPost("/auth/v1/token", async (HttpContext ctx, string grant_type) =>
{
    var body = await ReadJson(ctx);
    var (user, error) = grant_type switch
    {
        "password" => state.CheckPassword((string?)body?["email"] ?? "", (string?)body?["password"] ?? ""),
        "refresh_token" => state.UseRefreshToken((string?)body?["refresh_token"] ?? ""),
        "pkce" => state.UseCode((string?)body?["auth_code"] ?? "", (string?)body?["code_verifier"] ?? ""),
        _ => (null, "unsupported_grant_type"),
    };
    return user is null ? Error(400, error!, "Sign-in refused: " + error) : Results.Json(state.Issue(user));
});

// Stands in for the browser sign-in page of the PKCE flow.
app.MapGet("/auth/v1/authorize", (string email, string password, string code_challenge, string redirect_to) =>
{
    // Supabase's authorize endpoint sends the browser on to an OAuth provider; this one takes the
    // email and password as query parameters and redirects straight back with a code.
    var (user, error) = state.CheckPassword(email, password);
    if (user is null) return Error(400, error!, "Sign-in refused: " + error);
    var code = state.NewCode(user, code_challenge);
    return Results.Redirect($"{redirect_to}{(redirect_to.Contains('?') ? '&' : '?')}code={Uri.EscapeDataString(code)}");
});

// ---------------------------------------------------------------- rest

app.MapGet("/rest/v1/commands", (HttpContext ctx, string? select, string? order) =>
{
    if (state.Caller(ctx) is not { } user) return Unauthorized();
    var rows = state.Commands(user.Id);
    // Only the order value sort_order.asc is applied; any other value leaves the rows unsorted,
    // where PostgREST sorts by whatever column it names.
    if (order == "sort_order.asc") rows = rows.OrderBy(r => (int?)r["sort_order"] ?? 0).ToList();
    // Only a plain comma-separated column list is understood, and columns the row lacks are
    // dropped without a word, where PostgREST answers an unknown column with an error.
    var columns = select?.Split(',');
    return Results.Json(rows.Select(r => columns is null || select == "*"
        ? r
        : new JsonObject(columns.Where(r.ContainsKey).Select(c => KeyValuePair.Create(c, r[c]?.DeepClone())))));
});

app.MapPost("/rest/v1/commands", async (HttpContext ctx) =>
{
    if (state.Caller(ctx) is not { } user) return Unauthorized();
    if (await ReadJson(ctx) is not JsonObject row) return Error(400, "PGRST102", "Expected one JSON object");
    if ((string?)row["user_id"] != user.Id.ToString())
        return Error(403, "42501", "new row violates row-level security policy for table \"commands\"");
    row["id"] ??= Guid.NewGuid().ToString();
    if (!state.Insert(row)) return Error(409, "23505", "duplicate key value violates unique constraint \"commands_pkey\"");
    return Results.StatusCode(201);
});

app.MapMethods("/rest/v1/commands", ["PATCH"], async (HttpContext ctx, string id) =>
{
    if (state.Caller(ctx) is not { } user) return Unauthorized();
    if (await ReadJson(ctx) is not JsonObject changes) return Error(400, "PGRST102", "Expected one JSON object");
    // Only the eq. operator is understood: a filter without that prefix is taken whole as the id,
    // so any other operator matches no row.
    state.Update(user.Id, EqValue(id), changes);
    return Results.NoContent();
});

app.MapDelete("/rest/v1/commands", (HttpContext ctx, string id) =>
{
    if (state.Caller(ctx) is not { } user) return Unauthorized();
    state.Delete(user.Id, EqValue(id));
    return Results.NoContent();
});

// Billing stand-in: nobody has ever paid.
app.MapGet("/rest/v1/subscriptions", (HttpContext ctx) =>
    state.Caller(ctx) is null ? Unauthorized() : Results.Json(Array.Empty<object>()));

app.MapGet("/rest/v1/usage_meters", (HttpContext ctx) =>
    state.Caller(ctx) is not { } user
        ? Unauthorized()
        : Results.Json(new[] { new { trial_seconds_used = state.TrialSecondsUsed(user.Id) } }));

// ---------------------------------------------------------------- realtime

app.Map("/realtime/v1/websocket", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest || ctx.Request.Query["apikey"] != key)
    {
        ctx.Response.StatusCode = ctx.WebSockets.IsWebSocketRequest ? 401 : 400;
        return;
    }
    using var socket = new RealtimeSocket(await ctx.WebSockets.AcceptWebSocketAsync());
    state.Sockets.Add(socket);
    try { await socket.RunAsync(state, ctx.RequestAborted); }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    finally { state.Sockets.Remove(socket); }
});

// ---------------------------------------------------------------- worker

app.MapPost("/v1/transcribe", async (HttpContext ctx) =>
{
    if (state.Caller(ctx) is not { } user) return Unauthorized();
    if (state.TrialUsedUp(user.Id)) return TrialUsedUp();
    using var ms = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(ms);
    var wav = ms.ToArray();
    if (WavSeconds(wav) is not { } seconds) return Error(400, "bad_audio", "Expected a PCM WAV file");
    state.AddTrialSeconds(user.Id, (int)Math.Ceiling(seconds));
    return Results.Json(new { text = await Recognize(wav) });
});

app.MapPost("/v1/assist", async (HttpContext ctx) =>
{
    if (state.Caller(ctx) is not { } user) return Unauthorized();
    if (state.TrialUsedUp(user.Id)) return TrialUsedUp();
    var body = await ReadJson(ctx);
    var text = (string?)body?["text"] ?? "";
    var prompt = (string?)body?["prompt"];
    return Results.Json(new { text = prompt is null ? text : $"[{prompt}] {text}" });
});

app.MapGet("/v1/me/export", (HttpContext ctx) =>
{
    if (state.Caller(ctx) is not { } user) return Unauthorized();
    using var zipBytes = new MemoryStream();
    using (var zip = new ZipArchive(zipBytes, ZipArchiveMode.Create, leaveOpen: true))
    {
        void Add(string name, object data)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        Add("account.json", new { id = user.Id, email = user.Email, created_at = user.CreatedAt });
        Add("commands.json", state.Commands(user.Id));
        Add("usage.json", new { trial_seconds_used = state.TrialSecondsUsed(user.Id) });
    }
    return Results.File(zipBytes.ToArray(), "application/zip", "peltato-export.zip");
});

app.MapPost("/v1/events", async (HttpContext ctx) =>
{
    if (state.Caller(ctx) is null) return Unauthorized();
    var body = await ReadJson(ctx);
    foreach (var evt in body is JsonArray many ? many : new JsonArray(body?.DeepClone()))
        Console.WriteLine($"event {evt?.ToJsonString()}");
    return Results.StatusCode(202);
});

app.Run();

// ---------------------------------------------------------------- helpers

static async Task<JsonNode?> ReadJson(HttpContext ctx)
{
    try { return await JsonNode.ParseAsync(ctx.Request.Body); }
    catch (JsonException) { return null; }
}

static IResult Error(int status, string code, string message)
    => Results.Json(new { error = code, code, message }, statusCode: status);

static IResult Unauthorized() => Error(401, "invalid_jwt", "Missing, unknown or expired bearer token");

static IResult TrialUsedUp()
    => Error(402, "trial_exhausted", $"The free trial's {SubscriptionService.TrialLimitSeconds} seconds are used up.");

// PostgREST's "eq.<value>" filter.
static string EqValue(string filter) => filter.StartsWith("eq.") ? filter[3..] : filter;

static void PrintConfirmation(HttpContext ctx, User user)
    => Console.WriteLine($"confirm {user.Email}: {ctx.Request.Scheme}://{ctx.Request.Host}/auth/v1/verify?token={user.ConfirmToken}");

// Length of a PCM WAV's data chunk over its byte rate; null when it is no WAV.
static double? WavSeconds(byte[] wav)
{
    if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
        return null;
    var byteRate = 0;
    for (var pos = 12; pos + 8 <= wav.Length;)
    {
        var id = Encoding.ASCII.GetString(wav, pos, 4);
        var size = BitConverter.ToInt32(wav, pos + 4);
        if (id == "fmt " && pos + 16 <= wav.Length) byteRate = BitConverter.ToInt32(wav, pos + 16);
        if (id == "data")
            return byteRate > 0 ? Math.Min(size, wav.Length - pos - 8) / (double)byteRate : null;
        pos += 8 + size + (size & 1);
    }
    return null;
}

// Debian's pocketsphinx (packages pocketsphinx, pocketsphinx-en-us) reads 16 kHz mono 16-bit WAV.
static async Task<string> Recognize(byte[] wav)
{
    var file = Path.Combine(Path.GetTempPath(), $"peltato-{Guid.NewGuid():N}.wav");
    await File.WriteAllBytesAsync(file, wav);
    try
    {
        var start = new ProcessStartInfo("pocketsphinx_continuous") { RedirectStandardOutput = true };
        foreach (var arg in new[] { "-infile", file, "-logfn", "/dev/null" }) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var text = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return string.Join(' ', text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
    finally { File.Delete(file); }
}

sealed class User
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Email { get; init; }
    public required string Password { get; init; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public bool Confirmed { get; set; }
    public string? ConfirmToken { get; set; }
}

/// <summary>All of the stand-in's state, behind one lock.</summary>
sealed class StandIn
{
    private const int AccessSeconds = 3600;
    private readonly object _gate = new();
    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (User User, DateTimeOffset Expires)> _access = new();
    private readonly Dictionary<string, User> _refresh = new();
    private readonly Dictionary<string, (User User, string Challenge)> _codes = new();
    private readonly Dictionary<Guid, JsonObject> _commands = new();
    private readonly Dictionary<Guid, int> _trialSeconds = new();

    public SocketList Sockets { get; } = new();

    public static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    public User? SignUp(string email, string password)
    {
        lock (_gate)
        {
            if (_users.ContainsKey(email)) return null;
            var user = new User { Email = email, Password = password, ConfirmToken = NewToken() };
            _users[email] = user;
            return user;
        }
    }

    public User? Confirm(string token)
    {
        lock (_gate)
        {
            var user = _users.Values.FirstOrDefault(u => !u.Confirmed && u.ConfirmToken == token);
            if (user is null) return null;
            user.Confirmed = true;
            user.ConfirmToken = null;
            return user;
        }
    }

    public User? NewConfirmation(string email)
    {
        lock (_gate)
        {
            if (!_users.TryGetValue(email, out var user) || user.Confirmed) return null;
            user.ConfirmToken = NewToken();
            return user;
        }
    }

    public (User?, string?) CheckPassword(string email, string password)
    {
        lock (_gate)
        {
            if (!_users.TryGetValue(email, out var user) || user.Password != password) return (null, "invalid_credentials");
            return user.Confirmed ? (user, null) : (null, "email_not_confirmed");
        }
    }

    /// <summary>Refresh tokens rotate: the one used here stops working.</summary>
    public (User?, string?) UseRefreshToken(string token)
    {
        lock (_gate) return _refresh.Remove(token, out var user) ? (user, null) : (null, "refresh_token_not_found");
    }

    public string NewCode(User user, string challenge)
    {
        var code = NewToken();
        lock (_gate) _codes[code] = (user, challenge);
        return code;
    }

    /// <summary>A code works once, and only with the verifier whose SHA-256 is its challenge.</summary>
    public (User?, string?) UseCode(string code, string verifier)
    {
        lock (_gate)
        {
            if (!_codes.Remove(code, out var entry)) return (null, "flow_state_not_found");
            var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            return challenge == entry.Challenge ? (entry.User, null) : (null, "bad_code_verifier");
        }
    }

    /// <summary>
    /// The access token is a random opaque string looked up in memory, not a signed JWT as Supabase
    /// issues, so a client cannot read claims such as the user id or expiry out of it.
    /// </summary>
    public object Issue(User user)
    {
        var access = NewToken();
        var refresh = NewToken();
        lock (_gate)
        {
            _access[access] = (user, DateTimeOffset.UtcNow.AddSeconds(AccessSeconds));
            _refresh[refresh] = user;
        }
        return new
        {
            access_token = access,
            token_type = "bearer",
            expires_in = AccessSeconds,
            refresh_token = refresh,
            user = new { id = user.Id, email = user.Email },
        };
    }

    public User? UserForToken(string? token)
    {
        lock (_gate)
            return token is not null && _access.TryGetValue(token, out var a) && a.Expires > DateTimeOffset.UtcNow ? a.User : null;
    }

    public User? Caller(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? UserForToken(header[7..].Trim()) : null;
    }

    public List<JsonObject> Commands(Guid userId)
    {
        lock (_gate)
            return _commands.Values.Where(r => (string?)r["user_id"] == userId.ToString())
                .Select(r => (JsonObject)r.DeepClone()).ToList();
    }

    public bool Insert(JsonObject row)
    {
        if (!Guid.TryParse((string?)row["id"], out var id)) return false;
        lock (_gate)
            if (!_commands.TryAdd(id, row)) return false;
        Notify(Guid.Parse((string)row["user_id"]!), "commands", "INSERT", row);
        return true;
    }

    public void Update(Guid userId, string id, JsonObject changes)
    {
        JsonObject? row;
        lock (_gate)
        {
            row = OwnRow(userId, id, out _);
            if (row is null) return;
            foreach (var (column, value) in changes)
                if (column is not ("id" or "user_id")) row[column] = value?.DeepClone();
        }
        Notify(userId, "commands", "UPDATE", row);
    }

    public void Delete(Guid userId, string id)
    {
        JsonObject? row;
        lock (_gate)
        {
            row = OwnRow(userId, id, out var key);
            if (row is null) return;
            _commands.Remove(key);
        }
        Notify(userId, "commands", "DELETE", row);
    }

    // The caller's own commands row with that id; null for none or another user's. Call under _gate.
    private JsonObject? OwnRow(Guid userId, string id, out Guid key)
        => Guid.TryParse(id, out key) && _commands.TryGetValue(key, out var row) && (string?)row["user_id"] == userId.ToString()
            ? row : null;

    public int TrialSecondsUsed(Guid userId)
    {
        lock (_gate) return _trialSeconds.GetValueOrDefault(userId);
    }

    public bool TrialUsedUp(Guid userId) => TrialSecondsUsed(userId) >= SubscriptionService.TrialLimitSeconds;

    public void AddTrialSeconds(Guid userId, int seconds)
    {
        int used;
        lock (_gate) used = _trialSeconds[userId] = _trialSeconds.GetValueOrDefault(userId) + seconds;
        Notify(userId, "usage_meters", "UPDATE", new JsonObject { ["user_id"] = userId.ToString(), ["trial_seconds_used"] = used });
    }

    private void Notify(Guid userId, string table, string type, JsonObject record)
    {
        JsonObject Data() => new()
        {
            ["schema"] = "public",
            ["table"] = table,
            ["type"] = type,
            ["commit_timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
            ["record"] = record.DeepClone(),
        };
        foreach (var socket in Sockets.Snapshot())
            _ = socket.NotifyAsync(userId, table, type, Data);
    }
}

sealed class SocketList
{
    private readonly List<RealtimeSocket> _items = new();
    public void Add(RealtimeSocket s) { lock (_items) _items.Add(s); }
    public void Remove(RealtimeSocket s) { lock (_items) _items.Remove(s); }
    public RealtimeSocket[] Snapshot() { lock (_items) return _items.ToArray(); }
}

/// <summary>One realtime connection: its joined channels, each with its user and its change specs.</summary>
sealed class RealtimeSocket(WebSocket socket) : IDisposable
{
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly Dictionary<string, (User User, List<(string Event, string Table)> Specs)> _channels = new();

    public async Task RunAsync(StandIn state, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            message.SetLength(0);
            WebSocketReceiveResult res;
            do
            {
                res = await socket.ReceiveAsync(buffer, ct);
                if (res.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                    return;
                }
                message.Write(buffer, 0, res.Count);
            } while (!res.EndOfMessage);

            JsonNode? frame;
            try { frame = JsonNode.Parse(message.ToArray()); }
            catch (JsonException) { continue; }
            var topic = (string?)frame?["topic"] ?? "";
            var reference = (string?)frame?["ref"];
            var payload = frame?["payload"];
            switch ((string?)frame?["event"])
            {
                case "phx_join":
                    if (state.UserForToken((string?)payload?["access_token"]) is not { } user)
                    {
                        await ReplyAsync(topic, reference, "error", new JsonObject { ["reason"] = "invalid access token" });
                        break;
                    }
                    // Each spec keeps only its event and table; schema and filter are dropped, so
                    // a channel gets every matching change to its user's rows whatever filter it
                    // asked for, and the reply names schema public for every spec.
                    var specs = (payload?["config"]?["postgres_changes"] as JsonArray ?? [])
                        .Select(s => ((string?)s?["event"] ?? "*", (string?)s?["table"] ?? "")).ToList();
                    lock (_channels) _channels[topic] = (user, specs);
                    await ReplyAsync(topic, reference, "ok", new JsonObject
                    {
                        ["postgres_changes"] = new JsonArray(specs.Select((s, i) => (JsonNode)new JsonObject
                            { ["id"] = i + 1, ["event"] = s.Item1, ["schema"] = "public", ["table"] = s.Item2 }).ToArray()),
                    });
                    break;
                case "access_token":
                    if (state.UserForToken((string?)payload?["access_token"]) is { } renewed)
                        lock (_channels)
                            if (_channels.TryGetValue(topic, out var channel) && channel.User.Id == renewed.Id)
                                _channels[topic] = (renewed, channel.Specs);
                    break;
                case "phx_leave":
                    lock (_channels) _channels.Remove(topic);
                    await ReplyAsync(topic, reference, "ok", new JsonObject());
                    break;
                case "heartbeat":
                    await ReplyAsync(topic, reference, "ok", new JsonObject());
                    break;
            }
        }
    }

    /// <summary>Sends the change to every channel of that user whose specs take the table and event.</summary>
    public async Task NotifyAsync(Guid userId, string table, string type, Func<JsonObject> data)
    {
        string[] topics;
        lock (_channels)
            topics = _channels.Where(c => c.Value.User.Id == userId &&
                                          c.Value.Specs.Any(s => s.Table == table && (s.Event == "*" || s.Event == type)))
                .Select(c => c.Key).ToArray();
        foreach (var topic in topics)
        {
            try
            {
                await SendAsync(new JsonObject
                {
                    ["topic"] = topic,
                    ["event"] = "postgres_changes",
                    ["payload"] = new JsonObject { ["data"] = data() },
                    ["ref"] = null,
                });
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        }
    }

    private Task ReplyAsync(string topic, string? reference, string status, JsonObject response) => SendAsync(new JsonObject
    {
        ["topic"] = topic,
        ["event"] = "phx_reply",
        ["payload"] = new JsonObject { ["status"] = status, ["response"] = response },
        ["ref"] = reference,
    });

    private async Task SendAsync(JsonObject frame)
    {
        await _send.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _send.Release(); }
    }

    public void Dispose() => _send.Dispose();
}
