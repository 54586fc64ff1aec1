/*
 * Covers CommandStore, a local cache of the user's dictation commands backed by the Supabase REST
 * commands table. RefreshAsync replaces the cache from a GET and indexes each command by the
 * uppercase virtual key of its letter. AddAsync, UpdateAsync and DeleteAsync change the cache and
 * send a POST, PATCH or DELETE. In these tests each refresh or write raises CommandsChanged once.
 * A failed refresh leaves the old cache in place, while a refused write throws after the cache has
 * already changed.
 */
using System.Net;
using System.Text.Json;
using Peltato.Core.Auth;
using Peltato.Core.Commands;
using Xunit;

namespace Peltato.Core.Tests;

public class CommandStoreTests
{
    private static readonly Guid EmailId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    /// <summary>
    /// Three rows in sort order; the third has an empty letter, so it is listed but gets no key.
    /// </summary>
    private const string Rows = """
        [{"id":"11111111-1111-1111-1111-111111111111","name":"Email","prompt":"Write an email","letter":"e"},
         {"id":"22222222-2222-2222-2222-222222222222","name":"Fix","prompt":"Fix grammar","letter":"7"},
         {"id":"33333333-3333-3333-3333-333333333333","name":"None","prompt":"p","letter":""}]
        """;

    [Fact]
    public async Task Refresh_loads_the_users_commands_and_indexes_their_letters()
    {
        var http = new FakeHandler(_ => FakeHandler.Json(Rows));
        using var store = new CommandStore(new HttpClient(http));
        var changed = 0;
        store.CommandsChanged += () => changed++;

        await store.RefreshAsync("jwt-1");

        var req = Assert.Single(http.Requests);
        Assert.Equal(HttpMethod.Get, req.Method);
        Assert.Equal("/rest/v1/commands", req.Uri.AbsolutePath);
        Assert.Equal("?select=id,name,prompt,letter&order=sort_order.asc", req.Uri.Query);
        Assert.Equal("Bearer jwt-1", req.Headers.Authorization!.ToString());
        // The publishable key is sent as the apikey header alongside the bearer token.
        Assert.Equal(SupabaseConfig.PublishableKey, req.Header("apikey"));
        Assert.Equal(1, changed);
        Assert.Equal(["Email", "Fix", "None"], store.All.Select(c => c.Name));
        // Letters are matched by uppercase virtual key: the stored "e" is found with 'E', and a
        // digit matches its own character code.
        Assert.Equal("Email", store.FindByVk('E')!.Name);
        Assert.Equal("Fix", store.FindByVk('7')!.Name);
        Assert.Null(store.FindByVk('Q'));
        // The empty letter adds nothing to the set of active keys.
        Assert.Equal(new HashSet<int> { 'E', '7' }, store.ActiveLetterVks);
    }

    [Fact]
    public async Task A_failed_refresh_throws_and_keeps_the_cache()
    {
        var fail = false;
        // The fail flag is read on each request, so flipping it makes the second refresh get a
        // 401.
        var http = new FakeHandler(_ => fail ? new HttpResponseMessage(HttpStatusCode.Unauthorized) : FakeHandler.Json(Rows));
        using var store = new CommandStore(new HttpClient(http));
        await store.RefreshAsync("jwt");
        fail = true;
        await Assert.ThrowsAsync<HttpRequestException>(() => store.RefreshAsync("jwt"));
        // All three rows from the first refresh remain.
        Assert.Equal(3, store.All.Count);
    }

    [Fact]
    public async Task Add_update_and_delete_change_the_cache_and_reach_the_server()
    {
        // Every write gets 201 with no body, which is all a return=minimal insert needs.
        var http = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.Created));
        using var store = new CommandStore(new HttpClient(http));
        var changed = 0;
        store.CommandsChanged += () => changed++;
        var user = Guid.NewGuid();

        await store.AddAsync(new DictationCommand { Name = "Email", Prompt = "Write an email", Letter = "e" }, user, "jwt");
        var added = Assert.Single(store.All);
        // The id is created on the client before the POST and is sent in the body.
        Assert.NotEqual(Guid.Empty, added.Id);
        var post = http.Requests[0];
        Assert.Equal(HttpMethod.Post, post.Method);
        Assert.Equal("/rest/v1/commands", post.Uri.AbsolutePath);
        Assert.Equal("return=minimal", post.Header("Prefer"));
        using (var body = JsonDocument.Parse(post.Body))
        {
            Assert.Equal(added.Id, body.RootElement.GetProperty("id").GetGuid());
            Assert.Equal(user, body.RootElement.GetProperty("user_id").GetGuid());
            Assert.Equal("e", body.RootElement.GetProperty("letter").GetString());
            // The first command added to an empty store gets sort_order 0.
            Assert.Equal(0, body.RootElement.GetProperty("sort_order").GetInt32());
        }

        var edited = new DictationCommand { Id = added.Id, Name = "Mail", Prompt = "Short mail", Letter = "m" };
        await store.UpdateAsync(edited, "jwt");
        Assert.Equal("Mail", store.FindByVk('M')!.Name);
        Assert.Null(store.FindByVk('E'));
        Assert.Equal(HttpMethod.Patch, http.Requests[1].Method);
        Assert.Equal($"?id=eq.{added.Id}", http.Requests[1].Uri.Query);
        // The PATCH body carries only the editable fields; the row is chosen by the id filter in
        // the query string.
        Assert.Equal("""{"name":"Mail","prompt":"Short mail","letter":"m"}""", http.Requests[1].Body);

        await store.DeleteAsync(added.Id, "jwt");
        Assert.Empty(store.All);
        Assert.Equal(HttpMethod.Delete, http.Requests[2].Method);
        Assert.Equal($"/rest/v1/commands?id=eq.{added.Id}", http.Requests[2].Uri.PathAndQuery);
        // One CommandsChanged event for each of the three writes.
        Assert.Equal(3, changed);
    }

    [Fact]
    public async Task A_refused_write_surfaces_as_an_exception_after_the_optimistic_update()
    {
        using var store = new CommandStore(new HttpClient(new FakeHandler(HttpStatusCode.Forbidden, "denied")));
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() =>
            store.AddAsync(new DictationCommand { Name = "X", Letter = "x" }, Guid.NewGuid(), "jwt"));
        Assert.Contains("403", ex.Message);
        // The added command stays cached after the 403; nothing is rolled back.
        Assert.Single(store.All);
    }
}
