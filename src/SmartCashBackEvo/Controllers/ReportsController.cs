/*
 * Looks up the report template, has the generation service build the file for the requested
 * period, format and group, and returns it as a download. A template that is missing or inactive
 * gives 404, and a format the service refuses gives 400 with the service's message. The format
 * also chooses the content type and the file extension.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SmartCashBackCommon.Models;
using SmartCashBackCommon.Models.DTOs;
using SmartCashBackEvo.Data;
using SmartCashBackEvo.Services;

namespace SmartCashBackEvo.Controllers;

/// <summary>
/// Generates a report from an active template as a file, for the roles that read refunds.
/// </summary>
[ApiController]
[Route("api/reports")]
[Authorize(Roles = "Admin,RefundManager,RefundViewer")]
public class ReportsController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly IReportGenerationService _reportGenerationService;

    public ReportsController(ApplicationDbContext context, IReportGenerationService reportGenerationService)
    {
        _context = context;
        _reportGenerationService = reportGenerationService;
    }

    [HttpPost("{templateId}/generate")]
    public async Task<IActionResult> Generate(int templateId, [FromBody] GenerateReportRequest request)
    {
        // FindAsync searches by primary key; templateId comes from the route.
        var template = await _context.ReportTemplates.FindAsync(templateId);
        // An inactive template is answered exactly like a missing one.
        if (template == null || !template.IsActive)
            return NotFound();

        byte[] content;
        try
        {
            // Request fields are passed through without checks here; the date order and the group
            // are left to the service.
            content = await _reportGenerationService.GenerateReportAsync(
                template, request.StartDate, request.EndDate, request.Format, request.GroupId);
        }
        catch (ArgumentException ex)
        {
            // The service generates one format at a time and refuses any other value.
            return BadRequest(ex.Message);
        }

        // Once generation has succeeded, only a single format remains, so the fallback branch is
        // the one that serves Pdf. The template's Name becomes the download file name.
        return request.Format switch
        {
            ReportOutputFormat.ExcelXml => File(content, "application/vnd.ms-excel", $"{template.Name}.xls"),
            ReportOutputFormat.ExcelXlsx => File(content, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"{template.Name}.xlsx"),
            _ => File(content, "application/pdf", $"{template.Name}.pdf")
        };
    }
}
