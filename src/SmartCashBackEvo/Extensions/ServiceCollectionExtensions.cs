/*
 * Registers the EF context and the refund repository over the same SQLite connection string, with
 * all services scoped to a request.
 */
using Microsoft.EntityFrameworkCore;
using SmartCashBack.Common.Abstractions;
using SmartCashBack.Server.DataAccess;
using SmartCashBackEvo.Data;
using SmartCashBackEvo.Services;

namespace SmartCashBackEvo.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the app's database context and services over the SQLite file in connectionString.
    /// </summary>
    public static IServiceCollection AddSmartCashBackServices(this IServiceCollection services, string connectionString)
    {
        services.AddDbContext<ApplicationDbContext>(options => options.UseSqlite(connectionString));
        // A factory is needed because the constructor takes a plain string; each scope gets a new
        // repository, which holds only that string.
        services.AddScoped<IDatabaseRepository>(_ => new DatabaseRepository(connectionString));
        services.AddScoped<IEmailService, EmailService>();
        services.AddScoped<IReportGenerationService, ReportGenerationService>();
        return services;
    }
}
