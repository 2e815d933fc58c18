/*
 * Builds report files from a stored template. It runs the template's SQL against the SQLite
 * connection with group and date-range parameters and returns the rows as string dictionaries.
 * Those rows are then rendered as a string-formatted Excel XML document, a ClosedXML workbook, or
 * a PDF. The XML path fills the row template per record and substitutes the rows into the header
 * template. The XLSX path takes its column list and order from the placeholders in the row
 * template, not from the query result. The PDF path takes its columns from the first row's keys.
 */
using System.Data;
using System.Globalization;
using System.Text; // Required for Encoding
using ClosedXML.Excel; // Required for XLWorkbook
using Microsoft.EntityFrameworkCore;
using SmartCashBackEvo.Data;
using SmartCashBackEvo.Models;
using SmartCashBackCommon.Models;
using Microsoft.Data.Sqlite; // Required for SqliteConnection
using PdfSharpCore.Pdf;
using PdfSharpCore.Drawing;
using System.Linq;

namespace SmartCashBackEvo.Services;

public class ReportGenerationService : IReportGenerationService
{
    private readonly ApplicationDbContext _dbContext;
    private readonly ILogger<ReportGenerationService> _logger;

    public ReportGenerationService(ApplicationDbContext dbContext, ILogger<ReportGenerationService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
        
        // Ensure GeneratedReports directory exists
        var reportsDir = Path.Combine(Directory.GetCurrentDirectory(), "GeneratedReports");
        // Creates the GeneratedReports folder under the current working directory each time a
        // service instance is constructed; CreateDirectory does nothing if the folder already
        // exists.
        Directory.CreateDirectory(reportsDir);
    }

    public async Task<byte[]> GenerateReportAsync(
        ReportTemplate template, 
        DateTime startDate, 
        DateTime endDate, 
        ReportOutputFormat format,
        Int32 groupId)
    {
        _logger.LogInformation("Generating report {ReportName} from {StartDate} to {EndDate} in format {Format}", 
            template.Name, startDate, endDate, format);

        // Fetch data from database
        var data = await FetchReportDataAsync(template.SqlQuery, startDate, endDate, groupId);
        
        byte[] reportContent;
        
        // Any enum value other than the three handled formats, including a combined value such as
        // the one the import script assigns, throws ArgumentException.
        switch (format)
        {
            case ReportOutputFormat.ExcelXml:
                reportContent = GenerateExcelXml(template, data, startDate, endDate);
                break;
            case ReportOutputFormat.ExcelXlsx:
                reportContent = GenerateExcelXlsx(template, data, startDate, endDate);
                break;
            case ReportOutputFormat.Pdf:
                reportContent = await GeneratePdfAsync(template, data);
                break;
            default:
                throw new ArgumentException($"Unsupported format: {format}");
        }
        
        return reportContent;
    }

    /// <summary>
    /// Only builds a Queued job object from the arguments and returns it. Nothing here adds it to
    /// the context or starts generation, and groupId is not stored on the job.
    /// </summary>
    public Task<ReportGeneration> GenerateReportAsyncJob(
        Int32 templateId,
        DateTime startDate,
        DateTime endDate,
        ReportOutputFormat format,
        String userId,
        String userEmail,
        Int32 groupId)
    {
        var job = new ReportGeneration
        {
            ReportTemplateId = templateId,
            UserId = userId,
            UserEmail = userEmail,
            StartDate = startDate,
            EndDate = endDate,
            Format = format,
            Status = ReportGenerationStatus.Queued
        };

        _logger.LogInformation("Created async report generation job {JobId}", job.Id);
        
        return Task.FromResult(job);
    }

