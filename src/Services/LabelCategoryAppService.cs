/*
 * Provides list, detail, create, update and soft-delete operations for label categories stored
 * through SqlSugar. Create and update share one pipeline: trim and validate the input, normalize
 * the availability type and location list, reject codes or names already used by another live
 * category, write the category row, then rebuild its location rows through
 * SaveCategoryLocationsAsync. Both end by re-reading the record through GetAsync, so callers get
 * the same shape the detail endpoint returns. The list query adds a per-category count of live
 * labels, and deletion is refused while any live label still points at the category.
 */
using System.Linq.Expressions;
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.LabelCategory;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using SqlSugar;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Guids;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

/// <summary>
/// 标签分类（列表/新增/编辑/删除）
/// </summary>
public class LabelCategoryAppService : ApplicationService, ILabelCategoryAppService
{
    /// <summary>
    /// Gives access to the SqlSugar client. Every query and write in this service goes through it.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    /// <summary>
    /// Generates the string ids for new category rows and new category-location rows.
    /// </summary>
    private readonly IGuidGenerator _guidGenerator;

    public LabelCategoryAppService(
        ISqlSugarDbContext dbContext,
        IGuidGenerator guidGenerator)
    {
        _dbContext = dbContext;
        _guidGenerator = guidGenerator;
    }

    /// <summary>
    /// The query keeps only rows that are not soft-deleted. A keyword matches either the code or
    /// the name. Rows sort by OrderNum first, then by the most recent edit time, using the creation
    /// time when the row was never modified. Label counts are then fetched only for the ids on the
    /// current page.
    /// </summary>
    public async Task<PagedResultWithPageDto<LabelCategoryGetListOutputDto>> GetListAsync(LabelCategoryGetListInputVo input)
    {
        var keyword = input.Keyword?.Trim();

        RefAsync<int> total = 0;
        var items = await _dbContext.SqlSugarClient.Queryable<FlLabelCategoryDbEntity>()
            .Where(x => !x.IsDeleted)
            .WhereIF(!string.IsNullOrWhiteSpace(keyword),
                x => x.CategoryCode.Contains(keyword!) || x.CategoryName.Contains(keyword!))
            .OrderBy(x => x.OrderNum)
            .OrderBy(x => x.LastModificationTime == null ? x.CreationTime : x.LastModificationTime, OrderByType.Desc)
            .ToPageListAsync(input.SkipCount, input.MaxResultCount, total);

        // One grouped query covers the whole page, so there is no separate count query per
        // category. When the page is empty the query is skipped entirely.
        var ids = items.Select(x => x.Id).ToList();
        var countMap = new Dictionary<string, long>();
        if (ids.Count > 0)
        {
            var counts = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
                .Where(x => !x.IsDeleted && x.LabelCategoryId != null && ids.Contains(x.LabelCategoryId!))
                .GroupBy(x => x.LabelCategoryId!)
                .Select(x => new { CategoryId = x.LabelCategoryId!, Count = SqlFunc.AggregateCount(x.Id) })
                .ToListAsync();
            // Categories with no live labels have no group and so no entry here. For them,
            // NoOfLabels falls back to 0.
            countMap = counts.ToDictionary(x => x.CategoryId, x => (long)x.Count);
        }

        return BuildPagedResult(
            input.SkipCount,
            input.MaxResultCount,
            total,
            items.Select(x => new LabelCategoryGetListOutputDto
            {
                Id = x.Id,
                CategoryCode = x.CategoryCode,
                CategoryName = x.CategoryName,
                DisplayText = x.DisplayText,
                CategoryPhotoUrl = x.CategoryPhotoUrl,
                State = x.State,
                ButtonAppearance = x.ButtonAppearance,
                AvailabilityType = x.AvailabilityType,
                OrderNum = x.OrderNum,
                NoOfLabels = countMap.TryGetValue(x.Id, out var c) ? c : 0,
                LastEdited = x.LastModificationTime ?? x.CreationTime
            }).ToList());
    }

    /// <summary>
    /// Throws if the id is unknown or the row is soft-deleted. LocationIds is loaded only for
    /// SPECIFIED categories. Stored location ids are cleaned the same way as input: blanks dropped,
    /// values trimmed, duplicates removed.
    /// </summary>
    public async Task<LabelCategoryGetOutputDto> GetAsync(string id)
    {
        var entity = await _dbContext.SqlSugarClient.Queryable<FlLabelCategoryDbEntity>()
            .FirstAsync(x => x.Id == id && !x.IsDeleted);

        if (entity == null)
        {
            throw new UserFriendlyException("标签分类不存在");
        }

        var dto = MapToGetOutput(entity);
        // The comparison ignores case, even though create and update always store the type in
        // upper case.
        if (string.Equals(entity.AvailabilityType, "SPECIFIED", StringComparison.OrdinalIgnoreCase))
        {
            var locationIds = await _dbContext.SqlSugarClient.Queryable<FlLabelCategoryLocationDbEntity>()
                .Where(x => x.CategoryId == entity.Id)
                .Select(x => x.LocationId)
                .ToListAsync();
            dto.LocationIds = (locationIds ?? new List<string?>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!.Trim())
                .Distinct()
                .ToList();
        }

        return dto;
    }

