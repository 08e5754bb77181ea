/*
 * Manages label templates stored through SqlSugar. Each template is a main row, addressed from
 * outside by its TemplateCode, plus three kinds of child rows (elements, applied locations and
 * product defaults) that are linked by the main row's internal Id. CreateAsync and UpdateAsync
 * first write the main row. They then call RebuildTemplateElementsLocationsAndDefaultsAsync, which
 * deletes and re-inserts the child rows, and finally re-read everything through GetAsync so the
 * response shows what was stored. DeleteAsync soft-deletes the main row and hard-deletes its
 * children. The three write methods are marked [UnitOfWork], so the main-row write and the child
 * rebuild run in one unit of work.
 */
using System.Text.Json;
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.LabelTemplate;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using FoodLabeling.Domain.Entities;
using Volo.Abp.Uow;
using Yi.Framework.SqlSugarCore.Abstractions;
using Volo.Abp.Guids;
using Microsoft.Extensions.Logging;
using SqlSugar;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Mapster;

namespace FoodLabeling.Application.Services;

/// <summary>
/// 通用标签模板应用服务实现
/// </summary>
public partial class LabelTemplateAppService : ApplicationService, ILabelTemplateAppService
{
    /// <summary>
    /// The SqlSugar context that every query and write in this service goes through.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    private readonly IGuidGenerator _guidGenerator;

    public LabelTemplateAppService(ISqlSugarDbContext dbContext, IGuidGenerator guidGenerator)
    {
        _dbContext = dbContext;
        _guidGenerator = guidGenerator;
    }

    /// <summary>
    /// 根据模板编码获取详情（含组件列表）
    /// </summary>
    public async Task<LabelTemplateGetOutputDto> GetAsync(string id)
    {
        // The id parameter is a template code, not the internal Id, and soft-deleted templates are
        // never matched.
        var template = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.TemplateCode == id);
        if (template == null)
        {
            throw new UserFriendlyException("模板不存在");
        }

        // Child tables are keyed by the internal Id found above, not by the code, and elements
        // come back ordered by OrderNum.
        var elements = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateElementDbEntity>()
            .Where(x => x.TemplateId == template.Id)
            .OrderBy(x => x.OrderNum)
            .ToListAsync();
        var locationIds = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateLocationDbEntity>()
            .Where(x => x.TemplateId == template.Id)
            .Select(x => x.LocationId)
            .ToListAsync();
        var productDefaultRows = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateProductDefaultDbEntity>()
            .Where(x => x.TemplateId == template.Id)
            .OrderBy(x => x.OrderNum)
            .ToListAsync();
        // System.Text.Json deserializes a stored string to object as a JsonElement, so the stored
        // JSON is passed through unchanged. A null or whitespace column gives null, and malformed
        // JSON throws.
        var productDefaults = productDefaultRows.Select(x =>
        {
            object? defaultValues = null;
            if (!string.IsNullOrWhiteSpace(x.DefaultValuesJson))
            {
                defaultValues = JsonSerializer.Deserialize<object>(x.DefaultValuesJson!);
            }

            return new LabelTemplateProductDefaultDto
            {
                ProductId = x.ProductId,
                LabelTypeId = x.LabelTypeId,
                DefaultValues = defaultValues,
                OrderNum = x.OrderNum
            };
        }).ToList();

