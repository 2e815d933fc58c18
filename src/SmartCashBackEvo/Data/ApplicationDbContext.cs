using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using SmartCashBackEvo.Models;

namespace SmartCashBackEvo.Data;

/// <summary>
/// Identity's tables and the report templates, in the SQLite file that the repository shares.
/// </summary>
public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
    {
    }

    public DbSet<ReportTemplate> ReportTemplates => Set<ReportTemplate>();
}
