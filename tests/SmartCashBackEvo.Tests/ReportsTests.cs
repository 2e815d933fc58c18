/*
 * Tests report templates and report generation. Templates go through the admin API for ordering,
 * update, soft delete, a test run, export and re-import. A viewer generates reports over HTTP in
 * XML, XLSX and PDF for one group and date range. The service is also called directly to check
 * decimal formatting under a comma culture, markup escaping and PDF paging. Further tests check
 * that a queued job keeps its arguments and that the directory import takes only complete file
 * sets, and only once.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using SmartCashBack.Common.Models;
using SmartCashBackCommon;
using SmartCashBackCommon.Models;
using SmartCashBackCommon.Models.DTOs;
using SmartCashBackEvo.Data;
using SmartCashBackEvo.Models;
using SmartCashBackEvo.Scripts;
using SmartCashBackEvo.Services;

namespace SmartCashBackEvo.Tests;

public class ReportsTests : IClassFixture<AppFactory>
{
    private const string Templates = "api/admin/reports/templates";
    private readonly AppFactory _app;

    public ReportsTests(AppFactory app) => _app = app;

    /// <summary>
    /// Templates made here select a group's refunds between the two dates, ordered by id. Each row
    /// is rendered as name and sum, and the rows are wrapped in a header whose {0} receives them.
    /// All output formats are allowed.
    /// </summary>
    private static CreateReportTemplateRequest Template(string name, string category, int sortOrder) => new()
    {
        Name = name,
        Description = $"{name} report",
        Category = category,
        SortOrder = sortOrder,
        SqlQuery = "SELECT r.Id AS RefundID, t.Name, r.Sum FROM Refunds r JOIN Terminals t ON t.Id = r.TerminalId " +
            "WHERE t.GroupId = @GroupID AND r.DateTime BETWEEN @MinDate AND @MaxDate ORDER BY r.Id",
        RowTemplate = "<Row>{Name};{Sum}</Row>",
        HeaderTemplate = "<Table rows=\"{1}\" all=\"{2}\" from=\"{3}\">{0}</Table>",
        SupportedFormats = ReportOutputFormat.All
    };

    [Fact]
    public async Task Templates_are_listed_in_order_updated_deleted_tested_exported_and_imported()
    {
        var client = await _app.SignedIn("Admin");
        foreach (var request in new[] { Template("Third", "Order B", 1), Template("Second", "Order A", 2), Template("First", "Order A", 1) })
            Assert.Equal(HttpStatusCode.Created, (await client.PostAsJsonAsync(Templates, request)).StatusCode);
        // Only templates in the Order categories are kept. They list by category and then by sort
        // order, so First and Second in Order A come before Third in Order B.
        var list = (await client.GetFromJsonAsync<List<ReportTemplateDetailDto>>(Templates))!.Where(t => t.Category!.StartsWith("Order")).ToList();
        Assert.Equal(new[] { "First", "Second", "Third" }, list.Select(t => t.Name));

        var update = new UpdateReportTemplateRequest { Id = list[0].Id, Name = "Renamed", Category = "Order A", SqlQuery = "SELECT 1", RowTemplate = "", HeaderTemplate = "{0}" };
        var updated = await (await client.PutAsJsonAsync($"{Templates}/{update.Id}", update)).Content.ReadFromJsonAsync<ReportTemplateDetailDto>();
        // One update moves the version to 2.
        Assert.Equal(("Renamed", 2), (updated!.Name, updated.Version));
        // An id in the path that differs from the body's id is a bad request. An unknown id that
        // matches in both places is not found.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{Templates}/{update.Id + 1}", update)).StatusCode);
        update.Id = 999999;
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"{Templates}/999999", update)).StatusCode);

        // Delete answers 204, but the template stays listed with IsActive false.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Templates}/{list[1].Id}")).StatusCode);
        Assert.False((await client.GetFromJsonAsync<List<ReportTemplateDetailDto>>(Templates))!.Single(t => t.Name == "Second").IsActive);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Templates}/{list[0].Id}/test", new GenerateReportRequest())).StatusCode);

        var export = await client.GetAsync($"{Templates}/{list[2].Id}/export");
        Assert.Equal("application/json", export.Content.Headers.ContentType!.MediaType);
        var imported = await client.PostAsync($"{Templates}/import", new StringContent(
            await export.Content.ReadAsStringAsync(), System.Text.Encoding.UTF8, "application/json"));
        var copy = (await imported.Content.ReadFromJsonAsync<ReportTemplateDetailDto>())!;
        // The import creates a new template with Third's name and query and version 1, under a new
        // id.
        Assert.Equal(("Third", 1, list[2].SqlQuery), (copy.Name, copy.Version, copy.SqlQuery));
        Assert.NotEqual(list[2].Id, copy.Id);
    }

    [Fact]
    public async Task Reports_come_out_as_xml_xlsx_and_pdf_for_the_group_and_period()
    {
        var admin = await _app.SignedIn("Admin");
        var template = (await (await admin.PostAsJsonAsync(Templates, Template("Refunds", "A", 1))).Content.ReadFromJsonAsync<ReportTemplateDetailDto>())!;
        var repository = _app.Repository;
        repository.InsertTerminal(new Terminal { GroupId = 30, InternalId = 3001, Name = "Alpha" });
        repository.InsertTerminal(new Terminal { GroupId = 31, InternalId = 3101, Name = "Other" });
        // Group 30 has refunds on days 1, 2 and 9, and group 31 has one on day 1. A group-30
        // report over days 1 to 3 therefore returns the two sums 10.5 and 20.
        foreach (var (internalId, day, sum) in new[] { (3001, 1, 10.5m), (3001, 2, 20m), (3001, 9, 40m), (3101, 1, 80m) })
            repository.InsertRefund(repository.GetTerminalByInternalId(internalId)!.Id, "", "", new DateTime(2026, 5, day, 12, 0, 0), sum, RefundStatusEnum.Active, "", "", $"rep-{internalId}-{day}");
        var viewer = await _app.SignedIn("RefundViewer");
        // Requests are for group 30 from day 1 to lastDay, and an id of 0 means the template
        // created above.
        Task<HttpResponseMessage> Generate(ReportOutputFormat format, int lastDay = 3, int id = 0) =>
            viewer.PostAsJsonAsync($"api/reports/{(id == 0 ? template.Id : id)}/generate",
                new GenerateReportRequest { StartDate = new DateTime(2026, 5, 1), EndDate = new DateTime(2026, 5, lastDay), Format = format, GroupId = 30 });

        var xml = await Generate(ReportOutputFormat.ExcelXml);
        Assert.Equal(("application/vnd.ms-excel", "Refunds.xls"), (xml.Content.Headers.ContentType!.MediaType, xml.Content.Headers.ContentDisposition!.FileName));
        // The XML output fills the header with the rows, a row count of 2, a value of 4 and the
        // start date, and prints sums with two decimals.
        Assert.Equal("<Table rows=\"2\" all=\"4\" from=\"2026-05-01\"><Row>Alpha;10.50</Row>\n<Row>Alpha;20.00</Row>\n</Table>",
            (await xml.Content.ReadAsStringAsync()).ReplaceLineEndings("\n"));

        var xlsx = await Generate(ReportOutputFormat.ExcelXlsx);
        Assert.Equal("Refunds.xlsx", xlsx.Content.Headers.ContentDisposition!.FileName);
        using (var book = new XLWorkbook(await xlsx.Content.ReadAsStreamAsync()))
        {
            var sheet = book.Worksheet(1);
            Assert.Equal("Refunds report", sheet.Cell("A1").GetString());
            // Row 1 of the sheet holds the description and row 4 the column captions. Rows 5 and 6
            // hold the data, and row 7 holds a total whose formula sums B5:B6 to 30.5.
            Assert.Equal(new[] { "Создан на АЗС", "Сумма" }, new[] { sheet.Cell("A4").GetString(), sheet.Cell("B4").GetString() });
            Assert.Equal(("Итого:", "SUM(B5:B6)", 30.5), (sheet.Cell("A7").GetString(), sheet.Cell("B7").FormulaA1, sheet.Cell("B7").GetDouble()));
        }

        var pdf = await Generate(ReportOutputFormat.Pdf);
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("%PDF", await pdf.Content.ReadAsStringAsync());

        // An end on day 1 at midnight falls before the day-1 refund at noon. The period is
        // therefore empty, and the sheet shows only a single message in A1.
        var empty = await Generate(ReportOutputFormat.ExcelXlsx, lastDay: 1);
        using (var book = new XLWorkbook(await empty.Content.ReadAsStreamAsync()))
            Assert.Equal("Нет данных за указанный период", book.Worksheet(1).Cell("A1").GetString());

        // All is not a single format, so it is refused. A missing template and a deleted one both
        // give 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await Generate(ReportOutputFormat.All)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Generate(ReportOutputFormat.Pdf, id: 999999)).StatusCode);
        await admin.DeleteAsync($"{Templates}/{template.Id}");
        Assert.Equal(HttpStatusCode.NotFound, (await Generate(ReportOutputFormat.Pdf)).StatusCode);
    }

    [Fact]
    public async Task Reports_keep_cents_under_a_comma_culture_escape_markup_and_page_long_pdfs()
    {
        var repository = _app.Repository;
        repository.InsertTerminal(new Terminal { GroupId = 40, InternalId = 4001, Name = "Beta & <Co>" });
        var terminalId = repository.GetTerminalByInternalId(4001)!.Id;
        // 45 refunds one second apart all fall inside the range, which is enough for the PDF to
        // need two pages.
        for (var i = 0; i < 45; i++)
            repository.InsertRefund(terminalId, "", "", new DateTime(2026, 6, 1, 12, 0, i), 12.5m, RefundStatusEnum.Active, "", "", $"long-{i}");
        var template = new ReportTemplate { Name = "Long", SqlQuery = Template("Long", "B", 1).SqlQuery, RowTemplate = "<Row>{Name};{Sum}</Row>", HeaderTemplate = "<Table>{0}</Table>" };
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        (culture.NumberFormat.NumberDecimalSeparator, culture.NumberFormat.NumberGroupSeparator) = (",", ".");
        CultureInfo.CurrentCulture = culture;
        using var scope = _app.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IReportGenerationService>();
        Task<byte[]> Generate(ReportOutputFormat format) =>
            service.GenerateReportAsync(template, new DateTime(2026, 6, 1), new DateTime(2026, 6, 2), format, 40);

        var xml = XDocument.Parse(System.Text.Encoding.UTF8.GetString(await Generate(ReportOutputFormat.ExcelXml)));
        Assert.Equal(45, xml.Root!.Elements("Row").Count());
        // The name containing & and < parses back intact, so the generator escaped it in the XML.
        Assert.Equal("Beta & <Co>;12,50", xml.Root.Elements("Row").First().Value);
        using var pdf = PdfReader.Open(new MemoryStream(await Generate(ReportOutputFormat.Pdf)), PdfDocumentOpenMode.Import);
        Assert.Equal(2, pdf.PageCount);
    }

    [Fact]
    public async Task A_queued_job_carries_the_values_it_was_given()
    {
        using var scope = _app.Services.CreateScope();
        // The job is only queued here. The test checks that it keeps template id 5, the user, the
        // format and the dates.
        var job = await scope.ServiceProvider.GetRequiredService<IReportGenerationService>().GenerateReportAsyncJob(
            5, new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), ReportOutputFormat.Pdf, "user-1", "u@example.com", 30);

        Assert.Equal(ReportGenerationStatus.Queued, job.Status);
        Assert.Equal((5, "user-1", "u@example.com", ReportOutputFormat.Pdf), (job.ReportTemplateId, job.UserId, job.UserEmail, job.Format));
        Assert.Equal((new DateTime(2026, 1, 1), new DateTime(2026, 1, 31)), (job.StartDate, job.EndDate));
    }

    [Fact]
    public async Task Import_takes_complete_sets_once_and_skips_incomplete_ones()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Only the Новые возвраты set has all three files; Broken lacks its select file.
        File.WriteAllText(Path.Combine(folder, "Новые возвраты.xls.rep"), "<Table>{0}</Table>");
        File.WriteAllText(Path.Combine(folder, "Новые возвраты_Line.txt"), " <Row>{Name}</Row> ");
        File.WriteAllText(Path.Combine(folder, "Новые возвраты_Select.txt"), "SELECT Name FROM Terminals");
        File.WriteAllText(Path.Combine(folder, "Broken.xls.rep"), "{0}");
        File.WriteAllText(Path.Combine(folder, "Broken_Line.txt"), "{Name}");

        // Importing twice must still leave a single template, so a set that was already imported
        // is skipped.
        for (var run = 0; run < 2; run++)
        {
            using var scope = _app.Services.CreateScope();
            await ImportReportTemplates.ImportFromDirectory(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(), folder);
        }

        using var check = _app.Services.CreateScope();
        var imported = check.ServiceProvider.GetRequiredService<ApplicationDbContext>().ReportTemplates.Where(t => t.CreatedBy == "import_script").ToList();
        var template = Assert.Single(imported);
        // The name and category both come from the file name, and the line template is stored
        // trimmed.
        Assert.Equal(("Новые возвраты", "Новые возвраты", "<Row>{Name}</Row>", "SELECT Name FROM Terminals"),
            (template.Name, template.Category, template.RowTemplate, template.SqlQuery));
        Directory.Delete(folder, true);
    }
}
