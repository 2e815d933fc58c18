/*
 * Exercises the management API for groups and terminals over HTTP as an admin, and calls the
 * session-key authorization filter directly. Groups and terminals each go through create, list,
 * update and delete. A new terminal must get a 32-character lowercase hex API key, and rekeying
 * must return a new key that is also stored. The filter test builds a bare HTTP context on a
 * scoped service provider and sets the session header only when one is given. It then reads the
 * filter's result and the terminal the filter places in the context items.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using SmartCashBack.Common.Models;
using SmartCashBackEvo.Filters;

namespace SmartCashBackEvo.Tests;

public class ManagementTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public ManagementTests(AppFactory app) => _app = app;

    [Fact]
    public async Task Groups_are_created_listed_updated_and_deleted()
    {
        var client = await _app.SignedIn("Admin");

        var created = await client.PostAsJsonAsync("api/Management/groups", new Group { Name = "North" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var group = (await created.Content.ReadFromJsonAsync<Group>())!;
        // Created returns the saved group together with the id the database gave it.
        Assert.True(group.Id > 0);

        group.Name = "South";
        (await client.PutAsJsonAsync("api/Management/groups", group)).EnsureSuccessStatusCode();
        var groups = await client.GetFromJsonAsync<List<Group>>("api/Management/groups");
        Assert.Equal("South", Assert.Single(groups!, g => g.Id == group.Id).Name);

        (await client.DeleteAsync($"api/Management/groups/{group.Id}")).EnsureSuccessStatusCode();
        groups = await client.GetFromJsonAsync<List<Group>>("api/Management/groups");
        Assert.DoesNotContain(groups!, g => g.Id == group.Id);
    }

    [Fact]
    public async Task Terminals_are_created_with_a_key_updated_rekeyed_and_deleted()
    {
        var client = await _app.SignedIn("Admin");
        (await client.PostAsJsonAsync("api/Management/terminals",
            new { groupId = 7, name = "Till 1", timeZone = 180 })).EnsureSuccessStatusCode();

        // Terminals are listed by group id, so the 7 in the path is the groupId posted above.
        var terminal = Assert.Single((await client.GetFromJsonAsync<List<Terminal>>("api/Management/terminals/7"))!);
        Assert.Equal("Till 1", terminal.Name);
        Assert.Matches("^[0-9a-f]{32}$", terminal.ApiKey);

        // InternalId and Name are both changed, so the stored row shows that the update covers
        // more than the name.
        terminal.InternalId = 4242;
        terminal.Name = "Till 2";
        (await client.PutAsJsonAsync("api/Management/terminals", terminal)).EnsureSuccessStatusCode();
        var stored = _app.Repository.GetTerminalById(terminal.Id)!;
        Assert.Equal((4242, "Till 2"), (stored.InternalId, stored.Name));

        var answer = await client.PostAsync($"api/Management/terminals/{terminal.Id}/generate-apikey", null);
        var newKey = (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("apiKey").GetString();
        Assert.NotEqual(terminal.ApiKey, newKey);
        Assert.Equal(newKey, _app.Repository.GetTerminalById(terminal.Id)!.ApiKey);
        // An id with no terminal gives 404 rather than a new key.
        Assert.Equal(HttpStatusCode.NotFound,
            (await client.PostAsync("api/Management/terminals/999999/generate-apikey", null)).StatusCode);

        (await client.DeleteAsync($"api/Management/terminals/{terminal.Id}")).EnsureSuccessStatusCode();
        Assert.Empty((await client.GetFromJsonAsync<List<Terminal>>("api/Management/terminals/7"))!);
    }

    [Fact]
    public async Task Session_key_filter_lets_through_only_a_current_key()
    {
        var repository = _app.Repository;
        // One terminal has a key valid for 15 more minutes and the other a key that expired a
        // minute ago; both are in group 8.
        repository.InsertTerminal(new Terminal { GroupId = 8, InternalId = 1, SessionKey = "live", SessionKeyExpiration = DateTime.Now.AddMinutes(15) });
        repository.InsertTerminal(new Terminal { GroupId = 8, InternalId = 2, SessionKey = "old", SessionKeyExpiration = DateTime.Now.AddMinutes(-1) });

        // A missing header, an expired key and an unknown key each end in Unauthorized. Only the
        // live key leaves Result null and stores its terminal under Items["Terminal"].
        Assert.IsType<UnauthorizedResult>((await Authorize(null)).Result);
        Assert.IsType<UnauthorizedResult>((await Authorize("old")).Result);
        Assert.IsType<UnauthorizedResult>((await Authorize("unknown")).Result);
        var passed = await Authorize("live");
        Assert.Null(passed.Result);
        Assert.Equal(1, ((Terminal)passed.HttpContext.Items["Terminal"]!).InternalId);
    }

    private async Task<AuthorizationFilterContext> Authorize(string? sessionKey)
    {
        // Request services come from a new scope, so the filter can resolve scoped services as it
        // would during a real request.
        var httpContext = new DefaultHttpContext { RequestServices = _app.Services.CreateScope().ServiceProvider };
        if (sessionKey != null)
            httpContext.Request.Headers["X-Session-Key"] = sessionKey;
        var context = new AuthorizationFilterContext(
            new ActionContext(httpContext, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>());
        await new SessionAuthAttribute().OnAuthorizationAsync(context);
        return context;
    }
}
