using SmartCashBackCommon.Models;

namespace SmartCashBackEvo.Models;

/// <summary>
/// A stored report: SqlQuery takes @GroupID, @MinDate and @MaxDate; RowTemplate is filled once per
/// row and HeaderTemplate wraps the rows (see ReportGenerationService).
/// </summary>
public class ReportTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string SqlQuery { get; set; } = string.Empty;
    public string RowTemplate { get; set; } = string.Empty;
    public string HeaderTemplate { get; set; } = string.Empty;
    public ReportOutputFormat SupportedFormats { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public int Version { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
}
