using Microsoft.EntityFrameworkCore;
using SmartCashBackEvo.Data;

namespace SmartCashBackEvo.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the app's database context and services over the SQLite file in connectionString.
    /// </summary>
    public static IServiceCollection AddSmartCashBackServices(this IServiceCollection services, string connectionString)
    {
        services.AddDbContext<ApplicationDbContext>(options => options.UseSqlite(connectionString));
        return services;
    }
}
