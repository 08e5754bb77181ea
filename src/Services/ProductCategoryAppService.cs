/*
 * Manages product categories stored through SqlSugar: a paged list with keyword, state and a fixed
 * set of sort options, a detail lookup, create, update and soft delete. Create and update follow
 * the same steps. They trim and normalize the input, check the availability type against the
 * location list, and check code and name uniqueness among non-deleted rows. They then write the
 * category, replace its location rows through SaveCategoryLocationsAsync and re-read it through
 * GetAsync. After create or update, only SPECIFIED categories have rows in the location link
 * table. Delete refuses while a non-deleted product still references the category.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.ProductCategory;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using Microsoft.Extensions.Logging;
using SqlSugar;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Guids;
using Volo.Abp.Users;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

/// <summary>
/// 产品类别管理应用服务。
/// 负责 Fl_ProductCategory 的查询、分页、详情、增删改，
/// 以及 Fl_ProductCategoryLocation 的全量替换保存（门店可用范围）。
/// <para>
/// availabilityType=SPECIFIED 时，详情接口回传 locationIds 供前端回填；
/// 其他情况不回填。
/// </para>
/// </summary>
public class ProductCategoryAppService : ApplicationService, IProductCategoryAppService
{
    /// <summary>
    /// Injected SqlSugar context used for every query and write in this service.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    /// <summary>
    /// Supplies ids for categories and location rows, plus the concurrency stamp on create.
    /// </summary>
    private readonly IGuidGenerator _guidGenerator;

    public ProductCategoryAppService(ISqlSugarDbContext dbContext, IGuidGenerator guidGenerator)
    {
        _dbContext = dbContext;
        _guidGenerator = guidGenerator;
    }

    /// <summary>
    /// 分页查询类别列表。
    /// 支持按 keyword 模糊匹配编码/名称/按钮文本、按 state 过滤。
    /// </summary>
    public async Task<PagedResultWithPageDto<ProductCategoryGetListOutputDto>> GetListAsync(ProductCategoryGetListInputVo input)
    {
        // Filled by ToPageListAsync with the count of all matching rows, not just the returned
        // page, and passed on as the total.
        RefAsync<int> total = 0;
        var keyword = input.Keyword?.Trim();

        var query = _dbContext.SqlSugarClient.Queryable<FlProductCategoryDbEntity>()
            .Where(x => !x.IsDeleted)
            .WhereIF(!string.IsNullOrWhiteSpace(keyword), x =>
                x.CategoryCode.Contains(keyword!) ||
                x.CategoryName.Contains(keyword!) ||
                (x.DisplayText != null && x.DisplayText.Contains(keyword!)))
            .WhereIF(input.State.HasValue, x => x.State == input.State);

        // Only four exact strings are honoured, compared case-insensitively after trimming:
        // "orderNum DESC" matches, but "OrderNum  desc" with two spaces falls back to the default
        // order by OrderNum then CreationTime, both descending.
        if (!string.IsNullOrWhiteSpace(input.Sorting))
        {
            var sorting = input.Sorting.Trim();
            if (sorting.Equals("OrderNum desc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderByDescending(x => x.OrderNum);
            }
            else if (sorting.Equals("OrderNum asc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderBy(x => x.OrderNum);
            }
            else if (sorting.Equals("CreationTime desc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderByDescending(x => x.CreationTime);
            }
            else if (sorting.Equals("CreationTime asc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderBy(x => x.CreationTime);
            }
            else
            {
                query = query.OrderByDescending(x => x.OrderNum).OrderByDescending(x => x.CreationTime);
            }
        }
        else
        {
            query = query.OrderByDescending(x => x.OrderNum).OrderByDescending(x => x.CreationTime);
        }

        // SkipCount and MaxResultCount go straight through as the paging arguments of the SqlSugar
        // call.
        var entities = await query.ToPageListAsync(input.SkipCount, input.MaxResultCount, total);

        // LastEdited falls back to CreationTime for a category that has never been modified.
        var items = entities.Select(x => new ProductCategoryGetListOutputDto
        {
            Id = x.Id,
            CategoryCode = x.CategoryCode,
            CategoryName = x.CategoryName,
            DisplayText = x.DisplayText,
            CategoryPhotoUrl = x.CategoryPhotoUrl,
            ButtonAppearance = x.ButtonAppearance,
            State = x.State,
            AvailabilityType = x.AvailabilityType,
            OrderNum = x.OrderNum,
            LastEdited = x.LastModificationTime ?? x.CreationTime
        }).ToList();

        return BuildPagedResult(input.SkipCount, input.MaxResultCount, total, items);
    }

    /// <summary>
    /// 获取类别详情。SPECIFIED 时从关联表回填 locationIds。
    /// </summary>
    public async Task<ProductCategoryGetOutputDto> GetAsync(string id)
    {
        // Soft-deleted categories are treated as missing here, so the lookup throws for them.
        var entity = await _dbContext.SqlSugarClient.Queryable<FlProductCategoryDbEntity>()
            .FirstAsync(x => x.Id == id && !x.IsDeleted);
        if (entity == null)
        {
            throw new UserFriendlyException("类别不存在", logLevel: LogLevel.Warning);
        }

        var dto = MapToGetOutput(entity);
        // The AvailabilityType comparison ignores case. Any other value leaves LocationIds unset
        // in the returned DTO.
        if (string.Equals(entity.AvailabilityType, "SPECIFIED", StringComparison.OrdinalIgnoreCase))
        {
            var locationIds = await _dbContext.SqlSugarClient
                .Queryable<FlProductCategoryLocationDbEntity>()
                .Where(x => x.CategoryId == entity.Id)
                .Select(x => x.LocationId)
                .ToListAsync();
            // Stored ids are trimmed, filtered and deduplicated again on read, the same way
            // NormalizeLocationIds treats input.
            dto.LocationIds = locationIds?
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct()
                .ToList()
                ?? new List<string>();
        }

        return dto;
    }

    /// <summary>
    /// 新增类别。
    /// <list type="bullet">
    ///   <item>编码/名称唯一性校验。</item>
    ///   <item>AvailabilityType 仅允许 ALL/SPECIFIED。</item>
    ///   <item>SPECIFIED 且 locationIds 为空时抛出友好异常。</item>
    ///   <item>ALL 时清空旧关联，SPECIFIED 时全量写入 Fl_ProductCategoryLocation。</item>
    /// </list>
    /// </summary>
    public async Task<ProductCategoryGetOutputDto> CreateAsync(ProductCategoryCreateInputVo input)
    {
        // A code or name that is null, empty or only whitespace is rejected before any database
        // access.
        var code = input.CategoryCode?.Trim();
        var name = input.CategoryName?.Trim();
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException("类别编码和名称不能为空", logLevel: LogLevel.Warning);
        }

        // A blank display text is stored as null rather than as an empty string.
        var displayText = input.DisplayText?.Trim();
        var appearance = CategoryAppearanceStorageHelper.NormalizeButtonAppearanceForStorage(input.ButtonAppearance);
        // A missing type defaults to ALL. Upper-casing here lets " specified " pass validation as
        // SPECIFIED and be stored in that form.
        var availabilityType = (input.AvailabilityType ?? "ALL").Trim().ToUpperInvariant();
        // For example, [" a ", "a", "", null] becomes ["a"].
        var locationIds = NormalizeLocationIds(input.LocationIds);
        ValidateAvailabilityTypeAndLocations(availabilityType, locationIds);

        // One query covers both fields: a clash on either code or name rejects the request.
        // Soft-deleted rows do not block reuse of a code or name.
        var exist = await _dbContext.SqlSugarClient.Queryable<FlProductCategoryDbEntity>()
            .AnyAsync(x => !x.IsDeleted && (x.CategoryCode == code || x.CategoryName == name));
        if (exist)
        {
            throw new UserFriendlyException("类别编码或名称已存在", logLevel: LogLevel.Warning);
        }

        // One local timestamp is shared by the category row and every location row written for it.
        var now = DateTime.Now;
        var currentUserId = CurrentUser?.Id?.ToString();
        var entity = new FlProductCategoryDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            IsDeleted = false,
            CreationTime = now,
            CreatorId = currentUserId,
            LastModifierId = currentUserId,
            LastModificationTime = now,
            ConcurrencyStamp = _guidGenerator.Create().ToString("N"),
            CategoryCode = code,
            CategoryName = name,
            DisplayText = string.IsNullOrWhiteSpace(displayText) ? null : displayText,
            CategoryPhotoUrl = CategoryAppearanceStorageHelper.NormalizeCategoryPhotoUrlForStorage(input.CategoryPhotoUrl),
            ButtonAppearance = appearance,
            State = input.State,
            AvailabilityType = availabilityType,
            OrderNum = input.OrderNum
        };

        // The category is inserted before its location rows. The final GetAsync returns the
        // stored, normalized state, including LocationIds for SPECIFIED.
        await _dbContext.SqlSugarClient.Insertable(entity).ExecuteCommandAsync();
        await SaveCategoryLocationsAsync(entity.Id, availabilityType, locationIds, currentUserId, now);

        return await GetAsync(entity.Id);
    }

    /// <summary>
    /// 更新类别。规则同 <see cref="CreateAsync"/>，并全量覆盖关联表。
    /// </summary>
    public async Task<ProductCategoryGetOutputDto> UpdateAsync(string id, ProductCategoryUpdateInputVo input)
    {
        // The category must exist and not be deleted before the input is even validated.
        var entity = await _dbContext.SqlSugarClient.Queryable<FlProductCategoryDbEntity>()
            .FirstAsync(x => x.Id == id && !x.IsDeleted);
        if (entity == null)
        {
            throw new UserFriendlyException("类别不存在", logLevel: LogLevel.Warning);
        }

        var code = input.CategoryCode?.Trim();
        var name = input.CategoryName?.Trim();
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException("类别编码和名称不能为空", logLevel: LogLevel.Warning);
        }

        var displayText = input.DisplayText?.Trim();
        var appearance = CategoryAppearanceStorageHelper.NormalizeButtonAppearanceForStorage(input.ButtonAppearance);
        var availabilityType = (input.AvailabilityType ?? "ALL").Trim().ToUpperInvariant();
        var locationIds = NormalizeLocationIds(input.LocationIds);
        ValidateAvailabilityTypeAndLocations(availabilityType, locationIds);

        // Excluding the category's own id lets an update keep its current code and name.
        var exist = await _dbContext.SqlSugarClient.Queryable<FlProductCategoryDbEntity>()
            .AnyAsync(x => !x.IsDeleted && x.Id != id && (x.CategoryCode == code || x.CategoryName == name));
        if (exist)
        {
            throw new UserFriendlyException("类别编码或名称已存在", logLevel: LogLevel.Warning);
        }

        entity.CategoryCode = code;
        entity.CategoryName = name;
        entity.DisplayText = string.IsNullOrWhiteSpace(displayText) ? null : displayText;
        entity.CategoryPhotoUrl = CategoryAppearanceStorageHelper.NormalizeCategoryPhotoUrlForStorage(input.CategoryPhotoUrl);
        entity.ButtonAppearance = appearance;
        entity.State = input.State;
        entity.AvailabilityType = availabilityType;
        entity.OrderNum = input.OrderNum;
        // The modification time set here is also passed on below as the creation time of the new
        // location rows.
        entity.LastModificationTime = DateTime.Now;
        entity.LastModifierId = CurrentUser?.Id?.ToString();

        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
        // Location rows are always replaced, so switching from SPECIFIED to ALL leaves no rows
        // behind.
        await SaveCategoryLocationsAsync(entity.Id, availabilityType, locationIds, entity.LastModifierId, entity.LastModificationTime ?? DateTime.Now);
        return await GetAsync(id);
    }

    /// <summary>
    /// 逻辑删除类别。若存在未删除产品引用，抛出友好异常。
    /// </summary>
    public async Task DeleteAsync(string id)
    {
        // A missing or already deleted id returns silently, so repeating a delete does not fail.
        var entity = await _dbContext.SqlSugarClient.Queryable<FlProductCategoryDbEntity>()
            .FirstAsync(x => x.Id == id && !x.IsDeleted);
        if (entity == null)
        {
            return;
        }

        // Only non-deleted products block the delete. Products that are already soft-deleted may
        // still point at the category.
        var used = await _dbContext.SqlSugarClient.Queryable<FlProductDbEntity>()
            .AnyAsync(x => !x.IsDeleted && x.CategoryId == id);
        if (used)
        {
            throw new UserFriendlyException("该类别已被产品引用，无法删除", logLevel: LogLevel.Warning);
        }

        // Soft delete only: the row stays, and its location rows in the link table are not touched
        // here.
        entity.IsDeleted = true;
        entity.LastModificationTime = DateTime.Now;
        entity.LastModifierId = CurrentUser?.Id?.ToString();
        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
    }

    /// <summary>
    /// Leaves LocationIds and LastEdited unset. GetAsync fills LocationIds only for SPECIFIED.
    /// </summary>
    private static ProductCategoryGetOutputDto MapToGetOutput(FlProductCategoryDbEntity x)
    {
        return new ProductCategoryGetOutputDto
        {
            Id = x.Id,
            CategoryCode = x.CategoryCode,
            CategoryName = x.CategoryName,
            DisplayText = x.DisplayText,
            CategoryPhotoUrl = x.CategoryPhotoUrl,
            ButtonAppearance = x.ButtonAppearance,
            State = x.State,
            AvailabilityType = x.AvailabilityType,
            OrderNum = x.OrderNum
        };
    }

    private static void ValidateAvailabilityTypeAndLocations(string availabilityType, List<string> locationIds)
    {
        // The comparison is exact and case-sensitive, so callers pass a value they have already
        // trimmed and upper-cased.
        if (availabilityType != "ALL"
            && availabilityType != "SPECIFIED")
        {
            throw new UserFriendlyException("门店可用范围不合法（ALL/SPECIFIED）", logLevel: LogLevel.Warning);
        }

        // SPECIFIED 必须至少带一个门店，否则视为无效入参。
        if (availabilityType == "SPECIFIED" && locationIds.Count == 0)
        {
            throw new UserFriendlyException("指定门店范围时必须至少选择一个门店", logLevel: LogLevel.Warning);
        }
    }

    /// <summary>
    /// Distinct uses ordinal string equality, so "A" and "a" both survive as separate ids.
    /// </summary>
    private static List<string> NormalizeLocationIds(List<string>? locationIds)
    {
        return locationIds?
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList()
            ?? new List<string>();
    }

    /// <summary>
    /// 将类别的门店可用范围关联表全量替换为指定集合。
    /// 先清空旧记录；SPECIFIED 时再写入新记录。
    /// </summary>
    private async Task SaveCategoryLocationsAsync(
        string categoryId,
        string availabilityType,
        List<string> locationIds,
        string? currentUserId,
        DateTime now)
    {
        // Every existing link row for the category is removed first, whatever the new type, so the
        // save fully replaces the old set.
        await _dbContext.SqlSugarClient.Deleteable<FlProductCategoryLocationDbEntity>()
            .Where(x => x.CategoryId == categoryId)
            .ExecuteCommandAsync();

        if (availabilityType != "SPECIFIED")
        {
            return;
        }

        if (locationIds.Count == 0)
        {
            // 防御性兜底：SPECIFIED 但无门店时保持关联表已被清空即可。
            return;
        }

        // Each normalized id gets one new row with its own generated id, stamped with the caller's
        // user and time.
        var rows = locationIds
            .Select(locId => new FlProductCategoryLocationDbEntity
            {
                Id = _guidGenerator.Create().ToString(),
                CategoryId = categoryId,
                LocationId = locId,
                CreationTime = now,
                CreatorId = currentUserId
            })
            .ToList();

        // All rows go in as one batch insert.
        await _dbContext.SqlSugarClient.Insertable(rows).ExecuteCommandAsync();
    }

    private static PagedResultWithPageDto<T> BuildPagedResult<T>(int skipCount, int maxResultCount, int total, List<T> items)
    {
        // A pageSize of 0 or less falls back to the number of items returned. For example, skip
        // 3, size 10 and total 25 gives page 3 of 3. If the size is 0 or less and no items come
        // back, pageSize is 0, so the page is 1 and total pages are 0. This avoids dividing by
        // zero.
        var pageSize = maxResultCount <= 0 ? items.Count : maxResultCount;
        // pageSize reaches zero only when maxResultCount is zero or less and the item list is
        // empty. For example, maxResultCount 0 with 4 items and a total of 9 gives pageSize 4 and
        // 3 total pages.
        var pageIndex = pageSize <= 0 ? 1 : PagedQueryConvention.PageIndexFromSkipCount(skipCount);
        var totalPages = pageSize <= 0 ? 0 : (int)Math.Ceiling(total / (double)pageSize);

        return new PagedResultWithPageDto<T>
        {
            PageIndex = pageIndex,
            PageSize = pageSize,
            TotalCount = total,
            TotalPages = totalPages,
            Items = items
        };
    }
}