    private async Task<List<Dictionary<string, string>>> FetchReportDataAsync(
        string sqlQuery, 
        DateTime startDate, 
        DateTime endDate, 
        Int32 groupId)
    {
        var results = new List<Dictionary<string, string>>();
        
        // The query is executed through the raw ADO.NET connection, bypassing EF, so only a
        // SQLite-backed context works here.
        var connection = _dbContext.Database.GetDbConnection() as SqliteConnection;
        if (connection == null)
        {
            throw new InvalidOperationException("Expected SQLite connection");
        }

        // The connection is opened only if it was closed, and the finally block closes it only in
        // that case, leaving a caller's open connection as it was.
        var wasOpen = connection.State == ConnectionState.Open;
        if (!wasOpen)
        {
            await connection.OpenAsync();
        }

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = sqlQuery;
            
            // Add parameters
            command.Parameters.Add(new SqliteParameter("@GroupID", groupId));
            // Dates are passed as "yyyy-MM-dd HH:mm:ss" text, so the SQL compares them as strings;
            // the query text must use the names @GroupID, @MinDate and @MaxDate.
            command.Parameters.Add(new SqliteParameter("@MinDate", startDate.ToString("yyyy-MM-dd HH:mm:ss")));
            command.Parameters.Add(new SqliteParameter("@MaxDate", endDate.ToString("yyyy-MM-dd HH:mm:ss")));
            
            _logger.LogInformation("Executing SQL query: {Query} with parameters @GroupID={GroupId}, @MinDate={MinDate}, @MaxDate={MaxDate}", 
                sqlQuery, groupId, startDate.ToString("yyyy-MM-dd HH:mm:ss"), endDate.ToString("yyyy-MM-dd HH:mm:ss"));
            
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var row = new Dictionary<string, string>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i);
                    // Every value becomes an invariant-culture string, and a database NULL becomes
                    // an empty string. If two result columns share a name, the later one
                    // overwrites the earlier in the row.
                    row[reader.GetName(i)] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                }
                results.Add(row);
            }
            
            _logger.LogInformation("Fetched {RowCount} rows for report", results.Count);
        }
        finally
        {
            if (!wasOpen)
            {
                await connection.CloseAsync();
            }
        }

        return results;
    }

    /// <summary>
    /// Produces the legacy XML spreadsheet by string.Format on the header template. Any literal
    /// braces in that template must be doubled, or Format throws FormatException.
    /// </summary>
    private byte[] GenerateExcelXml(
        ReportTemplate template, 
        List<Dictionary<string, string>> data,
        DateTime startDate,
        DateTime endDate)
    {
        var builder = new StringBuilder();

        // Generate rows
        foreach (var row in data)
        {
            var rowContent = ProcessTemplate(template.RowTemplate, row);
            builder.AppendLine(rowContent);
        }

        // Generate header with summary information
        var totalRows = data.Count;
        // Format slots: {0} is the joined row text, {1} is the data row count, {2} is that count
        // plus two, {3} is the start date and {4} is the end date. For example, 3 rows give {1}=3
        // and {2}=5.
        var totalRowElements = totalRows + 2; // Header + data + footer
        var header = string.Format(template.HeaderTemplate, builder, totalRows, totalRowElements, startDate.ToString("yyyy-MM-dd"), endDate.ToString("yyyy-MM-dd"));

        return Encoding.UTF8.GetBytes(header);
    }

    private byte[] GenerateExcelXlsx(
        ReportTemplate template, 
        List<Dictionary<string, string>> data,
        DateTime startDate,
        DateTime endDate)
    {
        _logger.LogInformation("Generating XLSX report {ReportName} with {RowCount} rows", template.Name, data.Count);
        
        using var workbook = new XLWorkbook();
        var sheetName = SanitizeSheetName(template.Name);
        var worksheet = workbook.Worksheets.Add(sheetName);
        
        // Handle empty data case
        if (data.Count == 0)
        {
            // With no rows the sheet holds only this message, with no title, headers or totals.
            worksheet.Cell(1, 1).Value = "Нет данных за указанный период";
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }
        
        // Анализ rowTemplate для извлечения колонок
        var columns = ExtractColumnsFromRowTemplate(template.RowTemplate);
        _logger.LogInformation("Extracted {ColumnCount} columns from template: {Columns}", columns.Count, string.Join(", ", columns));
        
        // Layout: row 1 is the title, row 2 the period, row 3 blank, row 4 the column headers, and
        // data from row 5. The total formula and the four frozen rows depend on this.
        var currentRow = 1;
        
        // 1. Заголовок отчета
        worksheet.Cell(currentRow, 1).Value = template.Description ?? template.Name ?? "";
        worksheet.Range(currentRow, 1, currentRow, columns.Count).Merge();
        worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
        worksheet.Cell(currentRow, 1).Style.Font.FontSize = 14;
        worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        currentRow++;
        
        // 2. Подзаголовок с датами
        worksheet.Cell(currentRow, 1).Value = $"за период с {startDate:dd.MM.yyyy} по {endDate:dd.MM.yyyy}";
        worksheet.Range(currentRow, 1, currentRow, columns.Count).Merge();
        worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        currentRow++;
        
        // Пустая строка
        currentRow++;
        
        // 3. Заголовки таблицы (нормальные имена без подчеркиваний)
        for (int col = 0; col < columns.Count; col++)
        {
            var columnName = GetFriendlyHeaderName(columns[col]); // Преобразовать в нормальные имена
            worksheet.Cell(currentRow, col + 1).Value = columnName;
            worksheet.Cell(currentRow, col + 1).Style.Font.Bold = true;
            worksheet.Cell(currentRow, col + 1).Style.Fill.BackgroundColor = XLColor.LightGray;
            worksheet.Cell(currentRow, col + 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            worksheet.Cell(currentRow, col + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Cell(currentRow, col + 1).Style.Alignment.WrapText = true;
        }
        currentRow++;
        
        // 4. Данные из БД
        // Определяем индекс колонки Sum (если есть)
        var sumColumnIndex = -1;
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i] == "Sum")
            {
                sumColumnIndex = i;
                break;
            }
        }
        
        foreach (var row in data)
        {
            // Заполняем только те колонки, которые указаны в rowTemplate
            for (int col = 0; col < columns.Count; col++)
            {
                var columnName = columns[col];
                // Template fields absent from the query result are written as empty cells.
                var value = row.ContainsKey(columnName) ? row[columnName] : null;
                
                var cell = worksheet.Cell(currentRow, col + 1);
                
                if (string.IsNullOrEmpty(value))
                {
                    cell.Value = "";
                }
                else
                {
                    // Определяем тип данных для корректной записи
                    if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue))
                    {
                        cell.Value = decimalValue;
                        // Особый формат для колонки Sum
                        if (columnName.Equals("Sum", StringComparison.OrdinalIgnoreCase))
                        {
                            cell.Style.NumberFormat.Format = "#,##0.00\"р.\"";
                        }
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    }
                    else if (DateTime.TryParse(value, out var dateValue))
                    {
                        cell.Value = dateValue;
                        cell.Style.DateFormat.Format = "dd.MM.yyyy HH:mm:ss";
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }
                    else
                    {
                        cell.Value = value;
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    }
                }
                
                // Базовое форматирование ячейки
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            }
            currentRow++;
        }
        
        // 5. ОДНА строка ИТОГО в конце всех данных
        if (sumColumnIndex >= 0)
        {
            // Worked example: with Sum as the third column and 10 rows, data fills rows 5–14, the
            // total goes in row 15, A15:B15 are merged under "Итого:", and C15 gets =SUM(C5:C14).
            var firstDataRow = 5; // Строка после заголовков
            var lastDataRow = currentRow - 1;
            
            worksheet.Cell(currentRow, 1).Value = "Итого:";
            worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
            worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            
            // Объединяем ячейки слева (кроме колонки Sum)
            if (sumColumnIndex > 0)
            {
                worksheet.Range(currentRow, 1, currentRow, sumColumnIndex).Merge();
            }
            
            // Формула суммы только в колонке Sum
            var sumCell = worksheet.Cell(currentRow, sumColumnIndex + 1);
            var sumColumnLetter = sumCell.WorksheetColumn().ColumnLetter();
            sumCell.FormulaA1 = $"=SUM({sumColumnLetter}{firstDataRow}:{sumColumnLetter}{lastDataRow})";
            
            // Форматирование итоговой строки
            sumCell.Style.Font.Bold = true;
            sumCell.Style.NumberFormat.Format = "#,##0.00\"р.\"";
            sumCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            sumCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }
        else
        {
            // Если нет колонки Sum, просто показываем количество записей
            worksheet.Cell(currentRow, 1).Value = $"Всего записей: {data.Count}";
            worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
            worksheet.Range(currentRow, 1, currentRow, columns.Count).Merge();
        }
        
        // Автоподбор ширины колонок
        worksheet.Columns().AdjustToContents();
        
        // Дополнительные настройки для красивого вида
        foreach (var column in worksheet.Columns())
        {
            // After auto-fit, every used column is clamped to a width between 10 and 50.
            if (column.Width < 10) column.Width = 10;
            if (column.Width > 50) column.Width = 50;
        }
        
        // Заморозка заголовков
        worksheet.SheetView.FreezeRows(4);
        
        using var memoryStream = new MemoryStream();
        workbook.SaveAs(memoryStream);
        _logger.LogInformation("Successfully generated XLSX report for {ReportName}", template.Name);
        return memoryStream.ToArray();
    }

    // Метод для извлечения названий колонок из rowTemplate
    private List<string> ExtractColumnsFromRowTemplate(string rowTemplate)
    {
        // Returns placeholder names in order of first appearance, without duplicates, and drops
        // any ":format" suffix. For example, "{A}{B:x}{A}" gives [A, B].
        var columns = new List<string>();
        
        // Регулярное выражение для поиска полей в формате {FieldName}
        var regex = new System.Text.RegularExpressions.Regex(@"\{(\w+)(?::\w+)?\}");
        var matches = regex.Matches(rowTemplate);
        
        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            var fieldName = match.Groups[1].Value;
            if (!columns.Contains(fieldName))
            {
                columns.Add(fieldName);
            }
        }
        
        return columns;
    }
    
    // Метод для преобразования технических имен колонок в нормальные заголовки
    private string GetFriendlyHeaderName(string fieldName)
    {
        // Специальные замены для конкретных полей
        return fieldName switch
        {
            "DateTime" => "Дата создания",
            "LastManualOp" => "Дата закрытия", 
            "Text" => "Содержание чека",
            "Sum" => "Сумма",
            "CardNo" => "Номер карты",
            "Name" => "Создан на АЗС",
            "CloseName" => "Закрыт на АЗС",
            "RefundID" => "ID возврата",
            "Info" => "Описание",
            "CloseInfo" => "Инфо о закрытии",
            "Internal_ID" => "Open_TID",
            "OpenTID" => "Open_TID",
            "CloseTID" => "Close_TID",
            _ => fieldName // Для всех остальных полей оставляем как есть
        };
    }

    private async Task<byte[]> GeneratePdfAsync(
        ReportTemplate template, 
        List<Dictionary<string, string>> data)
    {
        // The drawing runs on a thread-pool thread via Task.Run; the document is built entirely in
        // memory.
        return await Task.Run(() =>
        {
            var document = new PdfDocument();
            var page = document.AddPage();
            var graphics = XGraphics.FromPdfPage(page);
            var font = new XFont("Arial", 12);
            var titleFont = new XFont("Arial", 20, XFontStyle.Bold);
            
            // Draw title
            var y = 40;
            graphics.DrawString(template.Name, titleFont, XBrushes.Black, 
                new XRect(0, y, page.Width, 0), XStringFormats.TopCenter);
            y += 40;
            
            // Draw headers if data exists
            var headers = data.FirstOrDefault()?.Keys.ToList() ?? new List<string>();
            // The page width is split evenly. For example, a 595-point page with 5 columns gives
            // 119 points per column, and text is not wrapped.
            var columnWidth = (page.Width.Point) / Math.Max(headers.Count, 1);
            
            for (int i = 0; i < headers.Count; i++)
            {
                graphics.DrawString(headers[i], font, XBrushes.Black, 
                    new XRect(i * columnWidth, y, columnWidth, 20), XStringFormats.TopLeft);
            }
            y += 20;
            
            // Draw data rows, on a new page when the next row would pass the bottom margin
            foreach (var row in data)
            {
                // Each row takes 20 points. A new page starts when the next row would reach within
                // 40 points of the bottom, and headers are not redrawn on later pages.
                if (y + 20 > page.Height.Point - 40)
                {
                    page = document.AddPage();
                    graphics = XGraphics.FromPdfPage(page);
                    y = 40;
                }
                for (int i = 0; i < headers.Count; i++)
                {
                    var value = row.GetValueOrDefault(headers[i]);
                    
                    // Format the value based on type
                    string formattedValue;
                    if (string.IsNullOrEmpty(value))
                    {
                        formattedValue = string.Empty;
                    }
                    else if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue))
                    {
                        // This format uses the current culture's separators, unlike the invariant
                        // parsing just above.
                        formattedValue = decimalValue.ToString("#,##0.00");
                    }
                    else if (DateTime.TryParse(value, out var dateValue))
                    {
                        formattedValue = dateValue.ToString("dd.MM.yyyy HH:mm:ss");
                    }
                    else
                    {
                        formattedValue = value ?? string.Empty;
                    }
                    
                    graphics.DrawString(formattedValue, font, XBrushes.Black, 
                        new XRect(i * columnWidth, y, columnWidth, 20), XStringFormats.TopLeft);
                }
                y += 20;
            }
            
            using var stream = new MemoryStream();
            document.Save(stream, false);
            _logger.LogInformation("Successfully generated PDF report for {ReportName}", template.Name);
            return stream.ToArray();
        });
    }

    private string ProcessTemplate(string template, Dictionary<string, string> data)
    {
        // Simple template processing - replace {FieldName} with actual values
        var regex = new System.Text.RegularExpressions.Regex(@"\{(\w+)(?::(\w+))?\}");
        return regex.Replace(template, match =>
        {
            var fieldName = match.Groups[1].Value;
            
            if (!data.ContainsKey(fieldName))
            {
                _logger.LogWarning("Field {FieldName} not found in data", fieldName);
                // A placeholder with no matching column renders as empty text and logs a warning
                // for each row it occurs in.
                return string.Empty;
            }
            
            var value = data[fieldName];
            
            // Handle null or empty values
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            
            // Try to format specific types
            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue))
            {
                return decimalValue.ToString("#,##0.00");
            }
            
            if (DateTime.TryParse(value, out var dateValue))
            {
                return dateValue.ToString("dd.MM.yyyy HH:mm:ss");
            }
            
            // The rows go into an XML spreadsheet, so markup characters in text are escaped.
            return System.Security.SecurityElement.Escape(value) ?? string.Empty;
        });
    }
    
    /// <summary>
    /// Sanitizes Excel sheet name according to Excel requirements:
    /// - Maximum length: 31 characters
    /// - Forbidden characters: \ / ? * [ ] :
    /// - Cannot be empty
    /// </summary>
    /// <param name="name">Original sheet name</param>
    /// <returns>Sanitized sheet name compliant with Excel rules</returns>
    private string SanitizeSheetName(string? name)
    {
        // Null, empty or whitespace names fall back to "Sheet1".
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Sheet1";
        }
        
        // Forbidden characters in Excel sheet names: \ / ? * [ ] :
        var forbiddenChars = new[] { '\\', '/', '?', '*', '[', ']', ':' };
        var sanitized = name;
        
        // Remove forbidden characters
        foreach (var forbiddenChar in forbiddenChars)
        {
            sanitized = sanitized.Replace(forbiddenChar.ToString(), "");
        }
        
        // Truncate to 31 characters maximum (Excel requirement)
        if (sanitized.Length > 31)
        {
            // Keep first and last parts for recognizability in middle truncation
            const string ellipsis = "...";
            // With a 3-character ellipsis, 28 characters remain, giving 14 per side and a
            // remainder of 0. A 40-character name keeps its first 14 and last 14 characters, for
            // 31 in total.
            var maxPartLength = (31 - ellipsis.Length) / 2;
            var remainder = (31 - ellipsis.Length) % 2;
            
            // Distribute remainder between left and right parts
            var leftPartLength = maxPartLength + remainder;
            var rightPartLength = maxPartLength;
            
            var leftPart = sanitized.Substring(0, leftPartLength);
            var rightPart = sanitized.Substring(sanitized.Length - rightPartLength);
            sanitized = leftPart + ellipsis + rightPart;
            
            _logger.LogWarning("Sheet name '{OriginalName}' was truncated to '{SanitizedName}' to fit Excel's 31 character limit", 
                name, sanitized);
        }
        
        return sanitized;
    }
}
