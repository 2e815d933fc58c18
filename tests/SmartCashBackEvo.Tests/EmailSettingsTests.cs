using System.Net;
using System.Net.Http.Json;
using SmartCashBack.Common.Models;

namespace SmartCashBackEvo.Tests;

public class EmailSettingsTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public EmailSettingsTests(AppFactory app) => _app = app;

    [Fact]
    public async Task Settings_are_stored_shown_masked_and_keep_the_password_behind_the_mask()
    {
        var client = await _app.SignedIn("Admin");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/EmailSettings")).StatusCode);

        var settings = new EmailSettings { SmtpServer = "127.0.0.1", SmtpPort = 2525, EnableSsl = true, SmtpUsername = "mailer", SmtpPassword = "secret", FromEmail = "noreply@example.com" };
        (await client.PostAsJsonAsync("api/EmailSettings", settings)).EnsureSuccessStatusCode();
        var shown = await client.GetFromJsonAsync<EmailSettings>("api/EmailSettings");
        Assert.Equal(("127.0.0.1", 2525, true, "mailer", "********"), (shown!.SmtpServer, shown.SmtpPort, shown.EnableSsl, shown.SmtpUsername, shown.SmtpPassword));

        settings.SmtpPassword = "********";
        settings.SmtpPort = 2526;
        (await client.PostAsJsonAsync("api/EmailSettings", settings)).EnsureSuccessStatusCode();
        var stored = _app.Repository.GetEmailSettings()!;
        Assert.Equal((2526, "secret"), (stored.SmtpPort, stored.SmtpPassword));
    }
}
