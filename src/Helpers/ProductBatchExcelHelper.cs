/*
 * Converts product rows to and from an Excel workbook with Location, Product Category, Product and
 * Product Code columns. Export writes a bold header and one row per ExportRow into a sheet named
 * Products, and returns a rewound stream. Import prefers a sheet named Products in any case,
 * otherwise taking the first sheet, and maps recognised header synonyms to columns. It returns
 * trimmed text tuples with their 1-based row numbers, plus row-numbered errors for rows missing a
 * product or category. No value is converted beyond text.
 */
using ClosedXML.Excel;
using FoodLabeling.Application.Contracts.Dtos.Product;

namespace FoodLabeling.Application.Helpers;

/// <summary>产品导入导出：Location, Product Category, Product, Product Code</summary>
public static class ProductBatchExcelHelper
{
    /// <summary>与模板表头一致，导出与「模板下载」共用。</summary>
    public static readonly string[] ExportHeaders = { "Location", "Product Category", "Product", "Product Code" };

    /// <summary>
    /// One export row, already reduced to the four text values written in header order.
    /// </summary>
    public sealed record ExportRow(
        string LocationDisplay,
        string CategoryName,
        string ProductName,
        string ProductCode);

    /// <summary>
    /// Same layout as the location export: headers in row 1 and data from row 2. The stream is left
    /// open and rewound to position 0 for the caller.
    /// </summary>
    public static MemoryStream BuildExportWorkbook(IReadOnlyList<ExportRow> rows)
    {
        var ms = new MemoryStream();
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Products");
        for (var i = 0; i < ExportHeaders.Length; i++)
        {
            ws.Cell(1, i + 1).Value = ExportHeaders[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }

        var r = 2;
        foreach (var item in rows)
        {
            ws.Cell(r, 1).Value = item.LocationDisplay ?? string.Empty;
            ws.Cell(r, 2).Value = item.CategoryName ?? string.Empty;
            ws.Cell(r, 3).Value = item.ProductName ?? string.Empty;
            ws.Cell(r, 4).Value = item.ProductCode ?? string.Empty;
            r++;
        }

        ws.Columns().AdjustToContents();
        wb.SaveAs(ms);
        ms.Position = 0;
        return ms;
    }

    /// <returns>解析条目（行号 1-based）与解析错误</returns>
    public static List<(int RowNumber, string Location, string ProductCategory, string Product, string ProductCode)>
        ParseImportWorkbook(
            Stream stream,
            int maxRows,
            out List<ProductBatchImportErrorDto> parseErrors)
    {
        parseErrors = new List<ProductBatchImportErrorDto>();
        var list = new List<(int, string, string, string, string)>();
        using var wb = new XLWorkbook(stream);
        // Looking for the Products sheet first means a workbook made by BuildExportWorkbook is
        // read from that sheet, even if other sheets come before it.
        var ws = wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name, "Products", StringComparison.OrdinalIgnoreCase))
                 ?? wb.Worksheets.FirstOrDefault();
        if (ws == null)
        {
            parseErrors.Add(new ProductBatchImportErrorDto { RowNumber = 0, Message = "Excel 中无工作表" });
            return list;
        }

        var headerRow = ws.Row(1);
        if (!headerRow.CellsUsed().Any())
        {
            parseErrors.Add(new ProductBatchImportErrorDto { RowNumber = 1, Message = "表头为空" });
            return list;
        }

