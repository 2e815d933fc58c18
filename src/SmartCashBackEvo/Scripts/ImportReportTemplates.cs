/*
 * Imports report templates from a directory into the database. For each "*.xls.rep" header file it
 * looks for matching "_Line.txt" and "_Select.txt" companion files. Reports that lack either
 * companion or whose name already exists are skipped. The three texts become one new active
 * template, and all additions are saved with a single SaveChangesAsync call at the end.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SmartCashBackEvo.Data;
using SmartCashBackEvo.Models;
using SmartCashBackCommon.Models;
using System.Linq;
using System.IO;

namespace SmartCashBackEvo.Scripts;

public static class ImportReportTemplates
{
    public static async Task ImportFromDirectory(
        ApplicationDbContext context, 
        string tmpDirectory)
    {
        var files = Directory.GetFiles(tmpDirectory, "*.xls.rep");
        
        foreach (var file in files)
        {
            // Both extensions are stripped, so "Report.xls.rep" yields "Report", which also names
            // the companion files such as "Report_Line.txt".
            var reportName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(file));
            var lineFile = Path.Combine(tmpDirectory, $"{reportName}_Line.txt");
            var selectFile = Path.Combine(tmpDirectory, $"{reportName}_Select.txt");
            
            if (!File.Exists(lineFile) || !File.Exists(selectFile))
            {
                Console.WriteLine($"Skipping {reportName}: missing required files");
                continue;
            }
            
            // The duplicate check queries the database only; templates added earlier in this loop
            // are not saved yet, but distinct file names give distinct report names.
            var existing = context.ReportTemplates
                .FirstOrDefault(t => t.Name == reportName);
                
            if (existing != null)
            {
                Console.WriteLine($"Skipping {reportName}: already exists");
                continue;
            }
            
            // The header text is stored untrimmed while the row template and SQL are trimmed.
            var headerTemplate = await File.ReadAllTextAsync(file);
            var rowTemplate = await File.ReadAllTextAsync(lineFile);
            var sqlQuery = await File.ReadAllTextAsync(selectFile);
            
            var template = new ReportTemplate
            {
                Name = reportName,
                Description = $"Imported from {reportName}",
                SqlQuery = sqlQuery.Trim(),
                RowTemplate = rowTemplate.Trim(),
                HeaderTemplate = headerTemplate,
                SupportedFormats = ReportOutputFormat.All,
                Category = DetermineCategory(reportName),
                SortOrder = 0,
                IsActive = true,
                Version = 1,
                CreatedBy = "import_script",
                UpdatedBy = "import_script"
            };
            
            context.ReportTemplates.Add(template);
            Console.WriteLine($"Imported: {reportName}");
        }
        
        // Nothing is persisted until every file has been processed, so an exception midway leaves
        // the whole batch unsaved.
        await context.SaveChangesAsync();
        Console.WriteLine("Import completed!");
    }
    
    /// <summary>
    /// Matching is by substring, and "Новые" is tested first, so a name containing both words is
    /// categorised as new.
    /// </summary>
    private static string? DetermineCategory(string reportName)
    {
        if (reportName.Contains("Новые")) return "Новые возвраты";
        if (reportName.Contains("Закрытые")) return "Закрытые возвраты";
        return "Общие";
    }
}
