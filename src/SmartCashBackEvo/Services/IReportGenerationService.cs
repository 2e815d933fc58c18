/*
 * Generates reports from a template and period, either straight to file bytes, as
 * ReportsController uses it, or as a ReportGeneration job record.
 */
using SmartCashBackCommon.Models;
using SmartCashBackEvo.Models;

namespace SmartCashBackEvo.Services;

public interface IReportGenerationService
{
    /// <summary>
    /// Returns the finished file's bytes in the requested format.
    /// </summary>
    Task<byte[]> GenerateReportAsync(ReportTemplate template, DateTime startDate, DateTime endDate,
        ReportOutputFormat format, int groupId);

    /// <summary>
    /// Takes the template by id and records the requesting user, returning the job record instead
    /// of the file.
    /// </summary>
    Task<ReportGeneration> GenerateReportAsyncJob(int templateId, DateTime startDate, DateTime endDate,
        ReportOutputFormat format, string userId, string userEmail, int groupId);
}
