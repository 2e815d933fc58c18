/*
 * Smoke tests on a fresh host. The version endpoint must answer 200 with a non-empty version, and
 * a new database must report no admins, which holds because this class never signs in a user.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SmartCashBackEvo.Tests;

public class StartTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public StartTests(AppFactory app) => _app = app;

    [Fact]
    public async Task Version_answers_with_its_version_field()
    {
        var response = await _app.Client().GetAsync("api/Diagnostics/version");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(string.IsNullOrEmpty(body.GetProperty("version").GetString()));
    }

    [Fact]
    public async Task HasAdmins_is_false_on_a_new_database()
    {
        var body = await _app.Client().GetFromJsonAsync<JsonElement>("api/Account/HasAdmins");

        Assert.False(body.GetProperty("hasAdmins").GetBoolean());
    }
}
