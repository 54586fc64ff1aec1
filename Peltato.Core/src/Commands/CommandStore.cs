/*
 * Keeps an in-memory list of the user's dictation commands and syncs it with the Supabase commands
 * table. RefreshAsync replaces the list from the server. Add, Update and Delete first swap in a
 * new list under _gate, raise CommandsChanged, and then send POST, PATCH or DELETE; a failed
 * request only surfaces as an exception from the returned task and is not rolled back locally.
 * FindByVk and ActiveLetterVks scan the current list under the same lock, and DictationCommand
 * maps one row and matches its letter to a key code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peltato.Core.Auth;

namespace Peltato.Core.Commands;

/// <summary>
/// Thread-safe local cache of the current user's dictation commands + the
/// CRUD that propagates changes to Supabase. In-memory only — every keystroke
/// path needs a fast <see cref="FindByVk"/>.
/// </summary>
public sealed class CommandStore : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Dispose releases _http only when this instance created it; a client passed in by the caller
    /// stays the caller's to dispose.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly object _gate = new();
    /// <summary>
    /// Writers never mutate this list in place: they build a new list and swap the reference while
    /// holding _gate.
    /// </summary>
    private List<DictationCommand> _commands = new();

    public CommandStore(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _ownsHttp = httpClient == null;
    }

    /// <summary>
    /// Raised outside the lock on whichever thread made the change; after RefreshAsync that is
    /// usually a thread-pool thread, because of ConfigureAwait(false).
    /// </summary>
    public event Action? CommandsChanged;

    /// <summary>Snapshot of the current command list, safe to enumerate off-thread.</summary>
    public IReadOnlyList<DictationCommand> All
    {
        // Returns a copy, so callers can enumerate it while a writer swaps in a new list.
        get { lock (_gate) return _commands.ToList(); }
    }

    /// <summary>Fast worker-thread lookup. Null means "not a command".</summary>
    public DictationCommand? FindByVk(int vkCode)
    {
        lock (_gate)
        {
            // First match in list order wins, so when two commands share a letter the earlier one
            // shadows the other.
            foreach (var c in _commands)
                if (c.MatchesVk(vkCode)) return c;
        }
        return null;
    }

    /// <summary>VK codes currently bound to a command (A–Z or 0–9).</summary>
    public IReadOnlySet<int> ActiveLetterVks
    {
        get
        {
            lock (_gate)
            {
                var set = new HashSet<int>();
                foreach (var c in _commands)
                {
                    if (string.IsNullOrEmpty(c.Letter)) continue;
                    // Only the first character counts, uppercased, so "q" and "Q" bind the same
                    // key; the char is stored as its code, e.g. 'Q' becomes 81. This must stay in
                    // step with MatchesVk.
                    var ch = char.ToUpperInvariant(c.Letter[0]);
                    if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
                        set.Add(ch);
                }
                return set;
            }
        }
    }

    // ------------------------------------------------------------------
    // Reads
    // ------------------------------------------------------------------

    /// <summary>
    /// GET /rest/v1/commands ordered by sort_order. Replaces the local cache
    /// and fires <see cref="CommandsChanged"/>.
    /// </summary>
    public async Task RefreshAsync(string jwt, CancellationToken ct = default)
    {
        var url = new Uri(SupabaseConfig.ProjectUrl,
            "/rest/v1/commands?select=id,name,prompt,letter&order=sort_order.asc");
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);
        req.Headers.TryAddWithoutValidation("apikey", SupabaseConfig.PublishableKey);

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The body is read before the status check so the error message can quote it, cut by Snip.
        if (!res.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"commands fetch HTTP {(int)res.StatusCode}: {Snip(body)}");
        }

        // A literal JSON null body yields an empty list rather than a null cache.
        var parsed = JsonSerializer.Deserialize<List<DictationCommand>>(body, JsonOpts) ?? new();
        // The cache is replaced only after a successful parse; a JsonException leaves the old list
        // in place.
        lock (_gate) _commands = parsed;
        CommandsChanged?.Invoke();
    }

    // ------------------------------------------------------------------
    // Writes — optimistic local update + server round-trip.
    // Server failure surfaces as an exception from the returned task; a
    // subsequent Refresh will re-sync the local cache.
    // ------------------------------------------------------------------

    public Task AddAsync(DictationCommand command, Guid userId, string jwt, CancellationToken ct = default)
    {
        // A fresh Guid is assigned when the caller leaves Id empty, so the local row and the
        // inserted server row share the id that UpdateAsync and DeleteAsync later filter on.
        var id = command.Id == Guid.Empty ? Guid.NewGuid() : command.Id;
        // The cache holds its own instance rather than the caller's object.
        var inserted = new DictationCommand
        {
            Id = id,
            Name = command.Name,
            Prompt = command.Prompt,
            Letter = command.Letter
        };
        int sortOrder;
        lock (_gate)
        {
            var next = new List<DictationCommand>(_commands) { inserted };
            _commands = next;
            // The new item's index becomes its sort_order; with three existing commands it gets 3.
            // It is computed inside the lock so it matches the list just stored.
            sortOrder = next.Count - 1;
        }
        CommandsChanged?.Invoke();
        // The command is already cached and announced before the POST runs, so a failed insert
        // stays visible locally until the next RefreshAsync.
        return PostInsertAsync(inserted, userId, sortOrder, jwt, ct);
    }

    private async Task PostInsertAsync(DictationCommand command, Guid userId, int sortOrder,
        string jwt, CancellationToken ct)
    {
        var body = new
        {
            id = command.Id,
            user_id = userId,
            name = command.Name,
            prompt = command.Prompt,
            letter = command.Letter,
            sort_order = sortOrder
        };
        using var req = AuthedRequest(HttpMethod.Post, "/rest/v1/commands", jwt);
        req.Content = JsonContent.Create(body);
        req.Headers.TryAddWithoutValidation("Prefer", "return=minimal");
        await SendThrowOnError(req, ct).ConfigureAwait(false);
    }

    public Task UpdateAsync(DictationCommand command, string jwt, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var next = new List<DictationCommand>(_commands);
            var idx = next.FindIndex(c => c.Id == command.Id);
            // When no command has that Id the list content is unchanged, but the event still fires
            // and the PATCH is still sent.
            if (idx >= 0) next[idx] = command;
            _commands = next;
        }
        CommandsChanged?.Invoke();
        return PatchAsync(command, jwt, ct);
    }

    private async Task PatchAsync(DictationCommand command, string jwt, CancellationToken ct)
    {
        var body = new
        {
            name = command.Name,
            prompt = command.Prompt,
            letter = command.Letter
        };
        // PostgREST filter on the row id. Only name, prompt and letter are patched, and sort_order
        // is left as it is.
        var path = $"/rest/v1/commands?id=eq.{command.Id}";
        using var req = AuthedRequest(HttpMethod.Patch, path, jwt);
        req.Content = JsonContent.Create(body);
        req.Headers.TryAddWithoutValidation("Prefer", "return=minimal");
        await SendThrowOnError(req, ct).ConfigureAwait(false);
    }

    public Task DeleteAsync(Guid id, string jwt, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Removes every entry with that id; an unknown id leaves the content unchanged but
            // still raises the event.
            _commands = _commands.Where(c => c.Id != id).ToList();
        }
        CommandsChanged?.Invoke();
        return SendDeleteAsync(id, jwt, ct);
    }

    private async Task SendDeleteAsync(Guid id, string jwt, CancellationToken ct)
    {
        var path = $"/rest/v1/commands?id=eq.{id}";
        using var req = AuthedRequest(HttpMethod.Delete, path, jwt);
        await SendThrowOnError(req, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Build an authed PostgREST request: both Bearer <c>jwt</c> and the
    /// project's <c>apikey</c> header are set.
    /// </summary>
    private HttpRequestMessage AuthedRequest(HttpMethod method, string path, string jwt)
    {
        // Because path starts with "/", it replaces any path on ProjectUrl while keeping its
        // scheme, host and port.
        var url = new Uri(SupabaseConfig.ProjectUrl, path);
        var req = new HttpRequestMessage(method, url)
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt) }
        };
        req.Headers.TryAddWithoutValidation("apikey", SupabaseConfig.PublishableKey);
        return req;
    }

    private async Task SendThrowOnError(HttpRequestMessage req, CancellationToken ct)
    {
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            // The body is read only on failure, to put up to 200 characters of it into the
            // exception.
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new HttpRequestException(
                $"{req.Method} {req.RequestUri} HTTP {(int)res.StatusCode}: {Snip(body)}");
        }
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    private static string Snip(string s) => s.Length <= 200 ? s : s.Substring(0, 200) + "…";

    /// <summary>
    /// The attributes already fix the JSON names; case-insensitive matching also accepts
    /// differently cased keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };
}

/// <summary>JSON shape of a row in <c>public.commands</c>.</summary>
public sealed class DictationCommand
{
    [JsonPropertyName("id")]     public Guid   Id     { get; set; }
    [JsonPropertyName("name")]   public string Name   { get; set; } = "";
    [JsonPropertyName("prompt")] public string Prompt { get; set; } = "";
    [JsonPropertyName("letter")] public string Letter { get; set; } = "";

    /// <summary>True when this command's letter matches the VK code (A–Z or 0–9).</summary>
    public bool MatchesVk(int vkCode)
    {
        if (string.IsNullOrEmpty(Letter)) return false;
        var ch = char.ToUpperInvariant(Letter[0]);
        // Example: Letter "k" becomes 'K' (75) and matches vkCode 75; any vkCode above 90 never
        // matches, because ch is always uppercase or a digit.
        if (ch >= 'A' && ch <= 'Z') return vkCode == ch;
        if (ch >= '0' && ch <= '9') return vkCode == ch;  // VK_0..VK_9 == '0'..'9' in ASCII
        return false;
    }
}
