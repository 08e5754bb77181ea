/*
 * Converts store locations to and from Excel in the template's fixed column order. Export writes a
 * bold header row from ExportHeaders, then one row per DTO, and returns a rewound MemoryStream.
 * Import reads the first worksheet and maps recognised English or Chinese header synonyms to
 * logical fields and column numbers. It then walks rows from 2 downward, skipping blank rows and
 * stopping after maxRows, and turns each row into a LocationCreateInputVo or into row-numbered
 * errors. Exported TRUE/FALSE values and invariant-culture coordinates read back through the same
 * import rules.
 */
using System.Globalization;
using FoodLabeling.Application.Contracts.Dtos.Location;
using ClosedXML.Excel;

namespace FoodLabeling.Application.Helpers;

/// <summary>门店导入导出：Company, Region, Location ID, Location Name, …, Active（列顺序与官方模板一致）</summary>
public static class LocationBatchExcelHelper
{
    /// <summary>与模板表头一致，导出与「模板下载」共用。</summary>
    public static readonly string[] ExportHeaders =
    {
        "Company", "Region", "Location ID", "Location Name", "Street", "City", "State", "Country",
        "Zip Code", "Phone", "Email", "Latitude", "Longitude", "Active",
    };

    /// <summary>
    /// Headers go in row 1 and data from row 2, so the DTO at index i lands on row i + 2. The
    /// workbook is disposed on return, but the stream stays open. It is rewound after SaveAs, which
    /// leaves it at its end, so the caller can read it from the start.
    /// </summary>
    public static MemoryStream BuildExportWorkbook(IReadOnlyList<LocationGetListOutputDto> rows)
    {
        var ms = new MemoryStream();
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Locations");
        for (var i = 0; i < ExportHeaders.Length; i++)
        {
            ws.Cell(1, i + 1).Value = ExportHeaders[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }

        var r = 2;
        foreach (var item in rows)
        {
            ws.Cell(r, 1).Value = item.Partner ?? string.Empty;
            ws.Cell(r, 2).Value = item.GroupName ?? string.Empty;
            ws.Cell(r, 3).Value = item.LocationCode ?? string.Empty;
            ws.Cell(r, 4).Value = item.LocationName ?? string.Empty;
            ws.Cell(r, 5).Value = item.Street ?? string.Empty;
            ws.Cell(r, 6).Value = item.City ?? string.Empty;
            ws.Cell(r, 7).Value = item.StateCode ?? string.Empty;
            ws.Cell(r, 8).Value = item.Country ?? string.Empty;
            ws.Cell(r, 9).Value = item.ZipCode ?? string.Empty;
            ws.Cell(r, 10).Value = item.Phone ?? string.Empty;
            ws.Cell(r, 11).Value = item.Email ?? string.Empty;
            // Invariant culture keeps a dot as the decimal separator, which is what the import
            // parser expects. A null coordinate becomes an empty cell.
            ws.Cell(r, 12).Value = item.Latitude?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            ws.Cell(r, 13).Value = item.Longitude?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // Active is written as TRUE or FALSE text. On import, bool.TryParse reads either back,
            // and a blank cell defaults to true.
            ws.Cell(r, 14).Value = item.State ? "TRUE" : "FALSE";
            r++;
        }

        ws.Columns().AdjustToContents();
        wb.SaveAs(ms);
        ms.Position = 0;
        return ms;
    }

    /// <returns>解析出的条目列表（含 Excel 行号 1-based）及行级解析错误</returns>
    public static List<(int RowNumber, LocationCreateInputVo Vo)> ParseImportWorkbook(
        Stream stream,
        int maxRows,
        out List<LocationBatchImportErrorDto> parseErrors)
    {
        // A row reaches the returned list only when it produced no errors. Every error carries a
        // 1-based Excel row number: 0 stands for the workbook as a whole and 1 for the header row.
        parseErrors = new List<LocationBatchImportErrorDto>();
        var list = new List<(int RowNumber, LocationCreateInputVo Vo)>();
        using var wb = new XLWorkbook(stream);
        var ws = wb.Worksheets.FirstOrDefault();
        if (ws == null)
        {
            parseErrors.Add(new LocationBatchImportErrorDto { RowNumber = 0, Message = "Excel 中无工作表" });
            return list;
        }

        var headerRow = ws.Row(1);
        if (!headerRow.CellsUsed().Any())
        {
            parseErrors.Add(new LocationBatchImportErrorDto { RowNumber = 1, Message = "表头为空" });
            return list;
        }

        var colMap = BuildHeaderColumnMap(headerRow);
        // Location ID is the only header that must be present. Any other field may have no column,
        // and GetCellByField then reads it as empty.
        if (!colMap.ContainsKey("locationcode"))
        {
            parseErrors.Add(new LocationBatchImportErrorDto
                { RowNumber = 1, Message = "未找到「Location ID」列（或同义表头），请使用官方模板" });
            return list;
        }

        // LastRowUsed is null for a sheet with no used cells. Falling back to 1 makes the loop
        // below run zero times.
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
        var processed = 0;
        for (var r = 2; r <= lastRow; r++)
        {
            var code = GetCellByField(colMap, ws, r, "locationcode");
            // A row is skipped only when its Location ID is blank and every mapped column is
            // empty; text in an unrecognised column does not prevent the skip. A row with a name
            // but no ID is not skipped, so it counts toward the limit and reports a missing-ID
            // error.
            if (string.IsNullOrWhiteSpace(code) && IsRowEmpty(colMap, ws, r))
            {
                continue;
            }

            // The cap counts processed rows, including rows that fail validation, while skipped
            // blank rows are not counted. With maxRows 2 and data in rows 2, 3 and 5, rows 2 and 3
            // are processed and row 4 is skipped. Row 5 then adds one limit error and ends the
            // loop.
            if (processed >= maxRows)
            {
                parseErrors.Add(new LocationBatchImportErrorDto
                { RowNumber = r, Message = $"已超过单次导入上限 {maxRows} 行，后续行已忽略" });
                break;
            }

            processed++;
            try
            {
                // All validation messages for the row are collected, so one bad row can add
                // several errors. Each is tagged with the row number and the raw Location ID text.
                var vo = BuildCreateInputFromRow(colMap, ws, r, out var rowErrors);
                if (rowErrors.Count > 0)
                {
                    foreach (var err in rowErrors)
                    {
                        parseErrors.Add(new LocationBatchImportErrorDto
                        { RowNumber = r, LocationCode = code, Message = $"第 {r} 行：{err}" });
                    }

                    continue;
                }

                list.Add((r, vo!));
            }
            catch (Exception ex)
            {
                parseErrors.Add(new LocationBatchImportErrorDto
                { RowNumber = r, LocationCode = code, Message = $"第 {r} 行：{ex.Message}" });
            }
        }

        return list;
    }

    /// <summary>同义表头 → 逻辑字段名（小写）；仅记录可识别的列。</summary>
    private static Dictionary<string, int> BuildHeaderColumnMap(IXLRow headerRow)
    {
        // Maps each recognised logical field to the column number of its header. If two headers
        // map to the same field, such as Location ID and 门店编码, the first one enumerated is kept.
        // Headers that map to no field are left out.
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

    /// <summary>
    /// Takes a normalised header (lowercase, no whitespace) and returns its logical field, or null
    /// when it is not a known synonym. State maps to the state code, while the active flag comes
    /// from Active, 启用 or 状态.
    /// </summary>
    private static string? MapHeaderToField(string normalizedHeader) =>
        normalizedHeader switch
        {
            "company" or "partner" or "合作伙伴" or "公司" => "partner",
            "region" or "groupname" or "group" or "区域" or "组织" => "groupname",
            "locationid" or "locationcode" or "门店编码" or "门店id" => "locationcode",
            "locationname" or "name" or "门店名称" => "locationname",
            "street" or "地址" => "street",
            "city" or "城市" => "city",
            "state" or "statecode" or "省州" => "statecode",
            "country" or "国家" => "country",
            "zipcode" or "zip" or "邮编" or "邮政编码" => "zipcode",
            "phone" or "电话" or "手机" => "phone",
            "email" or "邮箱" => "email",
            "latitude" or "lat" or "纬度" => "latitude",
            "longitude" or "lon" or "lng" or "经度" => "longitude",
            "active" or "isactive" or "启用" or "状态" => "active",
            _ => null,
        };

    /// <summary>去 BOM、空白与大小写，便于与模板中文/英文表头匹配。</summary>
    private static string NormalizeHeaderKey(string raw)
    {
        var s = raw.Trim();
        if (s.Length > 0 && s[0] == '\uFEFF')
        {
            s = s.TrimStart('\uFEFF');
        }

        s = s.Trim();
        // Every whitespace character is removed, not just those at the ends. So "Location ID" and
        // "location id" both become "locationid", and "Zip Code" becomes "zipcode".
        return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    }

    private static bool IsRowEmpty(Dictionary<string, int> colMap, IXLWorksheet ws, int rowNum)
    {
        foreach (var col in colMap.Values)
        {
            if (!string.IsNullOrEmpty(ws.Cell(rowNum, col).GetString().Trim()))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the trimmed text of the row's cell for a logical field, or an empty string when the
    /// sheet has no column for it. Absent optional columns therefore behave like blank cells.
    /// </summary>
    private static string GetCellByField(
        Dictionary<string, int> colMap,
        IXLWorksheet ws,
        int row,
        string field)
    {
        if (!colMap.TryGetValue(field, out var col))
        {
            return string.Empty;
        }

        return ws.Cell(row, col).GetString().Trim();
    }

    private static LocationCreateInputVo? BuildCreateInputFromRow(
        Dictionary<string, int> colMap,
        IXLWorksheet ws,
        int rowNum,
        out List<string> errors)
    {
        errors = new List<string>();
        var partner = GetCellByField(colMap, ws, rowNum, "partner");
        var groupName = GetCellByField(colMap, ws, rowNum, "groupname");
        var locationCode = GetCellByField(colMap, ws, rowNum, "locationcode");
        var locationName = GetCellByField(colMap, ws, rowNum, "locationname");
        var street = GetCellByField(colMap, ws, rowNum, "street");
        var city = GetCellByField(colMap, ws, rowNum, "city");
        var stateCode = GetCellByField(colMap, ws, rowNum, "statecode");
        var country = GetCellByField(colMap, ws, rowNum, "country");
        var zipCode = GetCellByField(colMap, ws, rowNum, "zipcode");
        var phone = GetCellByField(colMap, ws, rowNum, "phone");
        var email = GetCellByField(colMap, ws, rowNum, "email");
        var latRaw = GetCellByField(colMap, ws, rowNum, "latitude");
        var lngRaw = GetCellByField(colMap, ws, rowNum, "longitude");
        var activeRaw = GetCellByField(colMap, ws, rowNum, "active");

        if (string.IsNullOrWhiteSpace(locationCode))
        {
            errors.Add("Location ID 不能为空");
        }

        if (string.IsNullOrWhiteSpace(locationName))
        {
            errors.Add("Location Name 不能为空");
        }

        // Latitude and longitude are optional: blank stays null, and only non-blank text that
        // fails to parse is an error. NumberStyles.Float allows no thousands separator, so a comma
        // such as "30,5" is an error rather than 305.
        decimal? lat = null;
        if (!string.IsNullOrWhiteSpace(latRaw))
        {
            if (!decimal.TryParse(latRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var la))
            {
                errors.Add("Latitude 格式不正确");
            }
            else
            {
                lat = la;
            }
        }

        decimal? lng = null;
        if (!string.IsNullOrWhiteSpace(lngRaw))
        {
            if (!decimal.TryParse(lngRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var lo))
            {
                errors.Add("Longitude 格式不正确");
            }
            else
            {
                lng = lo;
            }
        }

        if (errors.Count > 0)
        {
            return null;
        }

        // The active flag is parsed only after validation passes. Blank or unrecognised text
        // yields true, so imported locations default to active.
        var state = ParseBool(activeRaw, defaultValue: true);

        return new LocationCreateInputVo
        {
            Partner = NullIfEmpty(partner),
            GroupName = NullIfEmpty(groupName),
            LocationCode = locationCode,
            LocationName = locationName,
            Street = NullIfEmpty(street),
            City = NullIfEmpty(city),
            StateCode = NullIfEmpty(stateCode),
            Country = NullIfEmpty(country),
            ZipCode = NullIfEmpty(zipCode),
            Phone = NullIfEmpty(phone),
            Email = NullIfEmpty(email),
            Latitude = lat,
            Longitude = lng,
            State = state,
        };
    }

    private static string? NullIfEmpty(string s)
    {
        var t = s.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    /// <summary>
    /// Reads a loose yes/no value in this order. Blank text gives the default. Next comes
    /// bool.TryParse, which is case-insensitive, so TRUE and false both work. Then integers are
    /// tried, where 0 is false and any other integer such as 2 or -1 is true. Last come 是/Y/Yes for
    /// true and 否/N/No for false. Anything else, such as "maybe", falls back to the default.
    /// </summary>
    private static bool ParseBool(string raw, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        var t = raw.Trim();
        if (bool.TryParse(t, out var b))
        {
            return b;
        }

        if (int.TryParse(t, out var i))
        {
            return i != 0;
        }

        if (string.Equals(t, "是", StringComparison.Ordinal)
            || string.Equals(t, "Y", StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "Yes", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(t, "否", StringComparison.Ordinal)
            || string.Equals(t, "N", StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "No", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return defaultValue;
    }
}
