/*
 * Writes print-log list items to a single Print Log worksheet: a bold header row taken from
 * Headers, then one row per item in the same column order. The workbook is returned as a
 * MemoryStream rewound to position 0 for the caller to read.
 */
using FoodLabeling.Application.Contracts.Dtos.Reports;
using ClosedXML.Excel;

namespace FoodLabeling.Application.Helpers;

/// <summary>打印流水 Excel 导出。</summary>
public static class ReportsPrintLogExcelHelper
{
    public static readonly string[] Headers =
    {
        "Label ID", "Product Name", "Category", "Template", "Printed At", "Printed By", "Location", "Expiry Date",
    };

    public static MemoryStream BuildWorkbook(IReadOnlyList<ReportsPrintLogListItemDto> rows)
    {
        var ms = new MemoryStream();
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Print Log");
        for (var i = 0; i < Headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = Headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }

        var r = 2;
        foreach (var item in rows)
        {
            ws.Cell(r, 1).Value = item.LabelCode ?? string.Empty;
            ws.Cell(r, 2).Value = item.ProductName ?? string.Empty;
            ws.Cell(r, 3).Value = item.CategoryName ?? string.Empty;
            ws.Cell(r, 4).Value = item.TemplateText ?? string.Empty;
            // Printed At is assigned as a value rather than as text and given an Excel date
            // format, in which mm after hh means minutes. The other columns are written as text,
            // with nulls turned into empty cells.
            ws.Cell(r, 5).Value = item.PrintedAt;
            ws.Cell(r, 5).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
            ws.Cell(r, 6).Value = item.PrintedByName ?? string.Empty;
            ws.Cell(r, 7).Value = item.LocationText ?? string.Empty;
            ws.Cell(r, 8).Value = item.ExpiryDateText ?? string.Empty;
            r++;
        }

        ws.Columns().AdjustToContents();
        wb.SaveAs(ms);
        ms.Position = 0;
        return ms;
    }
}
