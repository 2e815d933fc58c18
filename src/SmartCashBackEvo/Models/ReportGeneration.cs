/*
 * A stored record of one report request: the template, who asked for it, the period, the format
 * and the job status.
 */
using SmartCashBackCommon.Models;

namespace SmartCashBackEvo.Models;

/// <summary>
/// A report generation job, as ReportGenerationService.GenerateReportAsyncJob queues it.
/// </summary>
public class ReportGeneration
{
    public int Id { get; set; }
    public int ReportTemplateId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public ReportOutputFormat Format { get; set; }
    /// <summary>
    /// ReportGenerationStatus has only the Queued member.
    /// </summary>
    public ReportGenerationStatus Status { get; set; }
}
