/*
 * Checks the admin email-settings API end to end. One class saves settings and confirms that
 * reading them shows the password as a mask. It also checks that posting the mask back keeps the
 * stored password while other fields change. The other class points the settings at an in-process
 * SMTP server and checks the test-message endpoint. The endpoint must refuse before setup and for
 * a blank address, deliver an HTML message once configured, and fail with a server error once that
 * server is stopped.
 */
using System.Net;
using System.Net.Http.Json;
using netDumbster.smtp;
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
        // A fresh database has no settings yet, so reading them gives 404 before anything is
        // posted.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/EmailSettings")).StatusCode);

        var settings = new EmailSettings { SmtpServer = "127.0.0.1", SmtpPort = 2525, EnableSsl = true, SmtpUsername = "mailer", SmtpPassword = "secret", FromEmail = "noreply@example.com" };
        (await client.PostAsJsonAsync("api/EmailSettings", settings)).EnsureSuccessStatusCode();
        var shown = await client.GetFromJsonAsync<EmailSettings>("api/EmailSettings");
        Assert.Equal(("127.0.0.1", 2525, true, "mailer", "********"), (shown!.SmtpServer, shown.SmtpPort, shown.EnableSsl, shown.SmtpUsername, shown.SmtpPassword));

        // Sending the mask back as the password must leave the stored secret unchanged, while the
        // port change is still saved.
        settings.SmtpPassword = "********";
        settings.SmtpPort = 2526;
        (await client.PostAsJsonAsync("api/EmailSettings", settings)).EnsureSuccessStatusCode();
        var stored = _app.Repository.GetEmailSettings()!;
        Assert.Equal((2526, "secret"), (stored.SmtpPort, stored.SmtpPassword));
    }
}

public class EmailSendingTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public EmailSendingTests(AppFactory app) => _app = app;

    [Fact]
    public async Task Test_message_reaches_the_configured_smtp_server()
    {
        var client = await _app.SignedIn("Admin");
        var send = () => client.PostAsJsonAsync("api/EmailSettings/test", new { email = "admin@example.com" });
        // No settings are stored yet in this class's database, so sending is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await send()).StatusCode);

        using var server = SimpleSmtpServer.Start();
        var settings = new EmailSettings { SmtpServer = "127.0.0.1", SmtpPort = server.Configuration.Port, FromEmail = "noreply@example.com" };
        (await client.PostAsJsonAsync("api/EmailSettings", settings)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.BadRequest,
            (await client.PostAsJsonAsync("api/EmailSettings/test", new { email = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await send()).StatusCode);

        var mail = Assert.Single(server.ReceivedEmail);
        Assert.Equal("admin@example.com", Assert.Single(mail.ToAddresses).Address);
        Assert.Equal("Тестовое письмо", mail.Subject);
        Assert.Contains("Content-Type: text/html", mail.Data);
        Assert.Contains("<h2>Поздравляем!</h2>", mail.MessageParts[0].BodyData);

        // The unchanged settings are posted again after the server stops, and sending to the
        // closed port must then fail with 500.
        server.Stop();
        (await client.PostAsJsonAsync("api/EmailSettings", settings)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.InternalServerError, (await send()).StatusCode);
    }
}