        var colMap = BuildHeaderColumnMap(headerRow);
        // Both the Product and Product Category headers are required. Location and Product Code
        // are optional and read as empty when their columns are absent.
        if (!colMap.ContainsKey("product") || !colMap.ContainsKey("productcategory"))
        {
            parseErrors.Add(new ProductBatchImportErrorDto
                { RowNumber = 1, Message = "未找到「Product」与「Product Category」列（或同义表头），请使用官方模板" });
            return list;
        }

        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
        var processed = 0;
        for (var r = 2; r <= lastRow; r++)
        {
            var product = GetCellText(colMap, ws, r, "product");
            var category = GetCellText(colMap, ws, r, "productcategory");
            var locationCell = colMap.ContainsKey("location") ? GetCellText(colMap, ws, r, "location") : string.Empty;
            var productCodeCell = colMap.ContainsKey("productcode") ? GetCellText(colMap, ws, r, "productcode") : string.Empty;
            // A row is skipped only if product and category are blank and every mapped column,
            // including Location and Product Code, is empty. A row holding only a Location is
            // processed and reports both missing-field errors.
            if (string.IsNullOrWhiteSpace(product) && string.IsNullOrWhiteSpace(category) && IsRowEmpty(colMap, ws, r))
            {
                continue;
            }

            // As in the location import, the cap counts processed rows, including failed ones. The
            // first non-empty row beyond maxRows adds one error and stops the loop.
            if (processed >= maxRows)
            {
                parseErrors.Add(new ProductBatchImportErrorDto
                { RowNumber = r, Message = $"已超过单次导入上限 {maxRows} 行，后续行已忽略" });
                break;
            }

            processed++;
            var rowErrors = new List<string>();
            if (string.IsNullOrWhiteSpace(product))
            {
                rowErrors.Add("Product 不能为空");
            }

            if (string.IsNullOrWhiteSpace(category))
            {
                rowErrors.Add("Product Category 不能为空");
            }

            if (rowErrors.Count > 0)
            {
                foreach (var err in rowErrors)
                {
                    parseErrors.Add(new ProductBatchImportErrorDto
                    { RowNumber = r, ProductName = product, Message = $"第 {r} 行：{err}" });
                }

                continue;
            }

            // Tuple order matches the declared return names: row, location, category, product,
            // code.
            list.Add((r, locationCell, category.Trim(), product.Trim(), productCodeCell.Trim()));
        }

        return list;
    }

    /// <summary>同义表头 → 逻辑字段，小写。</summary>
    private static Dictionary<string, int> BuildHeaderColumnMap(IXLRow headerRow)
    {
        // For each field, the first matching header wins. Headers that map to no known field are
        // ignored.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in headerRow.CellsUsed())
        {
            var normalized = NormalizeHeaderKey(cell.GetString());
            if (string.IsNullOrEmpty(normalized))
            {
                continue;
            }

            var field = MapHeaderToField(normalized);
            if (field == null)
            {
                continue;
            }

            if (!map.ContainsKey(field))
            {
                map[field] = cell.Address.ColumnNumber;
            }
        }

        return map;
    }

    private static string? MapHeaderToField(string normalizedHeader) =>
        normalizedHeader switch
        {
            "location" or "locations" or "门店" or "分配门店" => "location",
            "productcategory" or "category" or "分类" or "产品分类" => "productcategory",
            "product" or "productname" or "产品" or "产品名称" => "product",
            "productcode" or "code" or "编码" or "产品编码" => "productcode",
            _ => null,
        };

    /// <summary>去 BOM、首尾空白，去掉首部星号，并只保留非空白字符（小写）。</summary>
    private static string NormalizeHeaderKey(string raw)
    {
        var s = raw.Trim();
        if (s.Length > 0 && s[0] == '\uFEFF')
        {
            s = s.TrimStart('\uFEFF');
        }

        // Only leading asterisks are stripped, so "*Product" and "* Product" both become
        // "product". An asterisk elsewhere, as in "Product*", stays, and that header goes
        // unrecognised.
        s = s.Trim().TrimStart('*');
        return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Uses GetCellRaw, so numeric cells are read through their formatted text, and cells holding
    /// only whitespace count as empty.
    /// </summary>
    private static bool IsRowEmpty(Dictionary<string, int> colMap, IXLWorksheet ws, int rowNum)
    {
        foreach (var col in colMap.Values)
        {
            if (!string.IsNullOrEmpty(GetCellRaw(ws, rowNum, col)))
            {
                return false;
            }
        }

        return true;
    }

    private static string GetCellText(Dictionary<string, int> colMap, IXLWorksheet ws, int row, string field)
    {
        if (!colMap.TryGetValue(field, out var col))
        {
            return string.Empty;
        }

        return GetCellRaw(ws, row, col).Trim();
    }

    /// <summary>读取单元格文本；数字单元格取格式化文本。</summary>
    private static string GetCellRaw(IXLWorksheet ws, int row, int col)
    {
        var c = ws.Cell(row, col);
        if (c.IsEmpty())
        {
            return string.Empty;
        }

        // Numbers use their displayed format, so a code such as 00123 formatted with leading zeros
        // keeps them.
        if (c.Value.IsNumber)
        {
            return c.GetFormattedString().Trim();
        }

        // For non-numeric cells the text value is tried first. Only when it is blank is the
        // value's own string form used.
        var s = c.GetString().Trim();
        if (!string.IsNullOrEmpty(s))
        {
            return s;
        }

        return c.Value.ToString()?.Trim() ?? string.Empty;
    }
}
