/*
 * Runs label CRUD, listing and print previews over SqlSugar tables. Outside callers address labels
 * by LabelCode, while the GUID string in Id links each label to its label-product rows. Create and
 * Update validate input, write the label row, replace its product bindings, then re-read through
 * GetAsync to return the stored view. GetListAsync works in two phases: a filtered, ordered query
 * that returns one page of distinct label ids, then lookups for names, products and locations that
 * are joined in memory. PreviewAsync loads a label's template elements and rewrites each element's
 * config from product data, label JSON and print input, using the static helpers at the end.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.Label;
using FoodLabeling.Application.Contracts.Dtos.LabelTemplate;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using FoodLabeling.Domain.Entities;
using Microsoft.Extensions.Logging;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Guids;
using Volo.Abp.Uow;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

public class LabelAppService : ApplicationService, ILabelAppService
{
    /// <summary>
    /// Every query and write in this service goes straight through this SqlSugar client; no
    /// repositories are involved.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    /// <summary>
    /// Supplies the GUIDs for label Ids, label-product row Ids and generated label codes.
    /// </summary>
    private readonly IGuidGenerator _guidGenerator;

    public LabelAppService(ISqlSugarDbContext dbContext, IGuidGenerator guidGenerator)
    {
        _dbContext = dbContext;
        _guidGenerator = guidGenerator;
    }

    /// <summary>
    /// Each filter is trimmed and applied only when it is non-blank, so an input with every filter
    /// empty lists all non-deleted labels. The returned Items keep the order of the paged id query.
    /// </summary>
    public async Task<PagedResultWithPageDto<LabelGetListOutputDto>> GetListAsync(LabelGetListInputVo input)
    {
        var productId = input.ProductId?.Trim();
        var locationId = input.LocationId?.Trim();
        var keyword = input.Keyword?.Trim();
        var labelCategoryId = input.LabelCategoryId?.Trim();
        var labelTypeId = input.LabelTypeId?.Trim();
        var templateCode = input.TemplateCode?.Trim();

        // Filled by the paging call with the number of distinct matching label ids, counted before
        // the page is cut.
        RefAsync<int> totalCount = 0;
        // 第一步：在数据库层面完成过滤和分页
        var baseQuery = _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .Where(l => !l.IsDeleted)
            .WhereIF(!string.IsNullOrWhiteSpace(locationId), l => l.LocationId == locationId)
            .WhereIF(!string.IsNullOrWhiteSpace(labelCategoryId), l => l.LabelCategoryId == labelCategoryId)
            .WhereIF(!string.IsNullOrWhiteSpace(labelTypeId), l => l.LabelTypeId == labelTypeId)
            .WhereIF(input.State.HasValue, l => l.State == input.State);

        // 模板编码关联
        if (!string.IsNullOrWhiteSpace(templateCode))
        {
            // The inner join keeps only labels whose template is not deleted and has exactly this
            // code. Selecting back to the label keeps baseQuery a single-entity query, so the
            // later joins can chain onto it.
            baseQuery = baseQuery
                .InnerJoin<FlLabelTemplateDbEntity>((l, tpl) => l.TemplateId == tpl.Id)
                .Where((l, tpl) => !tpl.IsDeleted && tpl.TemplateCode == templateCode)
                .Select((l, tpl) => l);
        }

        // 产品关联
        if (!string.IsNullOrWhiteSpace(productId))
        {
            // Only labels bound to this product id survive. If a label has more than one binding
            // row for the same product, the Distinct on ids below folds those rows into one.
            baseQuery = baseQuery
                .InnerJoin<FlLabelProductDbEntity>((l, lp) => lp.LabelId == l.Id)
                .Where((l, lp) => lp.ProductId == productId)
                .Select((l, lp) => l);
        }

        // 关键词模糊搜索
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // The product joins return one row per binding, so a label with three products appears
            // three times here. The Distinct on ids below folds them back, which keeps both the
            // page and totalCount per label.
            baseQuery = baseQuery
                .LeftJoin<FlLabelCategoryDbEntity>((l, c) => l.LabelCategoryId == c.Id)
                .LeftJoin<FlLabelTypeDbEntity>((l, c, t) => l.LabelTypeId == t.Id)
                .LeftJoin<FlLabelTemplateDbEntity>((l, c, t, tpl) => l.TemplateId == tpl.Id)
                .LeftJoin<FlLabelProductDbEntity>((l, c, t, tpl, lp) => lp.LabelId == l.Id)
                .LeftJoin<FlProductDbEntity>((l, c, t, tpl, lp, p) => lp.ProductId == p.Id)
                .Where((l, c, t, tpl, lp, p) =>
                    l.LabelName.Contains(keyword) ||
                    (c.CategoryName != null && c.CategoryName.Contains(keyword)) ||
                    (t.TypeName != null && t.TypeName.Contains(keyword)) ||
                    (tpl.TemplateName != null && tpl.TemplateName.Contains(keyword)) ||
                    (p.ProductName != null && p.ProductName.Contains(keyword)))
                .Select((l, c, t, tpl, lp, p) => l);
        }

        // A client sort string is used only when it passes IsSafeSorting, e.g. "LabelName desc,
        // CreationTime". Anything else, such as "LabelName; x", falls back to most recently edited
        // first, using CreationTime for labels that were never modified.
        var ordered = !string.IsNullOrWhiteSpace(input.Sorting) && IsSafeSorting(input.Sorting)
            ? baseQuery
                .OrderBy(input.Sorting)
            : baseQuery.OrderByDescending(l => l.LastModificationTime ?? l.CreationTime);

        // Projecting to Id and applying Distinct before paging makes each page entry a single
        // label, whatever the joins above multiplied.
        var pageLabelIds = await ordered
            .Select(l => l.Id)
            .Distinct()
            .ToPageListAsync(input.SkipCount, input.MaxResultCount,totalCount);
        // An empty page still reports the counted total, which can be non-zero when the requested
        // page lies past the end. TotalPages is 0 in that case.
        if (pageLabelIds.Count == 0)
        {
            return new PagedResultWithPageDto<LabelGetListOutputDto>
            {
                PageIndex = 1,
                PageSize = input.MaxResultCount,
                TotalCount = totalCount,
                TotalPages = 0,
                Items = new List<LabelGetListOutputDto>()
            };
        }

        // 第二步：仅查询本页涉及的数据
        // Left joins keep every counted label on its page; a missing or soft-deleted category,
        // type or template leaves its name empty.
        var pageBase = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .LeftJoin<FlLabelCategoryDbEntity>((l, c) => l.LabelCategoryId == c.Id && !c.IsDeleted)
            .LeftJoin<FlLabelTypeDbEntity>((l, c, t) => l.LabelTypeId == t.Id && !t.IsDeleted)
            .LeftJoin<FlLabelTemplateDbEntity>((l, c, t, tpl) => l.TemplateId == tpl.Id && !tpl.IsDeleted)
            .Where((l, c, t, tpl) => pageLabelIds.Contains(l.Id))
            .Where((l, c, t, tpl) => !l.IsDeleted)
            .Select((l, c, t, tpl) => new
            {
                l.Id,
                l.LabelCode,
                l.LabelName,
                l.LocationId,
                LabelCategoryName = c.CategoryName,
                LabelTypeName = t.TypeName,
                TemplateName = tpl.TemplateName,
                TemplateCode = tpl.TemplateCode,
                l.State,
                LastEdited = l.LastModificationTime ?? l.CreationTime
            })
            .ToListAsync();

        // This map lets the page be rebuilt in pageLabelIds order, because the second query's
        // result order is not tied to the first. Ids whose label has since become deleted are
        // missing here and are dropped.
        var labelMap = pageBase.ToDictionary(x => x.Id, x => x);

        // 组装页内标签（保持 pageLabelIds 原始排序）
        var pageBasicLabels = pageLabelIds
            .Where(labelMap.ContainsKey)
            .Select(id => labelMap[id])
            .ToList();

        // The inner joins drop bindings whose label or product is soft-deleted or missing. The
        // left join keeps products that have no category, with a null category name.
        var pageLabelProducts = await _dbContext.SqlSugarClient.Queryable<FlLabelProductDbEntity>()
            .InnerJoin<FlLabelDbEntity>((lp, l) => lp.LabelId == l.Id)
            .InnerJoin<FlProductDbEntity>((lp, l, p) => lp.ProductId == p.Id)
            .LeftJoin<FlProductCategoryDbEntity>((lp, l, p, pc) => p.CategoryId == pc.Id)
            .Where((lp, l, p, pc) => pageLabelIds.Contains(lp.LabelId))
            .Where((lp, l, p, pc) => !l.IsDeleted && !p.IsDeleted)
            .Select((lp, l, p, pc) => new
            {
                lp.LabelId,
                p.ProductName,
                ProductCategoryName = pc.CategoryName
            })
            .ToListAsync();

        // Per label, names are trimmed, blanks are removed and duplicates are merged into comma
        // lists. For example, products "Milk ", "Milk" and "Bread" with categories "Dairy", null
        // and "Bakery" give Products "Milk,Bread" and ProductCategoryName "Dairy,Bakery".
        var productsMap = pageLabelProducts
            .GroupBy(x => x.LabelId)
            .ToDictionary(
                g => g.Key,
                g => new
                {
                    Products = string.Join(",", g.Select(x => x.ProductName ?? string.Empty).Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()),
                    ProductCategoryName = string.Join(",", g.Select(x => x.ProductCategoryName ?? string.Empty).Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
                });

        // Only the locations referenced on this page are loaded, so this lookup grows with page
        // size, not with table size.
        var locationIds = pageBasicLabels
            .Select(x => x.LocationId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .Distinct()
            .ToList();

        var locationMap = new Dictionary<string, LocationAggregateRoot>();
        if (locationIds.Count > 0)
        {
            // Location ids that are not GUIDs are skipped, so such labels show "无" as their
            // location name.
            var locGuids = locationIds
                .Where(x => Guid.TryParse(x, out _))
                .Select(Guid.Parse)
                .ToList();

            if (locGuids.Count > 0)
            {
                var locations = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
                    .Where(x => !x.IsDeleted)
                    .Where(x => locGuids.Contains(x.Id))
                    .ToListAsync();

                // Keys use Guid.ToString() form (lowercase, hyphenated). The lookup below uses the
                // stored LocationId untrimmed, so a name is found only when the stored text
                // matches that form exactly.
                locationMap = locations.ToDictionary(x => x.Id.ToString(), x => x);
            }
        }

        var items = pageBasicLabels
            .Select(x =>
            {
                var locName = string.Empty;
                if (!string.IsNullOrWhiteSpace(x.LocationId) && locationMap.TryGetValue(x.LocationId!, out var loc))
                {
                    // The code is used only when the name is null. A blank result from either
                    // becomes "无" in the DTO.
                    locName = loc.LocationName ?? loc.LocationCode;
                }

                // Labels with no live bindings get an empty product list, and their product
                // category becomes "无" below.
                var products = productsMap.TryGetValue(x.Id, out var pm) ? pm.Products : string.Empty;
                var productCategoryName = productsMap.TryGetValue(x.Id, out var pcm) ? pcm.ProductCategoryName : string.Empty;

                // The DTO's Id is the LabelCode, not the internal GUID, because Get, Update and
                // Delete look labels up by code. Missing category, type or template names come out
                // as empty strings, while location and product category fall back to "无".
                return new LabelGetListOutputDto
                {
                    Id = x.LabelCode ?? string.Empty,
                    LabelName = x.LabelName ?? string.Empty,
                    LocationName = string.IsNullOrWhiteSpace(locName) ? "无" : locName,
                    LabelCategoryName = x.LabelCategoryName ?? string.Empty,
                    ProductCategoryName = string.IsNullOrWhiteSpace(productCategoryName) ? "无" : productCategoryName,
                    Products = products,
                    TemplateName = x.TemplateName ?? string.Empty,
                    TemplateCode = x.TemplateCode ?? string.Empty,
                    LabelTypeName = x.LabelTypeName ?? string.Empty,
                    State = x.State,
                    LastEdited = x.LastEdited,
                    HasError = false
                };
            })
            .ToList();

        // When MaxResultCount is zero or negative, the page size becomes the item count.
        // TotalPages rounds up: 45 labels with a page size of 20 give 3.
        var pageSize = input.MaxResultCount <= 0 ? items.Count : input.MaxResultCount;
        var pageIndex = pageSize <= 0 ? 1 : PagedQueryConvention.PageIndexFromSkipCount(input.SkipCount);
        var totalPages = pageSize <= 0
            ? 0
            : (int)Math.Ceiling(totalCount / (double)pageSize);

        return new PagedResultWithPageDto<LabelGetListOutputDto>
        {
            PageIndex = pageIndex,
            PageSize = pageSize,
            TotalCount = totalCount,
            TotalPages = totalPages,
            Items = items
        };
    }

    /// <summary>
    /// Accepts a comma-separated list of identifiers, each starting with a letter or underscore and
    /// made of letters, digits, underscores or dots, optionally followed by asc or desc in any
    /// case. "p.Name DESC, Id" passes. "Name(1)" and "Name asc;" fail, so only column-like text
    /// reaches OrderBy.
    /// </summary>
    private static bool IsSafeSorting(string sorting)
    {
        return Regex.IsMatch(sorting,
            @"^\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(asc|desc))?\s*(,\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(asc|desc))?\s*)*$",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Looks a label up by its trimmed LabelCode among non-deleted rows and throws a user-facing
    /// error when the code is blank or unknown. The template, category and type lookups do not
    /// check IsDeleted, so soft-deleted ones still supply names. Ones that are absent show "无" or
    /// an empty string.
    /// </summary>
    public async Task<LabelGetOutputDto> GetAsync(string id)
    {
        var labelCode = id?.Trim();
        if (string.IsNullOrWhiteSpace(labelCode))
        {
            throw new UserFriendlyException("标签Code不能为空");
        }

        var label = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.LabelCode == labelCode);
        if (label == null)
        {
            throw new UserFriendlyException("标签不存在");
        }

        // FirstAsync yields null when nothing matches, and the DTO below handles null for
        // template, category and type.
        var template = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>()
            .FirstAsync(x => x.Id == label.TemplateId);

        var category = await _dbContext.SqlSugarClient.Queryable<FlLabelCategoryDbEntity>()
            .FirstAsync(x => x.Id == label.LabelCategoryId);

        var type = await _dbContext.SqlSugarClient.Queryable<FlLabelTypeDbEntity>()
            .FirstAsync(x => x.Id == label.LabelTypeId);

        LocationAggregateRoot? location = null;
        // The location is looked up only for a GUID-shaped id and only when it is not deleted.
        // Otherwise the name falls back to "无".
        if (!string.IsNullOrWhiteSpace(label.LocationId) && Guid.TryParse(label.LocationId, out var locId))
        {
            location = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
                .FirstAsync(x => !x.IsDeleted && x.Id == locId);
        }

        // Returns every bound product id with no product join, so ids of deleted products are
        // included too.
        var labelProductIds = await _dbContext.SqlSugarClient
            .Queryable<FlLabelProductDbEntity>()
            .Where(x => x.LabelId == label.Id)
            .Select(x => x.ProductId)
            .ToListAsync();

        object? labelInfo = null;
        if (!string.IsNullOrWhiteSpace(label.LabelInfoJson))
        {
            // Deserializing to object yields a JsonElement, so callers get the stored JSON
            // structure rather than a string. Malformed stored JSON throws here.
            labelInfo = JsonSerializer.Deserialize<object>(label.LabelInfoJson);
        }

        return new LabelGetOutputDto
        {
            Id = label.LabelCode ?? string.Empty,
            LabelName = label.LabelName!,
            LocationId = label.LocationId ?? string.Empty,
            LocationName = location?.LocationName ?? location?.LocationCode ?? "无",
            LabelCategoryId = label.LabelCategoryId ?? string.Empty,
            LabelCategoryName = category?.CategoryName ?? "无",
            LabelTypeId = label.LabelTypeId ?? string.Empty,
            LabelTypeName = type?.TypeName ?? "无",
            TemplateCode = template?.TemplateCode ?? string.Empty,
            TemplateName = template?.TemplateName ?? string.Empty,
            State = label.State,
            LabelInfoJson = labelInfo,
            ProductIds = labelProductIds
        };
    }

    /// <summary>
    /// The unit of work makes the label insert and its product rows commit or roll back together.
    /// The label code is optional and is generated when blank. All other fields are checked in
    /// order, and the first failure throws a user-facing error. Only the template's existence is
    /// looked up; location, category and type ids are checked only for being non-blank.
    /// </summary>
    [UnitOfWork]
    public async Task<LabelGetOutputDto> CreateAsync(LabelCreateInputVo input)
    {
        var labelCode = input.LabelCode?.Trim();
        if (string.IsNullOrWhiteSpace(labelCode))
        {
            // "N" formatting gives 32 hex digits with no hyphens after the LBL_ prefix.
            labelCode = $"LBL_{_guidGenerator.Create():N}";
        }

        var labelName = input.LabelName?.Trim();
        if (string.IsNullOrWhiteSpace(labelName))
        {
            throw new UserFriendlyException("标签名称不能为空");
        }

        if (input.ProductIds == null || input.ProductIds.Count == 0)
        {
            throw new UserFriendlyException("标签至少需要绑定一个产品");
        }

        if (string.IsNullOrWhiteSpace(input.TemplateCode))
        {
            throw new UserFriendlyException("模板编码不能为空");
        }

        if (string.IsNullOrWhiteSpace(input.LocationId))
        {
            throw new UserFriendlyException("门店Id不能为空");
        }

        if (string.IsNullOrWhiteSpace(input.LabelCategoryId))
        {
            throw new UserFriendlyException("标签分类Id不能为空");
        }

        if (string.IsNullOrWhiteSpace(input.LabelTypeId))
        {
            throw new UserFriendlyException("标签类型Id不能为空");
        }

        // 模板存在性校验
        var template = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.TemplateCode == input.TemplateCode!.Trim());
        if (template == null)
        {
            throw new UserFriendlyException("模板不存在");
        }

        // Uniqueness is checked only against non-deleted labels, so the code of a soft-deleted
        // label can be used again.
        var existed = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .AnyAsync(x => !x.IsDeleted && x.LabelCode == labelCode);
        if (existed)
        {
            throw new UserFriendlyException("标签编码已存在");
        }

        // Creation and modification share one local timestamp, so a new label sorts by this time
        // in the default list order.
        var now = DateTime.Now;
        var labelId = _guidGenerator.Create().ToString();
        // LabelInfoJson stores the client's object re-serialized to JSON, and stays null when none
        // is given. The internal Id is a new GUID, separate from LabelCode.
        var label = new FlLabelDbEntity
        {
            Id = labelId,
            IsDeleted = false,
            CreationTime = now,
            CreatorId = CurrentUser?.Id?.ToString(),
            LastModifierId = CurrentUser?.Id?.ToString(),
            LastModificationTime = now,
            ConcurrencyStamp = string.Empty,
            LabelCode = labelCode,
            LabelName = labelName,
            TemplateId = template.Id,
            LocationId = input.LocationId?.Trim(),
            LabelCategoryId = input.LabelCategoryId?.Trim(),
            LabelTypeId = input.LabelTypeId?.Trim(),
            State = input.State,
            LabelType = null,
            LabelInfoJson = input.LabelInfoJson == null ? null : JsonSerializer.Serialize(input.LabelInfoJson)
        };

        await _dbContext.SqlSugarClient.Insertable(label).ExecuteCommandAsync();

        // Product ids are trimmed, blank entries dropped and duplicates merged: [" P1", "P1", ""]
        // becomes one binding to "P1". The product ids are not checked against the product table.
        var products = input.ProductIds
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList()
            .Select(pid => new FlLabelProductDbEntity
            {
                Id = _guidGenerator.Create().ToString(),
                LabelId = labelId,
                ProductId = pid
            })
            .ToList();

        await _dbContext.SqlSugarClient.Insertable(products).ExecuteCommandAsync();

        // Re-reading inside the same unit of work returns the saved state with resolved names, in
        // the same shape as GetAsync.
        return await GetAsync(labelCode);
    }

    /// <summary>
    /// Replaces the label's fields and product bindings as a whole, inside one unit of work. The
    /// label code itself never changes, and the same required-field checks as CreateAsync apply.
    /// </summary>
    [UnitOfWork]
    public async Task<LabelGetOutputDto> UpdateAsync(string id, LabelUpdateInputVo input)
    {
        var labelCode = id?.Trim();
        if (string.IsNullOrWhiteSpace(labelCode))
        {
            throw new UserFriendlyException("标签Code不能为空");
        }

        var label = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.LabelCode == labelCode);
        if (label == null)
        {
            throw new UserFriendlyException("标签不存在");
        }

        if (input.ProductIds == null || input.ProductIds.Count == 0)
        {
            throw new UserFriendlyException("标签至少需要绑定一个产品");
        }

        if (string.IsNullOrWhiteSpace(input.TemplateCode))
        {
            throw new UserFriendlyException("模板编码不能为空");
        }

        if (string.IsNullOrWhiteSpace(input.LocationId))
        {
            throw new UserFriendlyException("门店Id不能为空");
        }

        if (string.IsNullOrWhiteSpace(input.LabelCategoryId))
        {
            throw new UserFriendlyException("标签分类Id不能为空");
        }

        if (string.IsNullOrWhiteSpace(input.LabelTypeId))
        {
            throw new UserFriendlyException("标签类型Id不能为空");
        }

        // 模板存在性校验
        var template = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.TemplateCode == input.TemplateCode.Trim());
        if (template == null)
        {
            throw new UserFriendlyException("模板不存在");
        }

        var now = DateTime.Now;
        // Only a null name keeps the old value; "  " trims to "" and is stored as an empty name.
        label.LabelName = input.LabelName?.Trim() ?? label.LabelName;
        label.TemplateId = template.Id;
        label.LocationId = input.LocationId?.Trim();
        label.LabelCategoryId = input.LabelCategoryId?.Trim();
        label.LabelTypeId = input.LabelTypeId?.Trim();
        label.State = input.State;
        label.LastModifierId = CurrentUser?.Id?.ToString();
        label.LastModificationTime = now;
        // A null LabelInfoJson in the input clears the stored value rather than keeping it.
        label.LabelInfoJson = input.LabelInfoJson == null ? null : JsonSerializer.Serialize(input.LabelInfoJson);

        // Updateable writes every column of the loaded entity, including the unchanged ones.
        await _dbContext.SqlSugarClient.Updateable(label).ExecuteCommandAsync();

        // Old bindings are hard-deleted and rebuilt with fresh row Ids, so binding row Ids never
        // survive an update.
        await _dbContext.SqlSugarClient.Deleteable<FlLabelProductDbEntity>()
            .Where(x => x.LabelId == label.Id)
            .ExecuteCommandAsync();

        var products = input.ProductIds
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList()
            .Select(pid => new FlLabelProductDbEntity
            {
                Id = _guidGenerator.Create().ToString(),
                LabelId = label.Id,
                ProductId = pid
            })
            .ToList();

        await _dbContext.SqlSugarClient.Insertable(products).ExecuteCommandAsync();

        return await GetAsync(labelCode);
    }

    /// <summary>
    /// Blank or unknown codes return quietly, so repeating a delete is harmless. The label is
    /// soft-deleted, while its binding rows are removed for good in the same unit of work.
    /// </summary>
    [UnitOfWork]
    public async Task DeleteAsync(string id)
    {
        var labelCode = id?.Trim();
        if (string.IsNullOrWhiteSpace(labelCode))
        {
            return;
        }

        var label = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.LabelCode == labelCode);

        if (label == null)
        {
            return;
        }

        label.IsDeleted = true;
        label.LastModifierId = CurrentUser?.Id?.ToString();
        label.LastModificationTime = DateTime.Now;

        await _dbContext.SqlSugarClient.Updateable(label).ExecuteCommandAsync();

        await _dbContext.SqlSugarClient.Deleteable<FlLabelProductDbEntity>()
            .Where(x => x.LabelId == label.Id)
            .ExecuteCommandAsync();
    }

    /// <summary>
    /// Builds a print preview of the label's template for one product at baseTime. Missing label,
    /// product or template raises a user-facing error. Each element gets its own config dictionary,
    /// filled either from AUTO_DB sources or from print input keyed by its InputKey.
    /// </summary>
    [UnitOfWork]
	public async Task<LabelTemplatePreviewDto> PreviewAsync(LabelPreviewResolveInputVo input)
	{
    	// The null-conditional on input lets a null request fail with the same message as a blank
    	// code.
    	var labelCode = input?.LabelCode?.Trim();
   	 	if (string.IsNullOrWhiteSpace(labelCode))
        	throw new UserFriendlyException("labelCode不能为空");

    	// A missing BaseTime means dates and times render from the server's current local time.
    	var baseTime = input?.BaseTime ?? DateTime.Now;

    	var label = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
        	.FirstAsync(x => !x.IsDeleted && x.LabelCode == labelCode);
    	if (label == null)
        	throw new UserFriendlyException("标签不存在");

    	var productId = input?.ProductId?.Trim();
    	if (string.IsNullOrWhiteSpace(productId))
    	{
        	// With no product given, the first binding row is used. No ORDER BY is applied, so
        	// which product wins among several bindings is up to the database.
        	productId = await _dbContext.SqlSugarClient.Queryable<FlLabelProductDbEntity>()
            	.Where(x => x.LabelId == label.Id)
            	.Select(x => x.ProductId)
            	.FirstAsync();
    	}

    	if (string.IsNullOrWhiteSpace(productId))
        	throw new UserFriendlyException("该标签未绑定产品，无法预览");

    	var product = await _dbContext.SqlSugarClient.Queryable<FlProductDbEntity>()
        	.FirstAsync(x => !x.IsDeleted && x.Id == productId);
    	if (product == null)
        	throw new UserFriendlyException("预览产品不存在");

    	var template = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>()
        	.FirstAsync(x => !x.IsDeleted && x.Id == label.TemplateId);
    	if (template == null)
        	throw new UserFriendlyException("模板不存在");

    	// Sorts by OrderNum first and ZIndex second. OrderNum 2 with ZIndex 5 gives 2000005, which
    	// sorts after OrderNum 1 with ZIndex 999999 (1999999). The ordering holds only while
    	// ZIndex stays below 1000000.
    	var elementsEntity = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateElementDbEntity>()
        	.Where(x => x.TemplateId == template.Id)
        	.OrderBy(x => x.OrderNum * 1000000 + x.ZIndex)
        	.ToListAsync();

    	// 解析标签级入参
    	var labelInfoDict = new Dictionary<string, object>();
    	// Unreadable label JSON is ignored and leaves an empty dictionary, so a price then comes
    	// only from print input.
    	if (!string.IsNullOrWhiteSpace(label.LabelInfoJson))
    	{
        	try
        	{
            	labelInfoDict = JsonSerializer.Deserialize<Dictionary<string, object>>(label.LabelInfoJson) ?? new();
        	}
        	catch { }
    	}
		var printInputJson = input?.PrintInputJson ?? new Dictionary<string, object>();
    	var elementsDto = elementsEntity.Select(el =>
    	{
			// A fresh dictionary is parsed per element, so the rewrites below never touch the
			// stored template config.
			var cfg = ParseConfig(el.ConfigJson);

			// 系统自动值（仅 AUTO_DB 生效）
			if (string.Equals(el.ValueSourceType, "AUTO_DB", StringComparison.OrdinalIgnoreCase))
			{
    			// Element types match exactly and case-sensitively. Types not listed keep their
    			// template config unchanged.
    			switch (el.ElementType)
    			{
        			case "TEXT_PRODUCT":
            			SetConfigValue(cfg, "text", product.ProductName);
						break;
        			case "TEXT_PRICE":
            		// 价格来源优先级：标签级 > 打印入参 > 无
            			object? priceObj = null;

            			// The key is "price" exactly. A JSON null price in the label data leaves
            			// priceObj null, so the print input's price is used instead.
            			if (labelInfoDict.TryGetValue("price", out var labelPrice)) priceObj = labelPrice;
            			if (priceObj == null && printInputJson.TryGetValue("price", out var inputPrice)) priceObj = inputPrice;

            			// A blank result leaves the template's own text in place.
            			var priceText = ConvertValueToString(priceObj);
            			if (!string.IsNullOrWhiteSpace(priceText))
                			SetConfigValue(cfg, "text", priceText);
            			break;

					case "BARCODE":
    					// Without a product code, the template's sample data is kept.
    					if (!string.IsNullOrWhiteSpace(product.ProductCode))
        					SetConfigValue(cfg, "data", product.ProductCode);
						break;

					case "QRCODE":
    					if (!string.IsNullOrWhiteSpace(product.ProductCode))
        					SetConfigValue(cfg, "data", product.ProductCode);
						break;

        			case "DATE":
            		// 按 offsetDays 计算日期
            			var offsetDays = cfg.TryGetValue("offsetDays", out var offsetObj) ? ToInt(offsetObj, 0) : 0;
            			var dt = baseTime.Date.AddDays(offsetDays);
            			// The "format" key receives the rendered date text itself, not a pattern.
            			SetConfigValue(cfg, "format", dt.ToString("yyyy-MM-dd"));
            			cfg.Remove("inputType"); // 以后端值为准
            			break;

					case "TIME":
    					// Uses a 24-hour clock, so 17:40 stays "17:40" rather than turning into a
    					// 5 PM form.
    					SetConfigValue(cfg, "format", baseTime.ToString("HH:mm"));
						cfg.Remove("inputType");
						break;
    			}
			}

			// 模板默认引导入参覆盖（普通文本/条码/二维码/日期/时间）
			if (string.Equals(el.ValueSourceType, "PRINT_INPUT", StringComparison.OrdinalIgnoreCase)
    			&& !string.IsNullOrWhiteSpace(el.InputKey)
    			&& printInputJson.TryGetValue(el.InputKey, out var pv))
			{
    			// This block reads ValueSourceType too, so an element is filled either by the
    			// AUTO_DB block or by this one, never both. A blank input value leaves the
    			// template config as it is.
    			var valueText = ConvertValueToString(pv);
    			if (!string.IsNullOrWhiteSpace(valueText))
    			{
        			switch (el.ElementType)
        			{
            			case "TEXT_STATIC":
            			case "TEXT_PRODUCT":
						case "TEXT_PRICE":
                			SetConfigValue(cfg, "text", valueText);
                			cfg.Remove("inputType");
							break;
            			case "BARCODE":
            			case "QRCODE":
                			// Unlike the text, date and time cases, barcode and QR code keep their
                			// inputType entry.
                			SetConfigValue(cfg, "data", valueText);
                			break;
            			case "DATE":
						case "TIME":
                			SetConfigValue(cfg, "format", valueText);
                			cfg.Remove("inputType");
							break;
						default:
							break;
        			}
    			}
			}


        	// Element Id is the template's ElementKey. Blank rotation and border fall back to
        	// "horizontal" and "none".
        	return new LabelTemplateElementDto
        	{
            	Id = el.ElementKey,
            	ElementType = el.ElementType,
            	TypeAdd = el.TypeAdd,
            	ElementName = el.ElementName,
            	PosX = el.PosX,
            	PosY = el.PosY,
            	Width = el.Width,
            	Height = el.Height,
            	Rotation = string.IsNullOrWhiteSpace(el.Rotation) ? "horizontal" : el.Rotation,
            	BorderType = string.IsNullOrWhiteSpace(el.BorderType) ? "none" : el.BorderType,
            	ZIndex = el.ZIndex,
            	OrderNum = el.OrderNum,
            	ValueSourceType = el.ValueSourceType,
            	BindingExpr = el.BindingExpr,
            	AutoQueryKey = el.AutoQueryKey,
            	InputKey = el.InputKey,
            	IsRequiredInput = el.IsRequiredInput,
            	ConfigJson = cfg
        	};
    	}).ToList();

    	// Template-level fields are copied as stored, with the TemplateCode used as the preview's
    	// Id.
    	return new LabelTemplatePreviewDto
    	{
        	Id = template.TemplateCode,
        	Name = template.TemplateName,
        	LabelType = template.LabelType ?? string.Empty,
        	Unit = template.Unit,
        	Width = template.Width,
        	Height = template.Height,
        	AppliedLocation = template.AppliedLocationType,
        	ShowRuler = template.ShowRuler,
        	ShowGrid = template.ShowGrid,
        	Elements = elementsDto
    	};
	}
	
	/// <summary>
	/// Config values arrive as JsonElement, so the JsonElement branch is the usual path here.
	/// Numbers count only when they fit an int: 3.5 or 3000000000 yield the default. Numeric
	/// strings such as "7" give 7. Boxed long, decimal and double are cast, which truncates 2.9 to
	/// 2.
	/// </summary>
	internal static int ToInt(object? v, int defaultValue)
	{
    	if (v == null) return defaultValue;
    	if (v is int i) return i;
    	if (v is long l) return (int)l;
    	if (v is decimal dec) return (int)dec;
    	if (v is double d) return (int)d;
    	if (v is JsonElement je)
    	{
       		if (je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out var ii)) return ii;
        	if (je.ValueKind == JsonValueKind.String && int.TryParse(je.GetString(), out var ss)) return ss;
    	}
    	if (v is string s && int.TryParse(s, out var x)) return x;
    	return defaultValue;
	}

	/// <summary>
	/// JSON strings come back without quotes. Numbers keep their raw JSON text, so 12.50 becomes
	/// "12.50". Objects and arrays come back as their JSON text, and other types use their own
	/// ToString.
	/// </summary>
	internal static string? ConvertValueToString(object? v)
	{
    	if (v == null) return null;

    	if (v is string s) return s;

    	if (v is JsonElement je)
    	{
        	switch (je.ValueKind)
        	{
            	case JsonValueKind.String:
                	return je.GetString();
            	case JsonValueKind.Number:
            	case JsonValueKind.True:
            	case JsonValueKind.False:
                	return je.ToString();
            	default:
                	return je.ToString();
        	}
    	}

    	return v.ToString();
	}

	/// <summary>
	/// Adds the key or overwrites it, so callers need not check whether the template already
	/// defined it.
	/// </summary>
	internal static void SetConfigValue(Dictionary<string, object> cfg, string key, object value)
	{
    	if (cfg.ContainsKey(key))
        	cfg[key] = value;
    	else
        	cfg.Add(key, value);
	}

	/// <summary>
	/// A blank value, malformed JSON, a JSON null or a non-object such as an array all give an
	/// empty dictionary, so previews never fail on a bad element config. Values are kept as
	/// JsonElement because the target type is object.
	/// </summary>
	internal static Dictionary<string, object> ParseConfig(string? configJson)
	{
    	if (string.IsNullOrWhiteSpace(configJson))
        	return new Dictionary<string, object>();

    	try
    	{
        	return JsonSerializer.Deserialize<Dictionary<string, object>>(configJson) ?? new();
    	}
    	catch
    	{
        	return new Dictionary<string, object>();
    	}
	}
}
