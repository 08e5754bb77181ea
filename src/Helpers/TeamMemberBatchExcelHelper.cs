/*
 * Parses an uploaded Excel team-member import into create-input records, collecting errors instead
 * of throwing. ParseImportWorkbook reads the first worksheet and maps row-1 header cells to
 * canonical field keys through NormalizeHeaderKey and MapHeaderToField. It then walks rows from 2
 * downward, skipping blank rows and stopping at maxRows, and hands each row to
 * BuildCreateInputFromRow. A row with validation errors yields one error entry per message and is
 * left out of the result. The role lookup is queried with NormalizeRoleKey output, so roleNameToId
 * keys must already be in that form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using FoodLabeling.Application.Contracts.Dtos.TeamMember;
using System.Globalization;

namespace FoodLabeling.Application.Helpers;

public static class TeamMemberBatchExcelHelper
{
    /// <summary>
    /// Returns (sheet row number, input) pairs. parseErrors is never null. A file-level failure (no
    /// default password, no sheet, empty header, missing Name or Email column) returns an empty
    /// list with one error, using RowNumber 0 or 1.
    /// </summary>
    public static List<(int rowNumber, TeamMemberCreateInputVo vo)> ParseImportWorkbook(
        Stream stream,
        int maxRows,
        IReadOnlyDictionary<string, Guid> roleNameToId,
        string defaultPassword,
        out List<TeamMemberBatchImportErrorDto> parseErrors)
    {
        parseErrors = new List<TeamMemberBatchImportErrorDto>();
        var list = new List<(int, TeamMemberCreateInputVo)>();

        // The whole import is refused here, even if every row supplies its own Password cell.
        if (string.IsNullOrWhiteSpace(defaultPassword))
        {
            parseErrors.Add(new TeamMemberBatchImportErrorDto
            {
                RowNumber = 0,
                Message = "未配置默认导入密码 FoodLabeling:BatchImport:TeamMemberImportDefaultPassword"
            });
            return list;
        }

        using var workbook = new XLWorkbook(stream);
        var ws = workbook.Worksheets.FirstOrDefault();
        if (ws == null)
        {
            parseErrors.Add(new TeamMemberBatchImportErrorDto { RowNumber = 0, Message = "Excel 中无工作表" });
            return list;
        }

        var headerRow = ws.Row(1);
        if (!headerRow.CellsUsed().Any())
        {
            parseErrors.Add(new TeamMemberBatchImportErrorDto { RowNumber = 1, Message = "表头为空" });
            return list;
        }

        var colMap = BuildHeaderColumnMap(headerRow);
        if (!colMap.ContainsKey("fullname") || !colMap.ContainsKey("email"))
        {
            parseErrors.Add(new TeamMemberBatchImportErrorDto
            {
                RowNumber = 1,
                Message = "未找到「Name」与「Email」列（或同义表头），请使用官方模板"
            });
            return list;
        }

        // For a sheet with nothing used, this falls back to 1, so the row loop does not run.
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
        var dataRows = 0;
        for (var r = 2; r <= lastRow; r++)
        {
            var fn = GetCellByField(colMap, ws, r, "fullname");
            var em = GetCellByField(colMap, ws, r, "email");
            // A row is skipped only when Name and Email are blank and every mapped column is
            // blank. A row with only Role filled still counts as data and produces errors.
            if (string.IsNullOrWhiteSpace(fn) && string.IsNullOrWhiteSpace(em) &&
                IsRowEmpty(colMap, ws, r))
            {
                continue;
            }

            // The limit counts only non-blank rows. With maxRows 100, the 101st non-blank row gets
            // this error and all later rows are ignored.
            if (dataRows >= maxRows)
            {
                parseErrors.Add(new TeamMemberBatchImportErrorDto
                {
                    RowNumber = r,
                    Message = $"已超过单次导入上限 {maxRows} 行，后续行已忽略"
                });
                break;
            }

            dataRows++;
            var label = $"第 {r} 行";
            try
            {
                // Any exception from one row is caught below and recorded with the row label, so
                // one bad row does not stop the remaining rows.
                var vo = BuildCreateInputFromRow(colMap, ws, r, roleNameToId, defaultPassword,
                    out var rowErrors, out var usernameForRow);
                if (rowErrors.Count > 0)
                {
                    // Each message becomes its own entry, carrying the effective login name so the
                    // caller can show which user failed.
                    foreach (var rowError in rowErrors)
                    {
                        parseErrors.Add(new TeamMemberBatchImportErrorDto
                        {
                            RowNumber = r,
                            UserName = usernameForRow,
                            Message = label + "：" + rowError
                        });
                    }

                    continue;
                }

                list.Add((r, vo));
            }
            catch (Exception ex)
            {
                parseErrors.Add(new TeamMemberBatchImportErrorDto
                {
                    RowNumber = r,
                    Message = label + "：" + ex.Message
                });
            }
        }

        return list;
    }

    /// <summary>
    /// Keys compare case-insensitively. When several headers map to the same field, the leftmost
    /// column wins. Headers with no mapping are ignored.
    /// </summary>
    private static Dictionary<string, int> BuildHeaderColumnMap(IXLRow headerRow)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in headerRow.CellsUsed())
        {
            var raw = cell.GetString();
            var normalized = NormalizeHeaderKey(raw);
            if (string.IsNullOrEmpty(normalized))
            {
                continue;
            }

            var field = MapHeaderToField(normalized);
            if (field == null || map.ContainsKey(field))
            {
                continue;
            }

            // The column number is 1-based, matching how ws.Cell(row, col) is read later.
            map[field] = cell.Address.ColumnNumber;
        }

        return map;
    }

    /// <summary>
    /// Receives already-normalized text, so headers like "E-mail" or "Full Name" arrive as "e-mail"
    /// and "fullname".
    /// </summary>
    private static string? MapHeaderToField(string normalizedHeader)
    {
        switch (normalizedHeader)
        {
            case "name":
            case "成员姓名":
            case "fullname":
            case "姓名":
                return "fullname";
            case "邮箱":
            case "email":
            case "e-mail":
                return "email";
            case "username":
            case "账号":
            case "login":
            case "userid":
            case "用户名":
                return "username";
            case "password":
            case "密码":
            case "pwd":
                return "password";
            case "电话":
            case "手机":
            case "phone":
            case "mobile":
                return "phone";
            case "role":
            case "rolename":
            case "角色":
                return "rolename";
            case "分配门店":
            case "location":
            case "门店":
            case "assignedlocations":
            case "locations":
                return "locations";
            case "启用":
            case "state":
            case "status":
            case "active":
                return "status";
            default:
                return null;
        }
    }

    /// <summary>
    /// Removes a leading byte-order mark and leading asterisks, strips all whitespace and
    /// lowercases. For example, "* Full Name " becomes "fullname".
    /// </summary>
    private static string NormalizeHeaderKey(string raw)
    {
        var s = raw.Trim();
        if (s.Length > 0 && s[0] == '\uFEFF')
        {
            s = s.TrimStart('\uFEFF');
        }

        s = s.Trim().TrimStart('*');
        return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Only mapped columns are inspected, so text in an unrecognized column does not make a row
    /// count as data.
    /// </summary>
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
    /// A field whose column is absent reads as an empty string, which lets optional columns simply
    /// be left out of the sheet.
    /// </summary>
    private static string GetCellByField(Dictionary<string, int> colMap, IXLWorksheet ws, int row, string field)
    {
        if (!colMap.TryGetValue(field, out var col))
        {
            return string.Empty;
        }

        return ws.Cell(row, col).GetString().Trim();
    }

    /// <summary>
    /// Gathers every validation message rather than stopping at the first. When any error exists,
    /// it returns null (via null!), so callers must check errors before using the result.
    /// userNameHint is set even on failure.
    /// </summary>
    private static TeamMemberCreateInputVo BuildCreateInputFromRow(
        Dictionary<string, int> colMap,
        IXLWorksheet ws,
        int rowNum,
        IReadOnlyDictionary<string, Guid> roleNameToId,
        string defaultPassword,
        out List<string> errors,
        out string? userNameHint)
    {
        errors = new List<string>();
        userNameHint = null;
        var fullName = GetCellByField(colMap, ws, rowNum, "fullname");
        var email = GetCellByField(colMap, ws, rowNum, "email");
        var userName = GetCellByField(colMap, ws, rowNum, "username");
        var password = GetCellByField(colMap, ws, rowNum, "password");
        var phoneText = GetCellByField(colMap, ws, rowNum, "phone");
        var roleName = GetCellByField(colMap, ws, rowNum, "rolename");
        var locationsText = GetCellByField(colMap, ws, rowNum, "locations");
        var statusText = GetCellByField(colMap, ws, rowNum, "status");

        if (string.IsNullOrWhiteSpace(fullName))
        {
            errors.Add("Name 不能为空");
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            errors.Add("Email 不能为空");
        }

        var effectiveUserName = string.IsNullOrWhiteSpace(userName) ? email.Trim() : userName.Trim();
        userNameHint = effectiveUserName;
        if (string.IsNullOrWhiteSpace(effectiveUserName))
        {
            errors.Add("登录账号不能为空（可填 UserName 列，否则使用 Email）");
        }

        // A Password cell overrides the configured default. The default is applied only when the
        // cell is blank.
        var effectivePassword = string.IsNullOrWhiteSpace(password) ? defaultPassword : password.Trim();
        if (string.IsNullOrWhiteSpace(effectivePassword))
        {
            errors.Add("Password 不能为空且未配置默认密码");
        }

        long? phoneNum = null;
        if (!string.IsNullOrWhiteSpace(phoneText))
        {
            // Non-digit characters are dropped first, e.g. "+1 (555) 123-4567" parses as
            // 15551234567. Parsing fails only when no digits remain or the digits exceed the range
            // of long.
            if (!long.TryParse(DigitsOnly(phoneText), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p))
            {
                errors.Add("Phone 格式不正确（需为数字）");
            }
            else
            {
                phoneNum = p;
            }
        }

        Guid? roleId = null;
        if (string.IsNullOrWhiteSpace(roleName))
        {
            errors.Add("Role 不能为空");
        }
        else
        {
            // Lookup uses the compacted lowercase form, so " Store Manager " matches the key
            // "storemanager". The error message shows the trimmed original instead.
            var key = NormalizeRoleKey(roleName);
            if (!roleNameToId.TryGetValue(key, out var rid))
            {
                errors.Add($"未找到角色「{roleName.Trim()}」，请与系统角色名称一致");
            }
            else
            {
                roleId = rid;
            }
        }

        // Tokens are passed on as entered, without being resolved against any location list here.
        var locations = SplitLocationTokens(locationsText);
        if (locations.Count == 0)
        {
            errors.Add("Assigned Locations 不能为空（多个门店可用分号、竖线或换行分隔）");
        }

        if (errors.Count > 0)
        {
            return null!;
        }

        // Status is not validated. A blank or unrecognized value leaves the member enabled.
        var state = ParseBool(statusText, true);

        return new TeamMemberCreateInputVo
        {
            FullName = fullName.Trim(),
            Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            UserName = effectiveUserName,
            Password = effectivePassword,
            Phone = phoneNum,
            RoleId = roleId,
            LocationIds = locations,
            State = state
        };
    }

    /// <summary>
    /// Trims, removes every whitespace character and lowercases invariantly, e.g. "Store  Manager"
    /// becomes "storemanager".
    /// </summary>
    public static string NormalizeRoleKey(string roleName)
    {
        var compact = new string(roleName.Trim().Where(c => !char.IsWhiteSpace(c)).ToArray());
        return compact.ToLowerInvariant();
    }

    /// <summary>
    /// Separators are semicolon, pipe, CR, LF and the full-width comma; an ASCII comma is not one.
    /// CRLF line breaks leave no empty tokens because empty entries are removed.
    /// </summary>
    public static List<string> SplitLocationTokens(string? locationsCell)
    {
        if (string.IsNullOrWhiteSpace(locationsCell))
        {
            return new List<string>();
        }

        return locationsCell
            .Split(new[] { ';', '|', '\n', '\r', '，' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            .ToList();
    }

    private static string DigitsOnly(string s)
    {
        return new string(s.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Tries bool.TryParse first ("true"/"false" in any case), then an integer where non-zero means
    /// true ("2" gives true, "0" gives false), then the fixed yes/no words. Anything else returns
    /// defaultValue.
    /// </summary>
    private static bool ParseBool(string? raw, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        var normalized = raw.Trim();
        if (bool.TryParse(normalized, out var b))
        {
            return b;
        }

        if (int.TryParse(normalized, out var i))
        {
            return i != 0;
        }

        if (string.Equals(normalized, "active", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "是", StringComparison.Ordinal) ||
            string.Equals(normalized, "Y", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "Yes", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(normalized, "inactive", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "否", StringComparison.Ordinal) ||
            string.Equals(normalized, "N", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "No", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return defaultValue;
    }
}