    /// <summary>
    /// Code and name must be non-blank after trimming. A null AvailabilityType defaults to ALL. For
    /// example, " specified " becomes "SPECIFIED", which then needs at least one location id.
    /// </summary>
    public async Task<LabelCategoryGetOutputDto> CreateAsync(LabelCategoryCreateInputVo input)
    {
        var code = input.CategoryCode?.Trim();
        var name = input.CategoryName?.Trim();
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException("分类编码和名称不能为空");
        }

        var displayText = input.DisplayText?.Trim();
        var appearance = CategoryAppearanceStorageHelper.NormalizeButtonAppearanceForStorage(input.ButtonAppearance);
        var availabilityType = (input.AvailabilityType ?? "ALL").Trim().ToUpperInvariant();
        var locationIds = NormalizeLocationIds(input.LocationIds);
        ValidateAvailabilityTypeAndLocations(availabilityType, locationIds);

        // 编码或名称重复
        var exist = await _dbContext.SqlSugarClient.Queryable<FlLabelCategoryDbEntity>()
            .AnyAsync(x => !x.IsDeleted && (x.CategoryCode == code || x.CategoryName == name));
        if (exist)
        {
            throw new UserFriendlyException("分类编码或名称已存在");
        }

        // This timestamp and user id are stamped onto the location rows written below.
        var now = DateTime.Now;
        var currentUserId = CurrentUser?.Id?.ToString();

