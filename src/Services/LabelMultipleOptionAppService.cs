/*
 * Provides list, detail, create, update and soft-delete operations for label multiple-option
 * records stored through SqlSugar. Every read and duplicate check ignores rows flagged IsDeleted,
 * so deletion only hides a record. Create and update trim and validate code and name, reject
 * clashes with other live rows, write the entity, then return the stored state by calling
 * GetAsync. The list query applies a caller sort only after NormalizeSorting accepts every segment
 * against the entity's mapped columns, and BuildPagedResult derives the page metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.LabelMultipleOption;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using SqlSugar;
using Volo.Abp.Guids;
using Yi.Framework.Ddd.Application;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

/// <summary>
/// 标签多选项服务。
/// </summary>
public class LabelMultipleOptionAppService : Volo.Abp.Application.Services.ApplicationService, ILabelMultipleOptionAppService
{
    /// <summary>
    /// Source of every query, insert and update in this service.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    /// <summary>
    /// Supplies the Guid whose string form becomes the Id of each new record.
    /// </summary>
    private readonly IGuidGenerator _guidGenerator;

    /// <summary>
    /// 初始化标签多选项服务。
    /// </summary>
    public LabelMultipleOptionAppService(ISqlSugarDbContext dbContext, IGuidGenerator guidGenerator)
    {
        _dbContext = dbContext;
        _guidGenerator = guidGenerator;
    }

    /// <summary>
    /// 获取多选项分页列表。
    /// </summary>
    public async Task<PagedResultWithPageDto<LabelMultipleOptionGetListOutputDto>> GetListAsync(LabelMultipleOptionGetListInputVo input)
    {
        // Filled by ToPageListAsync with the row count matching the filters, not just the current
        // page.
        RefAsync<int> total = 0;
        var keyword = input.Keyword?.Trim();
        // The keyword matches a substring of either the code or the name; a blank keyword or a
        // null State adds no condition.
        var query = _dbContext.SqlSugarClient.Queryable<FlLabelMultipleOptionDbEntity>()
            .Where(x => !x.IsDeleted)
            .WhereIF(!string.IsNullOrWhiteSpace(keyword), x => x.OptionCode.Contains(keyword!) || x.OptionName.Contains(keyword!))
            .WhereIF(input.State.HasValue, x => x.State == input.State);

        // A sort string that fails validation yields null and falls back to the default order
        // instead of raising an error.
        var sorting = string.IsNullOrWhiteSpace(input.Sorting) ? null : NormalizeSorting(input.Sorting);
        if (sorting is not null)
        {
            query = query.OrderBy(sorting);
        }
        else
        {
            // Default order puts the highest OrderNum first and breaks ties by newest creation.
            query = query.OrderByDescending(x => x.OrderNum).OrderByDescending(x => x.CreationTime);
        }

        var entities = await query.ToPageListAsync(input.SkipCount, input.MaxResultCount, total);
        // LastEdited falls back to CreationTime for rows that have never been modified.
        var items = entities.Select(x => new LabelMultipleOptionGetListOutputDto
        {
            Id = x.Id,
            OptionCode = x.OptionCode,
            OptionName = x.OptionName,
            OptionValuesJson = x.OptionValuesJson,
            State = x.State,
            OrderNum = x.OrderNum,
            LastEdited = x.LastModificationTime ?? x.CreationTime
        }).ToList();

        return BuildPagedResult(input.SkipCount, input.MaxResultCount, total, items);
    }

    /// <summary>
    /// 获取多选项详情。
    /// </summary>
    public async Task<LabelMultipleOptionGetOutputDto> GetAsync(string id)
    {
        var entity = await _dbContext.SqlSugarClient.Queryable<FlLabelMultipleOptionDbEntity>()
            .FirstAsync(x => x.Id == id && !x.IsDeleted);

        // Soft-deleted rows count as missing here as well.
        if (entity is null)
        {
            throw new Volo.Abp.UserFriendlyException("多选项不存在");
        }

        return new LabelMultipleOptionGetOutputDto
        {
            Id = entity.Id,
            OptionCode = entity.OptionCode,
            OptionName = entity.OptionName,
            OptionValuesJson = entity.OptionValuesJson,
            State = entity.State,
            OrderNum = entity.OrderNum
        };
    }

    /// <summary>
    /// 创建多选项。
    /// </summary>
    public async Task<LabelMultipleOptionGetOutputDto> CreateAsync(LabelMultipleOptionCreateInputVo input)
    {
        var code = input.OptionCode?.Trim();
        var name = input.OptionName?.Trim();
        // Checking after Trim means input of only spaces is rejected too.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
        {
            throw new Volo.Abp.UserFriendlyException("多选项编码和名称不能为空");
        }

        // A clash on either the code or the name alone is enough to reject; deleted rows do not
        // block reuse of their values.
        var exists = await _dbContext.SqlSugarClient.Queryable<FlLabelMultipleOptionDbEntity>()
            .AnyAsync(x => !x.IsDeleted && (x.OptionCode == code || x.OptionName == name));
        if (exists)
        {
            throw new Volo.Abp.UserFriendlyException("多选项编码或名称已存在");
        }

        var entity = new FlLabelMultipleOptionDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            OptionCode = code,
            OptionName = name,
            OptionValuesJson = input.OptionValuesJson?.Trim(),
            State = input.State,
            OrderNum = input.OrderNum
        };

        await _dbContext.SqlSugarClient.Insertable(entity).ExecuteCommandAsync();
        // Re-reading returns the values as stored rather than as submitted.
        return await GetAsync(entity.Id);
    }

    /// <summary>
    /// 更新多选项。
    /// </summary>
    public async Task<LabelMultipleOptionGetOutputDto> UpdateAsync(string id, LabelMultipleOptionUpdateInputVo input)
    {
        var entity = await _dbContext.SqlSugarClient.Queryable<FlLabelMultipleOptionDbEntity>()
            .FirstAsync(x => x.Id == id && !x.IsDeleted);

        if (entity is null)
        {
            throw new Volo.Abp.UserFriendlyException("多选项不存在");
        }

        var code = input.OptionCode?.Trim();
        var name = input.OptionName?.Trim();
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
        {
            throw new Volo.Abp.UserFriendlyException("多选项编码和名称不能为空");
        }

        var exists = await _dbContext.SqlSugarClient.Queryable<FlLabelMultipleOptionDbEntity>()
            .AnyAsync(x => !x.IsDeleted && x.Id != id && (x.OptionCode == code || x.OptionName == name));
        if (exists)
        {
            throw new Volo.Abp.UserFriendlyException("多选项编码或名称已存在");
        }

        entity.OptionCode = code;
        entity.OptionName = name;
        entity.OptionValuesJson = input.OptionValuesJson?.Trim();
        entity.State = input.State;
        entity.OrderNum = input.OrderNum;
        // Local server time is recorded, not UTC.
        entity.LastModificationTime = DateTime.Now;
        // Stays null when no user is signed in.
        entity.LastModifierId = CurrentUser?.Id?.ToString();

        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
        return await GetAsync(id);
    }

    /// <summary>
    /// 删除多选项。
    /// </summary>
    public async Task DeleteAsync(string id)
    {
        var entity = await _dbContext.SqlSugarClient.Queryable<FlLabelMultipleOptionDbEntity>()
            .FirstAsync(x => x.Id == id && !x.IsDeleted);

        // A missing or already deleted id is not an error, so repeated deletes succeed quietly.
        if (entity is null)
        {
            return;
        }

        // The row is kept and flagged, which removes it from every query in this service.
        entity.IsDeleted = true;
        entity.LastModificationTime = DateTime.Now;
        entity.LastModifierId = CurrentUser?.Id?.ToString();
        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
    }

    /// <summary>
    /// Whitelists a caller sort string; returns null if any part is invalid, otherwise the segments
    /// rejoined with ", ".
    /// </summary>
    private string? NormalizeSorting(string sorting)
    {
        var columns = _dbContext.SqlSugarClient.EntityMaintenance.GetEntityInfo<FlLabelMultipleOptionDbEntity>().Columns;
        // Both the property name and the database column name are accepted, ignoring case.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            if (!string.IsNullOrEmpty(column.PropertyName)) allowed.Add(column.PropertyName);
            if (!string.IsNullOrEmpty(column.DbColumnName)) allowed.Add(column.DbColumnName);
        }

        var parts = new List<string>();
        // Empty segments are dropped, so ",," produces no parts and the method returns null.
        foreach (var segment in sorting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A null separator array splits on any whitespace, giving the column and an optional
            // direction.
            var tokens = segment.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // One bad segment rejects the whole string: "OrderNum desc, Foo" returns null because
            // Foo is not a column.
            if (tokens.Length is < 1 or > 2 || !allowed.Contains(tokens[0]))
            {
                return null;
            }

            if (tokens.Length == 2
                && !tokens[1].Equals("asc", StringComparison.OrdinalIgnoreCase)
                && !tokens[1].Equals("desc", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Tokens keep the caller's casing, so "orderNum   DESC" becomes "orderNum DESC".
            parts.Add(string.Join(' ', tokens));
        }

        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    private static PagedResultWithPageDto<T> BuildPagedResult<T>(int skipCount, int maxResultCount, int total, List<T> items)
    {
        // A non-positive page size means the page size is reported as the number of items
        // returned.
        var actualMaxResultCount = maxResultCount <= 0 ? items.Count : maxResultCount;
        // When that count is also zero, page index is fixed at 1 and total pages at 0, avoiding
        // division by zero.
        var pageIndex = actualMaxResultCount <= 0 ? 1 : PagedQueryConvention.PageIndexFromSkipCount(skipCount);
        // Rounds up, so 45 rows at 20 per page give 3 pages.
        var totalPages = actualMaxResultCount <= 0 ? 0 : (int)Math.Ceiling((double)total / actualMaxResultCount);

        return new PagedResultWithPageDto<T>
        {
            PageIndex = pageIndex,
            PageSize = actualMaxResultCount,
            TotalCount = total,
            TotalPages = totalPages,
            Items = items
        };
    }
}