        // The output Id is the TemplateCode, which is why every other method takes the code as its
        // id.
        return new LabelTemplateGetOutputDto
        {
            Id = template.TemplateCode,
            TemplateCode = template.TemplateCode,
            TemplateName = template.TemplateName,
            LabelType = template.LabelType,
            Unit = template.Unit,
            Width = template.Width,
            Height = template.Height,
            AppliedLocationType = template.AppliedLocationType,
            ShowRuler = template.ShowRuler,
            ShowGrid = template.ShowGrid,
            VersionNo = template.VersionNo,
            State = template.State,
            Elements = elements.Select(e =>
            {
                object? configJson = null;
                if (!string.IsNullOrWhiteSpace(e.ConfigJson))
                {
                    configJson = JsonSerializer.Deserialize<object>(e.ConfigJson!);
                }

                // The element's Id is its ElementKey, not the row Id, because element rows get a
                // new generated Id on every save while the key supplied by the client is kept.
                return new LabelTemplateElementDto
                {
                    Id = e.ElementKey,
                    ElementType = e.ElementType,
                    TypeAdd = e.TypeAdd,
                    ElementName = e.ElementName,
                    PosX = e.PosX,
                    PosY = e.PosY,
                    Width = e.Width,
                    Height = e.Height,
                    Rotation = e.Rotation,
                    BorderType = e.BorderType,
                    ZIndex = e.ZIndex,
                    OrderNum = e.OrderNum,
                    ValueSourceType = e.ValueSourceType,
                    BindingExpr = e.BindingExpr,
                    AutoQueryKey = e.AutoQueryKey,
                    InputKey = e.InputKey,
                    IsRequiredInput = e.IsRequiredInput,
                    ConfigJson = configJson
                };
            }).ToList(),
            AppliedLocationIds = locationIds,
            TemplateProductDefaults = productDefaults
        };
    }

    /// <summary>
    /// 新增模板（主表 + 组件整存）
    /// </summary>
    [UnitOfWork]
    public async Task<LabelTemplateGetOutputDto> CreateAsync(LabelTemplateCreateInputVo input)
    {
        // Code and name are trimmed before they are validated and stored, so " A1 " is saved as
        // "A1".
        var code = input.TemplateCode?.Trim();
        var name = input.TemplateName?.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new UserFriendlyException("模板编码不能为空");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException("模板名称不能为空");
        }

        // Only non-deleted templates count as duplicates, so a code that belonged to a
        // soft-deleted template can be reused.
        if (await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>().AnyAsync(x => !x.IsDeleted && x.TemplateCode == code))
        {
            throw new UserFriendlyException("模板编码已存在");
        }

        // Creation and modification times use local server time and get the same value on insert.
        var now = DateTime.Now;
        var entity = new FlLabelTemplateDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            IsDeleted = false,
            CreationTime = now,
            CreatorId = CurrentUser?.Id?.ToString(),
            LastModifierId = CurrentUser?.Id?.ToString(),
            LastModificationTime = now,
            ConcurrencyStamp = string.Empty,
            TemplateCode = code,
            TemplateName = name,
            LabelType = input.LabelType,
            Unit = string.IsNullOrWhiteSpace(input.Unit) ? "inch" : input.Unit.Trim(),
            Width = input.Width,
            Height = input.Height,
            AppliedLocationType = string.IsNullOrWhiteSpace(input.AppliedLocationType) ? "ALL" : input.AppliedLocationType.Trim(),
            ShowRuler = input.ShowRuler,
            ShowGrid = input.ShowGrid,
            VersionNo = 1,
            State = input.State
        };
        await _dbContext.SqlSugarClient.Insertable(entity).ExecuteCommandAsync();

        // An empty list is passed for product defaults, so a new template starts with no product
        // default rows. Elements and locations, however, come from the input.
        await RebuildTemplateElementsLocationsAndDefaultsAsync(
            entity.Id,
            input.Elements,
            entity.AppliedLocationType,
            input.AppliedLocationIds,
            new List<LabelTemplateProductDefaultDto>());

        // The result is re-read by code so that the defaults filled in above ("inch", "ALL",
        // version 1) appear in the response.
        return await GetAsync(code);
    }

    /// <summary>
    /// 修改模板（主表 + 组件整存）
    /// </summary>
    [UnitOfWork]
    public async Task<LabelTemplateGetOutputDto> UpdateAsync(string id, LabelTemplateUpdateInputVo input)
    {
        // The template is found by its current code, before any rename from the input is applied.
        var template = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.TemplateCode == id);
        if (template == null)
        {
            throw new UserFriendlyException("模板不存在");
        }

        var code = input.TemplateCode?.Trim();
        var name = input.TemplateName?.Trim();
        // The existence query runs only when the new code differs from the current one ignoring
        // case. For example, renaming "abc" to "ABC" skips the query but still writes "ABC"
        // further down.
        if (!string.IsNullOrWhiteSpace(code) && !string.Equals(code, template.TemplateCode, StringComparison.OrdinalIgnoreCase))
        {
            if (await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>().AnyAsync(x => !x.IsDeleted && x.TemplateCode == code))
            {
                throw new UserFriendlyException("模板编码已存在");
            }
        }

        // A null name keeps the current name.
        template.TemplateName = name ?? template.TemplateName;
        template.LabelType = input.LabelType;
        // A blank unit or location type keeps the stored value, unlike CreateAsync, which falls
        // back to "inch" and "ALL".
        template.Unit = string.IsNullOrWhiteSpace(input.Unit) ? template.Unit : input.Unit.Trim();
        template.Width = input.Width;
        template.Height = input.Height;
        template.AppliedLocationType = string.IsNullOrWhiteSpace(input.AppliedLocationType) ? template.AppliedLocationType : input.AppliedLocationType.Trim();
        template.ShowRuler = input.ShowRuler;
        template.ShowGrid = input.ShowGrid;
        template.State = input.State;
        // Every successful update raises VersionNo by one, even when nothing else changed.
        template.VersionNo = template.VersionNo + 1;
        template.LastModifierId = CurrentUser?.Id?.ToString();
        template.LastModificationTime = DateTime.Now;
        if (!string.IsNullOrWhiteSpace(code))
        {
            template.TemplateCode = code;
        }

        // The main row is written before the children are rebuilt, and the rebuild uses the
        // updated AppliedLocationType.
        await _dbContext.SqlSugarClient.Updateable(template).ExecuteCommandAsync();

        // The input's product defaults are passed through. If they are null the rebuild leaves the
        // existing default rows untouched, and if they are an empty list it clears them.
        await RebuildTemplateElementsLocationsAndDefaultsAsync(
            template.Id,
            input.Elements,
            template.AppliedLocationType,
            input.AppliedLocationIds,
            input.TemplateProductDefaults);

        // The template is re-read by its possibly renamed code. Using the old id here would no
        // longer find the row.
        return await GetAsync(template.TemplateCode);
    }

    /// <summary>
    /// 删除模板（逻辑删除）
    /// </summary>
    [UnitOfWork]
    public async Task DeleteAsync(string id)
    {
        // An unknown or already deleted code returns without error, so repeating a delete is
        // harmless.
        var template = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.TemplateCode == id);
        if (template == null)
        {
            return;
        }

        // Deletion is refused while any non-deleted label references the template's internal Id.
        var hasBoundLabels = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .AnyAsync(x => !x.IsDeleted && x.TemplateId == template.Id);
        if (hasBoundLabels)
        {
            throw new UserFriendlyException("该模板已被标签引用，无法删除");
        }

        // The main row is only flagged as deleted, while its element, location and product default
        // rows below are physically removed.
        template.IsDeleted = true;
        template.LastModifierId = CurrentUser?.Id?.ToString();
        template.LastModificationTime = DateTime.Now;
        await _dbContext.SqlSugarClient.Updateable(template).ExecuteCommandAsync();

        await _dbContext.SqlSugarClient.Deleteable<FlLabelTemplateElementDbEntity>()
            .Where(x => x.TemplateId == template.Id)
            .ExecuteCommandAsync();
        await _dbContext.SqlSugarClient.Deleteable<FlLabelTemplateLocationDbEntity>()
            .Where(x => x.TemplateId == template.Id)
            .ExecuteCommandAsync();
        await _dbContext.SqlSugarClient.Deleteable<FlLabelTemplateProductDefaultDbEntity>()
            .Where(x => x.TemplateId == template.Id)
            .ExecuteCommandAsync();
    }

    /// <summary>
    /// Replaces a template's child rows wholesale. Elements are always deleted, and re-inserted
    /// only when the list is non-empty, so null or empty clears them. Location rows are always
    /// deleted and re-inserted only for "SPECIFIED". Product default rows change only when a
    /// non-null list is given. Any validation failure throws UserFriendlyException after the
    /// earlier steps have already run.
    /// </summary>
    private async Task RebuildTemplateElementsLocationsAndDefaultsAsync(
        string templateDbId,
        List<LabelTemplateElementDto>? elements,
        string appliedLocationType,
        List<string>? appliedLocationIds,
        List<LabelTemplateProductDefaultDto>? templateProductDefaults)
    {
        await _dbContext.SqlSugarClient.Deleteable<FlLabelTemplateElementDbEntity>()
            .Where(x => x.TemplateId == templateDbId)
            .ExecuteCommandAsync();

        // Each element gets a fresh generated row Id. A blank Rotation, BorderType or
        // ValueSourceType is stored as "horizontal", "none" or "FIXED", and a blank TypeAdd is
        // stored as null.
        if (elements is {Count: > 0})
        {
            var rows = elements.Select(e =>
            {
                var trimmedName = EnsureElementName(e.ElementName);
                // ConfigJson is serialized back to a JSON string, and the reverse of this happens
                // in GetAsync.
                var configJson = e.ConfigJson == null ? null : JsonSerializer.Serialize(e.ConfigJson);
                return new FlLabelTemplateElementDbEntity
                {
                    Id = _guidGenerator.Create().ToString(),
                    TemplateId = templateDbId,
                    ElementKey = e.Id,
                    ElementType = e.ElementType,
                    TypeAdd = string.IsNullOrWhiteSpace(e.TypeAdd) ? null : e.TypeAdd.Trim(),
                    ElementName = trimmedName,
                    PosX = e.PosX,
                    PosY = e.PosY,
                    Width = e.Width,
                    Height = e.Height,
                    Rotation = string.IsNullOrWhiteSpace(e.Rotation) ? "horizontal" : e.Rotation,
                    BorderType = string.IsNullOrWhiteSpace(e.BorderType) ? "none" : e.BorderType,
                    ZIndex = e.ZIndex,
                    OrderNum = e.OrderNum,
                    ValueSourceType = string.IsNullOrWhiteSpace(e.ValueSourceType) ? "FIXED" : e.ValueSourceType,
                    BindingExpr = e.BindingExpr,
                    AutoQueryKey = e.AutoQueryKey,
                    InputKey = e.InputKey,
                    IsRequiredInput = e.IsRequiredInput,
                    ConfigJson = configJson
                };
            }).ToList();
            await _dbContext.SqlSugarClient.Insertable(rows).ExecuteCommandAsync();
        }

        await _dbContext.SqlSugarClient.Deleteable<FlLabelTemplateLocationDbEntity>()
            .Where(x => x.TemplateId == templateDbId)
            .ExecuteCommandAsync();
        // The location type is compared ignoring case. Any other value, such as "ALL", leaves the
        // template with no location rows.
        if (string.Equals(appliedLocationType, "SPECIFIED", StringComparison.OrdinalIgnoreCase))
        {
            // Blank ids are dropped, and the rest are trimmed and de-duplicated with
            // case-sensitive equality. For example, [" S1", "S1", ""] becomes ["S1"], while "s1"
            // would still count as a separate id.
            var locationIds = (appliedLocationIds ?? [])
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct()
                .ToList();
            // A "SPECIFIED" template must name at least one location. An input made only of blanks
            // fails here, after the old location rows were already deleted.
            if (locationIds.Count == 0)
            {
                throw new UserFriendlyException("指定门店模板必须至少选择一个门店");
            }

            var rows = locationIds.Select(locId => new FlLabelTemplateLocationDbEntity
            {
                Id = _guidGenerator.Create().ToString(),
                TemplateId = templateDbId,
                LocationId = locId
            }).ToList();
            await _dbContext.SqlSugarClient.Insertable(rows).ExecuteCommandAsync();
        }

        if (templateProductDefaults is not null)
        {
            // Checks for duplicate product/label-type pairs before anything is deleted, so a
            // duplicate leaves the existing defaults in place. Pairs are compared trimmed and
            // ignoring case, so ("P1","T1") and (" p1","t1 ") collide.
            var uniqueCheck = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in templateProductDefaults)
            {
                var pid = x.ProductId?.Trim();
                var ltid = x.LabelTypeId?.Trim();
                // Entries with a blank id are skipped by the duplicate check but rejected further
                // down when the rows are built.
                if (string.IsNullOrWhiteSpace(pid) || string.IsNullOrWhiteSpace(ltid))
                {
                    continue;
                }

                var key = $"{pid}::{ltid}";
                if (!uniqueCheck.Add(key))
                {
                    throw new UserFriendlyException($"模板默认值绑定重复：产品[{pid}]与标签类型[{ltid}]只能存在一条");
                }
            }

            // Existing defaults are removed only after the whole list has passed the duplicate
            // check.
            await _dbContext.SqlSugarClient.Deleteable<FlLabelTemplateProductDefaultDbEntity>()
                .Where(x => x.TemplateId == templateDbId)
                .ExecuteCommandAsync();

            if (templateProductDefaults.Count > 0)
            {
                var rows = templateProductDefaults.Select((x, idx) =>
                {
                    var pid = x.ProductId?.Trim();
                    var ltid = x.LabelTypeId?.Trim();
                    if (string.IsNullOrWhiteSpace(pid))
                    {
                        throw new UserFriendlyException("模板默认值绑定中，产品Id不能为空");
                    }

                    if (string.IsNullOrWhiteSpace(ltid))
                    {
                        throw new UserFriendlyException("模板默认值绑定中，标签类型Id不能为空");
                    }

                    var defaultValuesJson = x.DefaultValues == null ? null : JsonSerializer.Serialize(x.DefaultValues);
                    return new FlLabelTemplateProductDefaultDbEntity
                    {
                        Id = _guidGenerator.Create().ToString(),
                        TemplateId = templateDbId,
                        ProductId = pid,
                        LabelTypeId = ltid,
                        DefaultValuesJson = defaultValuesJson,
                        OrderNum = x.OrderNum <= 0 ? idx + 1 : x.OrderNum
                    };
                }).ToList();
                await _dbContext.SqlSugarClient.Insertable(rows).ExecuteCommandAsync();
            }
        }
    }

    /// <summary>
    /// Returns the trimmed element name and rejects null, empty or whitespace names, which stops
    /// the whole element save.
    /// </summary>
    private static string EnsureElementName(string? elementName)
    {
        var trimmed = elementName?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            throw new UserFriendlyException("组件名字不能为空");
        }

        return trimmed;
    }
    /// <summary>
    /// Builds a page result from a skip/take pair and a total count. When maxResultCount is zero or
    /// less, the page size becomes the number of items returned. For example, total 45 with page
    /// size 20 gives Math.Ceiling(2.25) = 3 pages. If that fallback page size is also 0 (no items),
    /// the page index is forced to 1 and the page count to 0, which avoids dividing by zero.
    /// </summary>
    private static PagedResultWithPageDto<T> BuildPagedResult<T>(
        int skipCount,
        int maxResultCount,
        int total,
        List<T> items)
    {
        var pageSize = maxResultCount <= 0 ? items.Count : maxResultCount;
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
    /// <summary>
    /// Does the same calculation as the overload above, but reads the total from a SqlSugar
    /// RefAsync&lt;int&gt;, the holder that async paged queries fill with the row count, through
    /// its Value property.
    /// </summary>
    private static PagedResultWithPageDto<T> BuildPagedResult<T>(int skipCount, int maxResultCount, RefAsync<int> total, List<T> items)
    {
        var pageSize = maxResultCount <= 0 ? items.Count : maxResultCount;
        var pageIndex = pageSize <= 0 ? 1 : PagedQueryConvention.PageIndexFromSkipCount(skipCount);
        var totalPages = pageSize <= 0 ? 0 : (int)Math.Ceiling(total.Value / (double)pageSize);
        return new PagedResultWithPageDto<T>
        {
            PageIndex = pageIndex,
            PageSize = pageSize,
            TotalCount = total.Value,
            TotalPages = totalPages,
            Items = items
        };
    }
}
