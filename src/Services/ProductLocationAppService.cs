/*
 * Maintains which products are linked to each store location, stored as link rows keyed by the
 * location id string. The list query joins link rows to non-deleted products, pages and sorts
 * them, then fills in location code and name with a second query against the location table keyed
 * by Guid. GetAsync returns every linked product for one location. CreateAsync adds only missing
 * links, UpdateAsync replaces a location's whole set, and DeleteAsync removes it. Create and
 * Update validate the location and products first and finish by calling GetAsync, so callers
 * always receive the stored state.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.ProductLocation;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using FoodLabeling.Domain.Entities;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SqlSugar;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Guids;
using Volo.Abp.Uow;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

/// <summary>
/// 门店-产品关系（仅维护门店关联的产品）
/// </summary>
public class ProductLocationAppService : ApplicationService, IProductLocationAppService
{
    /// <summary>
    /// Each comma-separated sort segment must be an identifier, optionally qualified by one dotted
    /// member, optionally followed by asc or desc. For example "p.ProductName desc" matches, while
    /// "ProductName;x" or "a.b.c" does not. The check matters because the sort text is handed to
    /// OrderBy as a raw string.
    /// </summary>
    private static readonly Regex SortingSegmentRegex = new(
        @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?(\s+(asc|desc))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly ISqlSugarDbContext _dbContext;
    private readonly IGuidGenerator _guidGenerator;

    public ProductLocationAppService(ISqlSugarDbContext dbContext, IGuidGenerator guidGenerator)
    {
        _dbContext = dbContext;
        _guidGenerator = guidGenerator;
    }

    /// <summary>
    /// Filters, sorts and pages the joined rows with LocationCode and LocationName left null, then
    /// fills both from one batched location lookup for the page's distinct location ids.
    /// </summary>
    public async Task<PagedResultWithPageDto<ProductLocationGetListOutputDto>> GetListAsync(ProductLocationGetListInputVo input)
    {
        // ToPageListAsync fills this with the count of matching rows across all pages, not just
        // the returned page.
        RefAsync<int> total = 0;

        // Both filters are trimmed, and a null or blank value means that filter is not applied.
        var locationId = input.LocationId?.Trim();
        var productId = input.ProductId?.Trim();

        // This is an inner join, so links whose product row is missing or soft-deleted never
        // appear in the list or in the total.
        var q = _dbContext.SqlSugarClient.Queryable<FlLocationProductDbEntity, FlProductDbEntity>((lp, p) => lp.ProductId == p.Id)
            .Where((lp, p) => p.IsDeleted == false);

        if (!string.IsNullOrWhiteSpace(locationId))
        {
            q = q.Where((lp, p) => lp.LocationId == locationId);
        }
        if (!string.IsNullOrWhiteSpace(productId))
        {
            q = q.Where((lp, p) => lp.ProductId == productId);
        }

        // Validation runs before the string reaches OrderBy, and an invalid value stops the
        // request with a warning-level user error.
        if (!string.IsNullOrWhiteSpace(input.Sorting) && !IsValidSorting(input.Sorting))
        {
            throw new UserFriendlyException("排序参数格式不正确", null, null, null, LogLevel.Warning);
        }

        // With no sort given, rows are ordered by product name, ascending.
        q = string.IsNullOrWhiteSpace(input.Sorting)
            ? q.OrderBy((lp, p) => p.ProductName, OrderByType.Asc)
            : q.OrderBy(input.Sorting);

        var entities = await q.Select((lp, p) => new ProductLocationGetListOutputDto
            {
                Id = lp.Id,
                LocationId = lp.LocationId,
                // LocationCode/LocationName 将在后续步骤统一回填（避免写两段队列逻辑）
                LocationCode = null,
                LocationName = null,
                ProductId = p.Id,
                ProductCode = p.ProductCode,
                ProductName = p.ProductName,
                ProductImageUrl = p.ProductImageUrl
            })
            .ToPageListAsync(input.SkipCount, input.MaxResultCount, total);

        // 门店名称不存储，需用 LocationId 查门店表回填 LocationCode/LocationName
        var locationIdList = entities
            .Select(x => x.LocationId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .ToList();

        // Only ids that parse as a Guid are looked up, so any other location id keeps a null code
        // and name in the output.
        var locationGuidList = locationIdList
            .Where(x => Guid.TryParse(x, out _))
            .Select(Guid.Parse)
            .Distinct()
            .ToList();

        // This stays empty when no id parses, which skips the location query entirely.
        var locationMap = new Dictionary<Guid, LocationAggregateRoot>();
        if (locationGuidList.Count > 0)
        {
            var locationRows = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
                .Where(x => x.IsDeleted == false)
                .Where(x => locationGuidList.Contains(x.Id))
                .ToListAsync();

            locationMap = locationRows.ToDictionary(x => x.Id, x => x);
        }

        var result = entities.Select(x =>
        {
            string? locationCode = null;
            string? locationName = null;

            // The location name falls back to the code when the name is null, and soft-deleted
            // locations are absent from the map, so they yield nulls.
            if (Guid.TryParse(x.LocationId, out var gid) && locationMap.TryGetValue(gid, out var loc))
            {
                locationCode = loc.LocationCode;
                locationName = loc.LocationName ?? loc.LocationCode;
            }

            return new ProductLocationGetListOutputDto
            {
                Id = x.Id,
                LocationId = x.LocationId,
                LocationCode = locationCode,
                LocationName = locationName,
                ProductId = x.ProductId,
                ProductCode = x.ProductCode,
                ProductName = x.ProductName,
                ProductImageUrl = x.ProductImageUrl
            };
        }).ToList();

        // The page metadata is built from the same skip and size the query used, plus the total
        // counted before paging.
        return BuildPagedResult(input.SkipCount, input.MaxResultCount, total, result);
    }

    /// <summary>
    /// The id here is a location id, not a link row id, and the result lists every non-deleted
    /// product linked to it, without paging.
    /// </summary>
    public async Task<ProductLocationGetOutputDto> GetAsync(string id)
    {
        var locationId = id?.Trim();
        if (string.IsNullOrWhiteSpace(locationId))
        {
            throw new UserFriendlyException("门店Id不能为空", null, null, null, LogLevel.Warning);
        }

        // 过滤已删除产品（按门店维度返回产品列表）
        var list = await _dbContext.SqlSugarClient.Queryable<FlLocationProductDbEntity, FlProductDbEntity>((lp, p) => lp.ProductId == p.Id)
            .Where((lp, p) => lp.LocationId == locationId && p.IsDeleted == false)
            .Select((lp, p) => new ProductLocationGetListOutputDto
            {
                Id = lp.Id,
                LocationId = lp.LocationId,
                ProductId = p.Id,
                ProductCode = p.ProductCode,
                ProductName = p.ProductName,
                ProductImageUrl = p.ProductImageUrl
            })
            .ToListAsync();

        // When no links exist, the location table is not queried, so the returned DTO has no code
        // or name.
        if (list.Count == 0)
        {
            return new ProductLocationGetOutputDto { LocationId = locationId, Products = new List<ProductLocationGetListOutputDto>() };
        }

        // 本次调用仅能拿到 locationId，门店名称需要查门店表回填（也避免前端再补充字段）
        string? locationCode = null;
        string? locationName = null;
        // A location id that is not a Guid, or one that points to a deleted or missing location,
        // leaves code and name null on every item.
        if (Guid.TryParse(locationId, out var gid))
        {
            var loc = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
                .Where(x => x.IsDeleted == false && x.Id == gid)
                .FirstAsync();
            if (loc != null)
            {
                locationCode = loc.LocationCode;
                locationName = loc.LocationName ?? loc.LocationCode;
            }
        }

        var items = list.Select(x => new ProductLocationGetListOutputDto
        {
            Id = x.Id,
            LocationId = x.LocationId,
            LocationCode = locationCode,
            LocationName = locationName,
            ProductId = x.ProductId,
            ProductCode = x.ProductCode,
            ProductName = x.ProductName,
            ProductImageUrl = x.ProductImageUrl
        }).ToList();

        return new ProductLocationGetOutputDto { LocationId = locationId, Products = items };
    }

    /// <summary>
    /// Adds links for the given products to one location, keeping existing links and never
    /// inserting duplicates.
    /// </summary>
    [UnitOfWork]
    public async Task<ProductLocationGetOutputDto> CreateAsync(ProductLocationCreateInputVo input)
    {
        var locationId = input.LocationId?.Trim();
        if (string.IsNullOrWhiteSpace(locationId))
        {
            throw new UserFriendlyException("门店Id不能为空", null, null, null, LogLevel.Warning);
        }

        // The input is normalised first: blank ids are dropped, the rest are trimmed, and
        // duplicates are removed. For example [" a", "a", ""] becomes ["a"].
        var productIds = (input.ProductIds ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList();

        if (productIds.Count == 0)
        {
            throw new UserFriendlyException("ProductIds至少1个", null, null, null, LogLevel.Warning);
        }

        // The emptiness checks run before the format check, so a blank id reports empty rather
        // than bad format.
        if (!Guid.TryParse(locationId, out var gid))
        {
            throw new UserFriendlyException("门店Id格式不正确", null, null, null, LogLevel.Warning);
        }

        // 校验门店存在
        var locationExists = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
            .Where(x => x.IsDeleted == false && x.Id == gid)
            .AnyAsync();
        if (!locationExists)
        {
            throw new UserFriendlyException("门店不存在", null, null, null, LogLevel.Warning);
        }

        // 校验产品存在
        var productCount = await _dbContext.SqlSugarClient.Queryable<FlProductDbEntity>()
            .Where(x => x.IsDeleted == false && productIds.Contains(x.Id))
            .CountAsync();

        // Comparing counts works only because productIds is already distinct. One unknown or
        // soft-deleted id fails the whole request before anything is written.
        if (productCount != productIds.Count)
        {
            throw new UserFriendlyException("产品不存在", null, null, null, LogLevel.Warning);
        }

        // These are products already linked to this location. Only the requested ids are checked,
        // so unrelated links are left untouched.
        var existingProductIds = await _dbContext.SqlSugarClient.Queryable<FlLocationProductDbEntity>()
            .Where(x => x.LocationId == locationId && productIds.Contains(x.ProductId))
            .Select(x => x.ProductId)
            .Distinct()
            .ToListAsync();

        // For example, a request for [a, b, c] where a is already linked inserts only b and c.
        var toInsertProductIds = productIds.Where(x => !existingProductIds.Contains(x)).ToList();
        // When everything is already linked, the current state is returned without writing
        // anything.
        if (toInsertProductIds.Count == 0)
        {
            return await GetAsync(locationId);
        }

        // Each new link gets its own id from the injected Guid generator, stored as a string.
        var list = toInsertProductIds.Select(pid => new FlLocationProductDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            LocationId = locationId,
            ProductId = pid
        }).ToList();

        await _dbContext.SqlSugarClient.Insertable(list).ExecuteCommandAsync();

        return await GetAsync(locationId);
    }

    /// <summary>
    /// Replaces the location's full product set with the given list after the same validation as
    /// CreateAsync. Calling it again with the same list produces the same set of links, though each
    /// call creates new link ids.
    /// </summary>
    [UnitOfWork]
    public async Task<ProductLocationGetOutputDto> UpdateAsync(string id, ProductLocationUpdateInputVo input)
    {
        var locationId = id?.Trim();
        if (string.IsNullOrWhiteSpace(locationId))
        {
            throw new UserFriendlyException("门店Id不能为空", null, null, null, LogLevel.Warning);
        }

        var productIds = (input.ProductIds ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList();

        if (productIds.Count == 0)
        {
            throw new UserFriendlyException("ProductIds至少1个", null, null, null, LogLevel.Warning);
        }

        if (!Guid.TryParse(locationId, out var gid))
        {
            throw new UserFriendlyException("门店Id格式不正确", null, null, null, LogLevel.Warning);
        }

        // 校验门店存在
        var locationExists = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
            .Where(x => x.IsDeleted == false && x.Id == gid)
            .AnyAsync();
        if (!locationExists)
        {
            throw new UserFriendlyException("门店不存在", null, null, null, LogLevel.Warning);
        }

        // 校验产品存在
        var productCount = await _dbContext.SqlSugarClient.Queryable<FlProductDbEntity>()
            .Where(x => x.IsDeleted == false && productIds.Contains(x.Id))
            .CountAsync();

        if (productCount != productIds.Count)
        {
            throw new UserFriendlyException("产品不存在", null, null, null, LogLevel.Warning);
        }

        // Update=覆盖后保存（自动兼容多次调用指向同一门店）
        await _dbContext.SqlSugarClient.Deleteable<FlLocationProductDbEntity>().Where(x => x.LocationId == locationId).ExecuteCommandAsync();

        // After the delete, every requested product is inserted, including ones that were linked
        // before, so old link ids are not kept.
        var list = productIds.Select(pid => new FlLocationProductDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            LocationId = locationId,
            ProductId = pid
        }).ToList();

        await _dbContext.SqlSugarClient.Insertable(list).ExecuteCommandAsync();

        return await GetAsync(locationId);
    }

    /// <summary>
    /// Removes all product links for the location. No Guid check or location lookup is done here,
    /// and an id with no links completes without error.
    /// </summary>
    [UnitOfWork]
    public async Task DeleteAsync(string id)
    {
        var locationId = id?.Trim();
        if (string.IsNullOrWhiteSpace(locationId))
        {
            throw new UserFriendlyException("门店Id不能为空", null, null, null, LogLevel.Warning);
        }

        // 路由参数为 locationId：删除该门店下关联的所有产品
        await _dbContext.SqlSugarClient.Deleteable<FlLocationProductDbEntity>()
            .Where(x => x.LocationId == locationId)
            .ExecuteCommandAsync();
    }

    /// <summary>
    /// Splits on commas and trims each part, so "ProductName asc, lp.Id" passes as two segments. An
    /// empty segment, as in "a,,b", fails the regex.
    /// </summary>
    private static bool IsValidSorting(string sorting)
    {
        return sorting.Split(',').All(part => SortingSegmentRegex.IsMatch(part.Trim()));
    }

    /// <summary>
    /// When maxResultCount is not positive, the page size falls back to the number of items
    /// returned. Total pages are rounded up, so a total of 25 with a page size of 10 gives 3.
    /// </summary>
    private static PagedResultWithPageDto<T> BuildPagedResult<T>(int skipCount, int maxResultCount, int total, List<T> items)
    {
        var pageSize = maxResultCount > 0 ? maxResultCount : items.Count;
        // With a page size of zero, meaning no limit and no items, the page index is forced to 1
        // and the total pages to 0. Otherwise the index comes from the skip count via the shared
        // paging convention.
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
