/*
 * Request and response shapes for report templates and for generating a report. The detail shape
 * carries every stored field of a template; the create request holds only the fields a user edits,
 * and the update request adds the Id of the template to change.
 */
namespace SmartCashBackCommon.Models.DTOs;

public class ReportTemplateDetailDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string SqlQuery { get; set; } = string.Empty;
    public string RowTemplate { get; set; } = string.Empty;
    public string HeaderTemplate { get; set; } = string.Empty;
    /// <summary>
    /// A flags value, so one template can support several formats at once.
    /// </summary>
    public ReportOutputFormat SupportedFormats { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public int Version { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
}

public class CreateReportTemplateRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string SqlQuery { get; set; } = string.Empty;
    public string RowTemplate { get; set; } = string.Empty;
    public string HeaderTemplate { get; set; } = string.Empty;
    public ReportOutputFormat SupportedFormats { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// Inherits every editable field, so an update sends the full set along with the Id.
/// </summary>
public class UpdateReportTemplateRequest : CreateReportTemplateRequest
{
    public int Id { get; set; }
}

/// <summary>
/// The period, format and terminal group that a report is generated for.
/// </summary>
public class GenerateReportRequest
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Must be a single format; ReportsController turns the generator's refusal of any other value
    /// into a 400.
    /// </summary>
    public ReportOutputFormat Format { get; set; }
    public int GroupId { get; set; }
}
