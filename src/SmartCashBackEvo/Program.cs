/*
 * Builds the web host, registers the app's services, creates the Identity tables through EF and
 * the refund tables through the repository's script, then either runs a command-line verb and
 * exits with its code or serves the API and Razor pages.
 */
using Microsoft.AspNetCore.Identity;
using SmartCashBack.Server.DataAccess;
using SmartCashBackCommon;
using SmartCashBackEvo.Data;
using SmartCashBackEvo.Extensions;
using SmartCashBackEvo.Models;
using SmartCashBackEvo.Scripts;

var builder = WebApplication.CreateBuilder(args);

// Startup stops with an exception when the connection string is missing.
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")
    ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
builder.Services.AddSmartCashBackServices(connectionString);
// Refund codes are made with the key in the RefundCodeKey setting (48 hex digits) where one is set.
if (builder.Configuration["RefundCodeKey"] is { Length: > 0 } refundCodeKey)
    GenCode.UseKey(Convert.FromHexString(refundCodeKey));

builder.Services.AddDefaultIdentity<ApplicationUser>()
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<ApplicationDbContext>();
// Non-nullable reference properties are not treated as implicitly required, so an omitted field
// binds to its default instead of failing validation.
builder.Services.AddControllersWithViews(options =>
    options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
builder.Services.AddRazorPages();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the Identity tables only when the database has no tables yet, so it
    // must run before CreateSchema adds the refund tables to the same file.
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
}
new DatabaseRepository(connectionString).CreateSchema();

// Command-line verbs run on the app's services and exit without serving.
if (args is ["create-user", var email, var password, var role])
{
    using var scope = app.Services.CreateScope();
    // The verb's result, 0 or 1, becomes the process exit code.
    return await CreateUser.Run(scope.ServiceProvider, email, password, role);
}
if (args is ["import-templates", var folder])
{
    using var scope = app.Services.CreateScope();
    // Returns 0 once the import finishes; any failure in it surfaces as an exception.
    await ImportReportTemplates.ImportFromDirectory(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(), folder);
    return 0;
}

app.UseStaticFiles();
// Authentication must come before authorization so that role checks can see the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapRazorPages();

app.Run();
// Reached once app.Run returns at shutdown.
return 0;

public partial class Program { }
