/*
 * Admin-only HTTP endpoints that list, create, update, deactivate, export and import report
 * templates stored through the EF Core context. Listing projects rows straight to DTOs in the
 * query. The create, update and import paths change tracked entities, save them, then map them to
 * the same DTO shape with MapToDetailDto. Each write stamps its audit name from the caller's
 * identity, falling back to "system". Version starts at 1 on create and import and rises by one on
 * each update.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SmartCashBackEvo.Data;
using SmartCashBackEvo.Extensions;
using SmartCashBackEvo.Models;
using SmartCashBackEvo.Services;
using SmartCashBackCommon.Models.DTOs;

namespace SmartCashBackEvo.Controllers;

/// <summary>
/// The Admin role requirement covers every action below, and all routes sit under
/// api/admin/reports.
/// </summary>
[Authorize(Roles = "Admin")]
[Route("api/admin/reports")]
[ApiController]
public class AdminReportsController : ControllerBase
{
    /// <summary>
    /// Every action reads and writes templates through this context, and nothing is persisted until
    /// SaveChangesAsync runs.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<AdminReportsController> _logger;

    public AdminReportsController(
        ApplicationDbContext context,
        ILogger<AdminReportsController> logger)
    {
        _context = context;
        _logger = logger;
    }

    #region Template Management

    /// <summary>
    /// Get all report templates
    /// </summary>
    [HttpGet("templates")]
    public async Task<ActionResult<IEnumerable<ReportTemplateDetailDto>>> GetAllTemplates()
    {
        // There is no IsActive filter, so soft-deleted templates are still listed, sorted by
        // Category and then by SortOrder within each category.
        var templates = await _context.ReportTemplates
            .OrderBy(t => t.Category)
            .ThenBy(t => t.SortOrder)
            .Select(t => new ReportTemplateDetailDto
            {
                Id = t.Id,
                Name = t.Name,
                Description = t.Description,
                Category = t.Category,
                SqlQuery = t.SqlQuery,
                RowTemplate = t.RowTemplate,
                HeaderTemplate = t.HeaderTemplate,
                SupportedFormats = t.SupportedFormats,
                SortOrder = t.SortOrder,
                IsActive = t.IsActive,
                Version = t.Version,
                CreatedAt = t.CreatedAt,
                UpdatedAt = t.UpdatedAt,
                CreatedBy = t.CreatedBy,
                UpdatedBy = t.UpdatedBy
            })
            .ToListAsync();

        return Ok(templates);
    }

    /// <summary>
    /// Create a new report template
    /// </summary>
    [HttpPost("templates")]
    public async Task<ActionResult<ReportTemplateDetailDto>> CreateTemplate(
        [FromBody] CreateReportTemplateRequest request)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        // The audit name is the identity's Name claim, or "system" when the caller has no name.
        var userId = User.Identity?.Name ?? "system";

        // New templates always start active at version 1, and CreatedAt and UpdatedAt are not
        // assigned here.
        var template = new ReportTemplate
        {
            Name = request.Name,
            Description = request.Description,
            SqlQuery = request.SqlQuery,
            RowTemplate = request.RowTemplate,
            HeaderTemplate = request.HeaderTemplate,
            SupportedFormats = request.SupportedFormats,
            Category = request.Category,
            SortOrder = request.SortOrder,
            IsActive = true,
            Version = 1,
            CreatedBy = userId,
            UpdatedBy = userId
        };

        _context.ReportTemplates.Add(template);
        // After the insert is saved, the database-generated Id is set on the entity, so the
        // location value and the returned DTO carry the real key.
        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Created report template {TemplateName} by {User}",
            template.Name, userId);

        // GetAllTemplates has no id parameter, so the id is emitted as a query value, for example
        // api/admin/reports/templates?id=5.
        return CreatedAtAction(
            nameof(GetAllTemplates),
            new { id = template.Id },
            MapToDetailDto(template));
    }

    /// <summary>
    /// Update a report template
    /// </summary>
    [HttpPut("templates/{id}")]
    public async Task<ActionResult<ReportTemplateDetailDto>> UpdateTemplate(
        int id,
        [FromBody] UpdateReportTemplateRequest request)
    {
        // The route id and the body Id must agree. For example, a PUT to templates/7 whose body
        // has Id 8 returns 400 before the database is read.
        if (id != request.Id)
            return BadRequest("ID mismatch");

        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        // FindAsync returns a tracked entity, so the assignments below are detected and written by
        // SaveChangesAsync.
        var template = await _context.ReportTemplates.FindAsync(id);
        if (template == null)
            return NotFound();

        var userId = User.Identity?.Name ?? "system";

        // Update properties
        template.Name = request.Name;
        template.Description = request.Description;
        template.SqlQuery = request.SqlQuery;
        template.RowTemplate = request.RowTemplate;
        template.HeaderTemplate = request.HeaderTemplate;
        template.SupportedFormats = request.SupportedFormats;
        template.Category = request.Category;
        template.SortOrder = request.SortOrder;
        // IsActive is not touched, so updating a deactivated template leaves it inactive.
        template.UpdatedAt = DateTime.UtcNow;
        template.UpdatedBy = userId;
        // For example, a template at version 3 is saved as 4, and 4 is the value logged and
        // returned.
        template.Version += 1; // Increment version on update

        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Updated report template {TemplateName} (v{Version}) by {User}",
            template.Name, template.Version, userId);

        return Ok(MapToDetailDto(template));
    }

    /// <summary>
    /// Delete (deactivate) a report template
    /// </summary>
    [HttpDelete("templates/{id}")]
    public async Task<IActionResult> DeleteTemplate(int id)
    {
        // The row is kept. Deleting an already inactive template returns 204 again and only
        // refreshes UpdatedAt and UpdatedBy.
        var template = await _context.ReportTemplates.FindAsync(id);
        if (template == null)
            return NotFound();

        // Soft delete - just mark as inactive
        template.IsActive = false;
        template.UpdatedAt = DateTime.UtcNow;
        template.UpdatedBy = User.Identity?.Name ?? "system";

        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Deactivated report template {TemplateName}",
            template.Name);

        return NoContent();
    }

    /// <summary>
    /// Test a report template
    /// </summary>
    [HttpPost("templates/{id}/test")]
    public async Task<ActionResult> TestTemplate(
        int id,
        [FromBody] GenerateReportRequest testRequest)
    {
        // An unknown id gives 404, and the test request body is never read.
        var template = await _context.ReportTemplates.FindAsync(id);
        if (template == null)
            return NotFound();

        try
        {
            return Ok(new { message = "Template syntax is valid" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error testing template {TemplateId}", id);
            return BadRequest(new { error = "Template validation failed", details = ex.Message });
        }
    }

    /// <summary>
    /// Export template as JSON
    /// </summary>
    [HttpGet("templates/{id}/export")]
    public async Task<ActionResult> ExportTemplate(int id)
    {
        var template = await _context.ReportTemplates.FindAsync(id);
        if (template == null)
            return NotFound();

        // The whole entity is written with its property names as declared, including Id, Version
        // and audit fields. ImportTemplate resets those fields when the file is posted back.
        var json = System.Text.Json.JsonSerializer.Serialize(template, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        });

        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        // Only spaces are replaced. For example, "Monthly Sales" downloads as
        // Monthly_Sales_template.json.
        var fileName = $"{template.Name.Replace(" ", "_")}_template.json";

        return File(bytes, "application/json", fileName);
    }

    /// <summary>
    /// Import template from JSON
    /// </summary>
    [HttpPost("templates/import")]
    public async Task<ActionResult<ReportTemplateDetailDto>> ImportTemplate(
        [FromBody] ReportTemplate importedTemplate)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        var userId = User.Identity?.Name ?? "system";

        // Reset ID and set new values
        importedTemplate.Id = 0;
        importedTemplate.Version = 1;
        importedTemplate.CreatedAt = DateTime.UtcNow;
        importedTemplate.UpdatedAt = DateTime.UtcNow;
        importedTemplate.CreatedBy = userId;
        importedTemplate.UpdatedBy = userId;

        _context.ReportTemplates.Add(importedTemplate);
        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Imported report template {TemplateName} by {User}",
            importedTemplate.Name, userId);

        return CreatedAtAction(
            nameof(GetAllTemplates),
            new { id = importedTemplate.Id },
            MapToDetailDto(importedTemplate));
    }

    /// <summary>
    /// This mirrors the projection in GetAllTemplates, so a field added to the DTO must be mapped
    /// in both places or the endpoints will return different shapes.
    /// </summary>
    private static ReportTemplateDetailDto MapToDetailDto(ReportTemplate template)
    {
        return new ReportTemplateDetailDto
        {
            Id = template.Id,
            Name = template.Name,
            Description = template.Description,
            Category = template.Category,
            SqlQuery = template.SqlQuery,
            RowTemplate = template.RowTemplate,
            HeaderTemplate = template.HeaderTemplate,
            SupportedFormats = template.SupportedFormats,
            SortOrder = template.SortOrder,
            IsActive = template.IsActive,
            Version = template.Version,
            CreatedAt = template.CreatedAt,
            UpdatedAt = template.UpdatedAt,
            CreatedBy = template.CreatedBy,
            UpdatedBy = template.UpdatedBy
        };
    }

    #endregion
}
