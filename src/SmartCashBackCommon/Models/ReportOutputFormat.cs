namespace SmartCashBackCommon.Models;

/// <summary>
/// The formats a report template supports; one of the three single formats is generated at a time.
/// </summary>
[Flags]
public enum ReportOutputFormat
{
    ExcelXml = 1,
    ExcelXlsx = 2,
    Pdf = 4,
    All = ExcelXml | ExcelXlsx | Pdf
}

public enum ReportGenerationStatus
{
    Queued
}
