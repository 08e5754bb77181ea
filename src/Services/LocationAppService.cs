/*
 * Manages store locations: a paged, sortable list, plus create, update and soft delete, Excel
 * template download, export, batch import and bulk update. The list and the export build the same
 * filtered query. Each uses a client sort string only when it matches the identifier pattern, and
 * otherwise orders by newest creation time. Batch import and bulk update call CreateAsync and
 * UpdateAsync once per row, so every row gets the same trimming, required-field and lookup checks
 * as a single call. A UserFriendlyException on one row is recorded and the remaining rows still
 * run. Limits for upload size, row count and bulk items come from FoodLabelingBatchImportOptions.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.Location;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Options;
using FoodLabeling.Domain.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

/// <summary>
/// 门店（Location）服务
/// </summary>
public partial class LocationAppService : ApplicationService, ILocationAppService
{
    /// <summary>
    /// Pattern for the raw sort string handed to OrderBy(string): one or more comma-separated names
    /// of letters, digits, underscores and dots, each optionally followed by asc or desc,
    /// case-insensitive. For example "LocationName desc, City" matches, while "Name; x" or "Name
    /// desc desc" does not, and a non-matching string falls back to the default order.
    /// </summary>
    private static readonly Regex SafeSortingRegex = new Regex(
        @"^\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(asc|desc))?(\s*,\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(asc|desc))?)*\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly ISqlSugarRepository<LocationAggregateRoot, Guid> _locationRepository;
    /// <summary>
    /// Read through IOptionsSnapshot, so the values are resolved per request scope rather than once
    /// at startup.
    /// </summary>
    private readonly IOptionsSnapshot<FoodLabelingBatchImportOptions> _batchImportOptions;

    public LocationAppService(
        ISqlSugarRepository<LocationAggregateRoot, Guid> locationRepository,
        IOptionsSnapshot<FoodLabelingBatchImportOptions> batchImportOptions)
    {
        _locationRepository = locationRepository;
        _batchImportOptions = batchImportOptions;
    }

    /// <summary>
    /// 获取门店列表
    /// </summary>
    public async Task<PagedResultWithPageDto<LocationGetListOutputDto>> GetListAsync([FromQuery] LocationGetListInputVo input)
    {
        // ToPageListAsync fills this with the count of all matching rows, not only the rows on the
        // current page.
        RefAsync<int> total = 0;

        var query = BuildFilteredQuery(input);

        if (!string.IsNullOrWhiteSpace(input.Sorting) && IsSafeSorting(input.Sorting))
        {
            query = query.OrderBy(input.Sorting);
        }
        else
        {
            query = query.OrderBy(x => x.CreationTime, OrderByType.Desc);
        }

        var entities = await query.ToPageListAsync(input.SkipCount, input.MaxResultCount, total);
        var list = entities.Select(ToListDto).ToList();

        // A non-positive MaxResultCount falls back to the number of rows returned. If that is also
        // zero, the page index is 1 and TotalPages is 0, which avoids a division by zero. For
        // example, 45 matches with a page size of 20 give Ceiling(2.25) = 3 pages.
        var pageSize = input.MaxResultCount <= 0 ? list.Count : input.MaxResultCount;
        var pageIndex = pageSize <= 0 ? 1 : PagedQueryConvention.PageIndexFromSkipCount(input.SkipCount);
        var totalPages = pageSize <= 0 ? 0 : (int)Math.Ceiling(total.Value / (double)pageSize);
        return new PagedResultWithPageDto<LocationGetListOutputDto>
        {
            PageIndex = pageIndex,
            PageSize = pageSize,
            TotalCount = total.Value,
            TotalPages = totalPages,
            Items = list
        };
    }

    /// <summary>
    /// 创建门店
    /// </summary>
    public async Task<LocationGetListOutputDto> CreateAsync([FromBody] LocationCreateInputVo input)
    {
        // Code and name are trimmed before the empty check and the uniqueness lookup, so "  A1 "
        // is stored and compared as "A1".
        var locationCode = input.LocationCode?.Trim();
        if (string.IsNullOrWhiteSpace(locationCode))
        {
            throw new UserFriendlyException("Location ID不能为空");
        }

        var locationName = input.LocationName?.Trim();
        if (string.IsNullOrWhiteSpace(locationName))
        {
            throw new UserFriendlyException("Location Name不能为空");
        }

        // Rejects a code that already exists. Batch import turns this exception into a per-row
        // error instead of stopping.
        var exists = await _locationRepository.IsAnyAsync(x => x.LocationCode == locationCode);
        if (exists)
        {
            throw new UserFriendlyException("Location ID已存在");
        }

        // Optional text fields are trimmed but stay null when not supplied, and the id comes from
        // ABP's GuidGenerator.
        var entity = new LocationAggregateRoot(GuidGenerator.Create())
        {
            Partner = input.Partner?.Trim(),
            GroupName = input.GroupName?.Trim(),
            LocationCode = locationCode,
            LocationName = locationName,
            Street = input.Street?.Trim(),
            City = input.City?.Trim(),
            StateCode = input.StateCode?.Trim(),
            Country = input.Country?.Trim(),
            ZipCode = input.ZipCode?.Trim(),
            Phone = input.Phone?.Trim(),
            Email = input.Email?.Trim(),
            Latitude = input.Latitude,
            Longitude = input.Longitude,
            State = input.State
        };

        await _locationRepository.InsertAsync(entity);
        return ToListDto(entity);
    }

    /// <summary>
    /// 修改门店
    /// </summary>
    public async Task<LocationGetListOutputDto> UpdateAsync(Guid id, [FromBody] LocationUpdateInputVo input)
    {
        // Only rows not flagged IsDeleted can be edited, so a soft-deleted location is reported as
        // missing.
        var entity = await _locationRepository.GetSingleAsync(x => x.Id == id && x.IsDeleted == false);
        if (entity == null)
        {
            throw new UserFriendlyException("门店不存在");
        }

        var locationName = input.LocationName?.Trim();
        if (string.IsNullOrWhiteSpace(locationName))
        {
            throw new UserFriendlyException("Location Name不能为空");
        }

        // LocationCode is never changed here. Every other field is overwritten with the input as
        // given, so an omitted optional field becomes null rather than keeping its old value.
        entity.Partner = input.Partner?.Trim();
        entity.GroupName = input.GroupName?.Trim();
        entity.LocationName = locationName;
        entity.Street = input.Street?.Trim();
        entity.City = input.City?.Trim();
        entity.StateCode = input.StateCode?.Trim();
        entity.Country = input.Country?.Trim();
        entity.ZipCode = input.ZipCode?.Trim();
        entity.Phone = input.Phone?.Trim();
        entity.Email = input.Email?.Trim();
        entity.Latitude = input.Latitude;
        entity.Longitude = input.Longitude;
        entity.State = input.State;

        await _locationRepository.UpdateAsync(entity);
        return ToListDto(entity);
    }

    /// <summary>
    /// 删除门店
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        var entity = await _locationRepository.GetSingleAsync(x => x.Id == id && x.IsDeleted == false);
        if (entity == null)
        {
            throw new UserFriendlyException("门店不存在");
        }

        // Soft delete: the row stays in the table with the flag set, and deleting the same id
        // again throws the not-found error.
        entity.IsDeleted = true;
        await _locationRepository.UpdateAsync(entity);
    }

    /// <summary>
    /// 下载门店批量导入 Excel 模板（不写入数据库）。
    /// 文件路径来自配置 FoodLabeling:BatchImport:TemplateDirectory（生产环境请设绝对路径）。
    /// </summary>
    public Task<IActionResult> DownloadLocationImportTemplateAsync()
    {
        // The directory and the file name must both be configured, and the combined path must
        // exist at call time; otherwise a UserFriendlyException reports which part is missing.
        var opt = _batchImportOptions.Value;
        var dir = opt.TemplateDirectory?.Trim();
        if (string.IsNullOrWhiteSpace(dir))
        {
            throw new UserFriendlyException("未配置批量导入模板目录 FoodLabeling:BatchImport:TemplateDirectory");
        }

        var fileName = opt.LocationTemplateFileName?.Trim();
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new UserFriendlyException("未配置模板文件名 FoodLabeling:BatchImport:LocationTemplateFileName");
        }

        var fullPath = Path.Combine(dir, fileName);
        if (!File.Exists(fullPath))
        {
            throw new UserFriendlyException($"模板文件不存在：{fullPath}");
        }

        const string contentType =
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        // 控制器外无法用 Controller.File(path)，需 FileStreamResult；否则会落到 ObjectResult 序列化，前端 blob 误判为错误。
        var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // FileShare.Read lets several downloads open the template at once. FileStreamResult
        // disposes the stream after writing the response, so no using block is needed. Nothing is
        // awaited, hence Task.FromResult.
        IActionResult action = new FileStreamResult(stream, contentType)
        {
            FileDownloadName = fileName
        };
        return Task.FromResult(action);
    }

    /// <summary>
    /// 导出门店为 Excel；支持与分页列表相同的查询条件与排序（pageIndex/pageSize 会被忽略，导出全部匹配行）。
    /// </summary>
    public async Task<IActionResult> ExportLocationsExcelAsync([FromQuery] LocationGetListInputVo input)
    {
        // Only the sort and filter fields are copied, so paging values are dropped and ToListAsync
        // below reads every matching row.
        var queryInput = new LocationGetListInputVo
        {
            Sorting = input.Sorting,
            Keyword = input.Keyword,
            Partner = input.Partner,
            GroupName = input.GroupName,
            State = input.State
        };

        var query = BuildFilteredQuery(queryInput);

        if (!string.IsNullOrWhiteSpace(queryInput.Sorting) && IsSafeSorting(queryInput.Sorting))
        {
            query = query.OrderBy(queryInput.Sorting);
        }
        else
        {
            query = query.OrderBy(x => x.CreationTime, OrderByType.Desc);
        }

        var entities = await query.ToListAsync();
        var list = entities.Select(ToListDto).ToList();
        var stream = LocationBatchExcelHelper.BuildExportWorkbook(list);
        // The download name carries the ABP clock time to the second in yyyyMMdd-HHmmss form, so
        // repeated exports get distinct names.
        var fileName = $"locations-export-{Clock.Now:yyyyMMdd-HHmmss}.xlsx";
        const string contentType =
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        return new FileStreamResult(stream, contentType)
        {
            FileDownloadName = fileName
        };
    }

    /// <summary>
    /// 从 Excel 批量导入门店；逐行调用现有创建逻辑（非事务：部分成功部分失败时已成功行仍保留）。
    /// </summary>
    public async Task<LocationBatchImportResultDto> ImportLocationsBatchAsync([FromForm] LocationBatchImportInputVo input)
    {
        // Checks run before the workbook is opened: first a missing or empty upload, then the
        // configured byte limit, then the extension. The extension is lower-cased first, so .XLSX
        // also passes.
        if (input?.File == null || input.File.Length == 0)
        {
            throw new UserFriendlyException("请上传 Excel 文件（form 字段名：file）");
        }

        var opt = _batchImportOptions.Value;
        if (input.File.Length > opt.MaxUploadBytes)
        {
            // Integer division rounds the shown limit down, so 10485760 bytes shows as 10 MB and
            // 1572864 bytes shows as 1 MB.
            throw new UserFriendlyException($"文件过大，最大允许 {opt.MaxUploadBytes / 1024 / 1024} MB");
        }

        var ext = Path.GetExtension(input.File.FileName)?.ToLowerInvariant();
        if (ext != ".xlsx")
        {
            throw new UserFriendlyException("仅支持 .xlsx 格式的 Excel 文件");
        }

        await using var uploadStream = input.File.OpenReadStream();
        // A non-positive MaxImportRows falls back to 5000. The helper returns parsed rows paired
        // with a row number and reports rows it could not read through parseErrors.
        var parsed = LocationBatchExcelHelper.ParseImportWorkbook(
            uploadStream,
            opt.MaxImportRows <= 0 ? 5000 : opt.MaxImportRows,
            out var parseErrors);

        var result = new LocationBatchImportResultDto();
        // When nothing parsed but errors exist, no insert is attempted and only the parse errors
        // are returned. When both are empty, the loop below does nothing and zero counts come
        // back.
        if (parsed.Count == 0 && parseErrors.Count > 0)
        {
            result.Errors = parseErrors;
            result.FailCount = parseErrors.Count;
            return result;
        }

        // Rows are inserted one at a time with no shared transaction, so rows saved before a
        // failure stay saved. Only UserFriendlyException is caught, so any other exception stops
        // the loop after the earlier rows are already written.
        foreach (var (rowNum, vo) in parsed)
        {
            try
            {
                await CreateAsync(vo);
                result.SuccessCount++;
            }
            catch (UserFriendlyException ex)
            {
                result.FailCount++;
                result.Errors.Add(new LocationBatchImportErrorDto
                {
                    RowNumber = rowNum,
                    LocationCode = vo.LocationCode,
                    Message = ex.Message
                });
            }
        }

        // Parse errors are added to the fail count and placed ahead of the per-row creation errors
        // in the returned list.
        result.FailCount += parseErrors.Count;
        result.Errors.InsertRange(0, parseErrors);

        return result;
    }

    /// <summary>
    /// 批量编辑：将可保存行按 id 与单条修改一致写回；为 null 或 id 为空 GUID 的行会被跳过。
    /// </summary>
    public async Task<LocationBulkUpdateResultDto> UpdateLocationsBulkAsync([FromBody] LocationBulkUpdateInputVo input)
    {
        // Rejects an empty request and more items than MaxBulkUpdateItems (500 when the option is
        // zero or negative). It also rejects a request whose items are all null or carry
        // Guid.Empty.
        if (input?.Items == null || input.Items.Count == 0)
        {
            throw new UserFriendlyException("请至少提交一条编辑数据（items 不能为空）");
        }

        var opt = _batchImportOptions.Value;
        var maxItems = opt.MaxBulkUpdateItems <= 0 ? 500 : opt.MaxBulkUpdateItems;
        if (input.Items.Count > maxItems)
        {
            throw new UserFriendlyException($"单次批量编辑最多允许 {maxItems} 条，请分批提交");
        }

        if (input.Items.Count(x => x != null && x.Id != Guid.Empty) == 0)
        {
            throw new UserFriendlyException("没有有效的门店 Id（请为待保存行填写 id，空行请使用 id 为空 GUID 或从列表中移除）");
        }

        var result = new LocationBulkUpdateResultDto();
        // RowNumber is the 1-based position in the submitted list, skipped items included, so for
        // items [null, A] a failure on A is reported as row 2. Not-found and empty-name errors are
        // collected per item, while other exceptions abort the remaining items.
        for (var i = 0; i < input.Items.Count; i++)
        {
            var item = input.Items[i];
            if (item == null || item.Id == Guid.Empty)
            {
                continue;
            }

            try
            {
                await UpdateAsync(item.Id, item);
                result.SuccessCount++;
            }
            catch (UserFriendlyException ex)
            {
                result.FailCount++;
                result.Errors.Add(new LocationBulkUpdateErrorDto
                {
                    RowNumber = i + 1,
                    Id = item.Id,
                    Message = ex.Message
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Shared by the list and the export before a client sort string reaches SqlSugar.
    /// </summary>
    private static bool IsSafeSorting(string sorting)
    {
        return SafeSortingRegex.IsMatch(sorting);
    }

    /// <summary>
    /// Field-for-field mapping used for list, export, create and update results.
    /// </summary>
    private static LocationGetListOutputDto ToListDto(LocationAggregateRoot x)
    {
        return new LocationGetListOutputDto
        {
            Id = x.Id,
            Partner = x.Partner,
            GroupName = x.GroupName,
            LocationCode = x.LocationCode,
            LocationName = x.LocationName,
            Street = x.Street,
            City = x.City,
            StateCode = x.StateCode,
            Country = x.Country,
            ZipCode = x.ZipCode,
            Phone = x.Phone,
            Email = x.Email,
            Latitude = x.Latitude,
            Longitude = x.Longitude,
            State = x.State
        };
    }
}
