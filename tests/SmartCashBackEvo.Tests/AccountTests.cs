/*
 * Integration tests that drive the app over HTTP through AppFactory's clients and create users
 * with the same CreateUser.Run the command-line verb uses. xUnit shares one AppFactory across all
 * tests in the class, so each test uses its own email to keep users from colliding. They cover
 * sign-in, lockout, password change, the diagnostics headers endpoint and the Identity Razor
 * pages.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using SmartCashBackEvo.Scripts;

namespace SmartCashBackEvo.Tests;

public class AccountTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public AccountTests(AppFactory app) => _app = app;

    /// <summary>
    /// Sends only email and password, so RememberMe binds to false.
    /// </summary>
    private Task<HttpResponseMessage> Login(HttpClient client, string email, string password) =>
        client.PostAsJsonAsync("api/Account/Login", new { email, password });

    /// <summary>
    /// Opens its own service scope, as Program does for the verb, and returns the verb's exit code.
    /// </summary>
    private async Task<int> RunCreateUser(string email, string password, string role)
    {
        using var scope = _app.Services.CreateScope();
        return await CreateUser.Run(scope.ServiceProvider, email, password, role);
    }

    [Fact]
    public async Task Created_admin_signs_in_is_current_and_makes_HasAdmins_true()
    {
        var client = _app.Client();
        // A fresh client has no sign-in cookie, so CurrentUser answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/Account/CurrentUser")).StatusCode);
        Assert.Equal(0, await RunCreateUser("boss@example.com", AppFactory.Password, "Admin"));
        // The second run finds the existing user and only adds a second role, so the user ends up
        // with two roles.
        Assert.Equal(0, await RunCreateUser("boss@example.com", AppFactory.Password, "RefundViewer"));

        // A wrong password must give 401 with a message rather than a failed 200.
        var wrong = await Login(client, "boss@example.com", "Wrong0ne!");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("Invalid login attempt", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        // The client keeps the sign-in cookie, so the later calls on it run as this user.
        var login = await Login(client, "boss@example.com", AppFactory.Password);
        Assert.True((await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("succeeded").GetBoolean());

        var user = await client.GetFromJsonAsync<JsonElement>("api/Account/CurrentUser");
        Assert.Equal("boss@example.com", user.GetProperty("email").GetString());
        Assert.Equal("boss@example.com", user.GetProperty("userName").GetString());
        // The roles are sorted before comparison, so the order in which the server lists them does
        // not matter.
        Assert.Equal(new[] { "Admin", "RefundViewer" }, user.GetProperty("roles").EnumerateArray().Select(r => r.GetString()).Order());
        Assert.True((await client.GetFromJsonAsync<JsonElement>("api/Account/HasAdmins")).GetProperty("hasAdmins").GetBoolean());
    }

    [Fact]
    public async Task Create_user_fails_with_a_password_that_Identity_refuses()
    {
        // Identity's password rules reject "short", so the verb returns 1 and no user is created;
        // the sign-in that follows then fails.
        Assert.Equal(1, await RunCreateUser("weak@example.com", "short", "RefundViewer"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(_app.Client(), "weak@example.com", "short")).StatusCode);
    }

    [Fact]
    public async Task Repeated_wrong_passwords_lock_the_account()
    {
        Assert.Equal(0, await RunCreateUser("guessed@example.com", AppFactory.Password, "RefundViewer"));
        // Five wrong attempts, each on a fresh client so that no cookie carries over, are expected
        // to lock the account.
        for (var i = 0; i < 5; i++)
            await Login(_app.Client(), "guessed@example.com", "Wrong0ne!");

        var login = await Login(_app.Client(), "guessed@example.com", AppFactory.Password);
        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
        // The correct password is still refused afterwards, and the body reports isLockedOut as
        // the reason.
        Assert.True((await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("isLockedOut").GetBoolean());
    }

    [Fact]
    public async Task Headers_are_shown_to_admins_only_and_without_credentials()
    {
        // Without signing in, the endpoint answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.Client().GetAsync("api/Diagnostics/headers")).StatusCode);
        var client = await _app.SignedIn("Admin");
        // A credential header is added so the test can check that the endpoint leaves it out of
        // the echoed headers.
        client.DefaultRequestHeaders.Add("Authorization", "Bearer secret");

        var headers = (await client.GetFromJsonAsync<JsonElement>("api/Diagnostics/headers")).GetProperty("allHeaders");
        Assert.True(headers.TryGetProperty("Host", out _));
        // Neither the sign-in cookie nor the Authorization header may appear in the echoed
        // headers, though ordinary headers such as Host do.
        Assert.False(headers.TryGetProperty("Cookie", out _) || headers.TryGetProperty("Authorization", out _));
    }

    [Fact]
    public async Task Changed_password_replaces_the_old_one()
    {
        Assert.Equal(0, await RunCreateUser("changer@example.com", AppFactory.Password, "RefundViewer"));
        var client = _app.Client();
        await Login(client, "changer@example.com", AppFactory.Password);

        // A wrong current password gives 400 and leaves the password unchanged; the call that
        // follows must succeed.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/Account/ChangePassword",
            new { currentPassword = "Wrong0ne!", newPassword = "N3w-Password" })).StatusCode);
        (await client.PostAsJsonAsync("api/Account/ChangePassword",
            new { currentPassword = AppFactory.Password, newPassword = "N3w-Password" })).EnsureSuccessStatusCode();

        // Fresh clients prove the result through new sign-ins: the new password works and the old
        // one is refused.
        Assert.Equal(HttpStatusCode.OK, (await Login(_app.Client(), "changer@example.com", "N3w-Password")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(_app.Client(), "changer@example.com", AppFactory.Password)).StatusCode);
    }

    [Fact]
    public async Task Sign_in_pages_show_the_layout_and_registering_signs_the_user_in()
    {
        var client = _app.Client();
        // The returnUrl, encoded as %2Fhome, must be carried into both the register link and the
        // login link.
        var login = await client.GetStringAsync("/Identity/Account/Login?returnUrl=%2Fhome");
        Assert.Contains("- SmartCashBack</title>", login);
        Assert.Contains("href=\"/Identity/Account/Register?returnUrl=%2Fhome\"", login);
        Assert.Contains("href=\"/Identity/Account/Login?returnUrl=%2Fhome\"", login);

        var register = await client.GetStringAsync("/Identity/Account/Register");
        // The register page must include the client-side validation script.
        Assert.Contains("jquery.validate", register);
        // The form's antiforgery token is copied from the page; a form POST to a Razor Page
        // without it is rejected.
        var token = Regex.Match(register, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var posted = await client.PostAsync("/Identity/Account/Register", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Input.Email"] = "new@example.com",
            ["Input.Password"] = AppFactory.Password,
            ["Input.ConfirmPassword"] = AppFactory.Password,
            ["__RequestVerificationToken"] = token
        }));
        // A redirect means the registration was accepted.
        Assert.Equal(HttpStatusCode.Redirect, posted.StatusCode);

        // The same client now carries the new sign-in cookie, so the layout shows the user's email
        // and a logout form.
        var signedIn = await client.GetStringAsync("/Identity/Account/Login");
        Assert.Contains(">new@example.com</a>", signedIn);
        Assert.Contains("action=\"/Identity/Account/Logout\"", signedIn);
    }
}