        var entity = new FlLabelCategoryDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            CategoryCode = code,
            CategoryName = name,
            DisplayText = string.IsNullOrWhiteSpace(displayText) ? null : displayText,
            CategoryPhotoUrl = CategoryAppearanceStorageHelper.NormalizeCategoryPhotoUrlForStorage(input.CategoryPhotoUrl),
            State = input.State,
            ButtonAppearance = appearance,
            AvailabilityType = availabilityType,
            OrderNum = input.OrderNum
        };

        await _dbContext.SqlSugarClient.Insertable(entity).ExecuteCommandAsync();
        await SaveCategoryLocationsAsync(entity.Id, availabilityType, locationIds, currentUserId, now);

        // The result is re-read from the database, so the response reflects what was actually
        // stored, including the normalized location ids.
        return await GetAsync(entity.Id);
    }

    /// <summary>
    /// Follows the same validation and normalization as CreateAsync. The duplicate check excludes
    /// this category's own id, so saving without changing the code or name still succeeds.
    /// </summary>
    public async Task<LabelCategoryGetOutputDto> UpdateAsync(string id, LabelCategoryUpdateInputVo input)
    {
        var entity = await _dbContext.SqlSugarClient.Queryable<FlLabelCategoryDbEntity>()
            .FirstAsync(x => x.Id == id && !x.IsDeleted);

        if (entity == null)
        {
            throw new UserFriendlyException("标签分类不存在");
        }

        var code = input.CategoryCode?.Trim();
        var name = input.CategoryName?.Trim();
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException("分类编码和名称不能为空");
        }

        var displayText = input.DisplayText?.Trim();
        var appearance = CategoryAppearanceStorageHelper.NormalizeButtonAppearanceForStorage(input.ButtonAppearance);
        var availabilityType = (input.AvailabilityType ?? "ALL").Trim().ToUpperInvariant();
        var locationIds = NormalizeLocationIds(input.LocationIds);
        ValidateAvailabilityTypeAndLocations(availabilityType, locationIds);

        var exist = await _dbContext.SqlSugarClient.Queryable<FlLabelCategoryDbEntity>()
            .AnyAsync(x => !x.IsDeleted && x.Id != id && (x.CategoryCode == code || x.CategoryName == name));
        if (exist)
        {
            throw new UserFriendlyException("分类编码或名称已存在");
        }

        entity.CategoryCode = code;
        entity.CategoryName = name;
        entity.DisplayText = string.IsNullOrWhiteSpace(displayText) ? null : displayText;
        entity.CategoryPhotoUrl =
            CategoryAppearanceStorageHelper.NormalizeCategoryPhotoUrlForStorage(input.CategoryPhotoUrl);
        entity.State = input.State;
        entity.ButtonAppearance = appearance;
        entity.AvailabilityType = availabilityType;
        entity.OrderNum = input.OrderNum;
        // These audit values are set here and reused as the creator and timestamp of the rebuilt
        // location rows.
        entity.LastModificationTime = DateTime.Now;
        entity.LastModifierId = CurrentUser?.Id?.ToString();

        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
        await SaveCategoryLocationsAsync(
            entity.Id,
            availabilityType,
            locationIds,
            entity.LastModifierId,
            entity.LastModificationTime ?? DateTime.Now);

        return await GetAsync(id);
    }

    /// <summary>
    /// An id that is missing or already soft-deleted returns without error, so repeated deletes are
    /// harmless. Otherwise the row is only flagged as deleted and stamped with the modifier, not
    /// physically removed.
    /// </summary>
    public async Task DeleteAsync(string id)
    {
        var entity = await _dbContext.SqlSugarClient.Queryable<FlLabelCategoryDbEntity>()
            .FirstAsync(x => x.Id == id && !x.IsDeleted);

        if (entity == null)
        {
            return;
        }

        // 已被标签引用则不允许删除
        var hasLabels = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .AnyAsync(x => !x.IsDeleted && x.LabelCategoryId == id);
        if (hasLabels)
        {
            throw new UserFriendlyException("该标签分类已被标签引用，无法删除");
        }

        entity.IsDeleted = true;
        entity.LastModificationTime = DateTime.Now;
        entity.LastModifierId = CurrentUser?.Id?.ToString();
        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
    }

    /// <summary>
    /// Copies the category columns into the detail DTO. LocationIds is filled separately by
    /// GetAsync.
    /// </summary>
    private static LabelCategoryGetOutputDto MapToGetOutput(FlLabelCategoryDbEntity x)
        => new LabelCategoryGetOutputDto
        {
            Id = x.Id,
            CategoryCode = x.CategoryCode,
            CategoryName = x.CategoryName,
            DisplayText = x.DisplayText,
            CategoryPhotoUrl = x.CategoryPhotoUrl,
            State = x.State,
            ButtonAppearance = x.ButtonAppearance,
            AvailabilityType = x.AvailabilityType,
            OrderNum = x.OrderNum
        };

    /// <summary>
    /// Expects the type already trimmed and upper-cased. Anything other than ALL or SPECIFIED is
    /// rejected, and SPECIFIED with an empty location list is rejected too.
    /// </summary>
    private static void ValidateAvailabilityTypeAndLocations(string availabilityType, List<string> locationIds)
    {
        if (availabilityType != "ALL" && availabilityType != "SPECIFIED")
        {
            throw new UserFriendlyException("门店可用范围不合法（ALL/SPECIFIED）");
        }

        if (availabilityType == "SPECIFIED" && locationIds.Count == 0)
        {
            throw new UserFriendlyException("指定门店范围时必须至少选择一个门店");
        }
    }

    /// <summary>
    /// A null list becomes empty. Blank entries are dropped, values are trimmed, and exact
    /// duplicates are removed. For example, [" A ", "A", "", null] becomes ["A"].
    /// </summary>
    private static List<string> NormalizeLocationIds(List<string>? locationIds)
        => (locationIds ?? new List<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList();

    /// <summary>
    /// All existing location rows for the category are deleted first. Because of that, switching a
    /// category from SPECIFIED to ALL leaves it with no location rows. One new row is then inserted
    /// per location id, but only for SPECIFIED.
    /// </summary>
    private async Task SaveCategoryLocationsAsync(
        string categoryId,
        string availabilityType,
        List<string> locationIds,
        string? currentUserId,
        DateTime now)
    {
        // 先删后插：保证“指定门店”与提交列表一致
        await _dbContext.SqlSugarClient.Deleteable<FlLabelCategoryLocationDbEntity>()
            .Where(x => x.CategoryId == categoryId)
            .ExecuteCommandAsync();

        if (availabilityType != "SPECIFIED" || locationIds.Count == 0)
        {
            return;
        }

        var entities = locationIds.Select(locId => new FlLabelCategoryLocationDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            CategoryId = categoryId,
            LocationId = locId,
            CreationTime = now,
            CreatorId = currentUserId
        }).ToList();

        await _dbContext.SqlSugarClient.Insertable(entities).ExecuteCommandAsync();
    }

    /// <summary>
    /// Turns skip/take paging into page-based fields. A non-positive maxResultCount makes the page
    /// size equal to the returned item count. If that count is also 0, the page index is 1 and the
    /// total page count is 0. For example, total 23 with page size 10 gives Ceiling(2.3) = 3 pages.
    /// </summary>
    private static PagedResultWithPageDto<T> BuildPagedResult<T>(int skipCount, int maxResultCount, int total, List<T> items)
    {
        var pageSize = maxResultCount <= 0 ? items.Count : maxResultCount;
        var pageIndex = pageSize <= 0
            ? 1
            : PagedQueryConvention.PageIndexFromSkipCount(skipCount);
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
