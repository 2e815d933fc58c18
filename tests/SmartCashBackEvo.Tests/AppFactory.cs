/*
 * Runs the program in memory against its own SQLite file in the temp folder, named with a fresh
 * GUID, and with a fixed refund-code key. Each test class shares one instance as a class fixture.
 * Tests reach the API through clients that do not follow redirects, read data through the
 * repository, and sign in users made by the create-user script.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SmartCashBack.Common.Abstractions;
using SmartCashBackEvo.Scripts;

namespace SmartCashBackEvo.Tests;

/// <summary>
/// The program on a fresh SQLite file; one per test class.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public const string Password = "Passw0rd!";
    public const string RefundCodeKey = "C6D61DC2E3A7603ACF244D88483F446C1CD81F7269A23F2E";

    public string DatabasePath { get; } = Path.Combine(Path.GetTempPath(), $"scb-test-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={DatabasePath}");
        builder.UseSetting("RefundCodeKey", RefundCodeKey);
    }

    protected override void Dispose(bool disposing)
    {
        // Runs after the host is torn down, so the file is removed only once the program is done
        // with it.
        base.Dispose(disposing);
        File.Delete(DatabasePath);
    }

    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public IDatabaseRepository Repository => Services.CreateScope().ServiceProvider.GetRequiredService<IDatabaseRepository>();

    /// <summary>
    /// A client signed in through api/Account/Login as a user that the create-user verb gave the role.
    /// </summary>
    public async Task<HttpClient> SignedIn(string role)
    {
        var email = $"{role.ToLowerInvariant()}@example.com";
        using (var scope = Services.CreateScope())
            Assert.Equal(0, await CreateUser.Run(scope.ServiceProvider, email, Password, role));
        var client = Client();
        (await client.PostAsJsonAsync("api/Account/Login", new { email, password = Password })).EnsureSuccessStatusCode();
        return client;
    }
}
