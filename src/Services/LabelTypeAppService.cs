/*
 * Manages label types: keyword-filtered paged listing with per-type label counts, single fetch,
 * create, update and soft delete, all through the SqlSugar client. Listing first reads a page of
 * non-deleted types. It then runs one grouped count over labels for just those ids and merges the
 * counts into output DTOs. BuildPagedResult then adds the page metadata. Create and update trim
 * and require a code and a name, and reject any clash with another non-deleted type. They then
 * write the row and re-read it through GetAsync. Delete only marks the row deleted, and only when
 * no non-deleted label points at it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.LabelType;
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

namespace FoodLabeling.Application.Services
{
    public class LabelTypeAppService : ApplicationService, ILabelTypeAppService
    {
        private readonly ISqlSugarDbContext _dbContext;
        private readonly IGuidGenerator _guidGenerator;

        public LabelTypeAppService(ISqlSugarDbContext dbContext, IGuidGenerator guidGenerator)
        {
            _dbContext = dbContext;
            _guidGenerator = guidGenerator;
        }

        public async Task<PagedResultWithPageDto<LabelTypeGetListOutputDto>> GetListAsync(LabelTypeGetListInputVo input)
        {
            // A null or whitespace keyword turns off both WhereIF filters, so every non-deleted
            // type matches. Otherwise a type matches when its code or its name contains the
            // trimmed text.
            var keyword = input.TypeCodeOrTypeName?.Trim();

            RefAsync<int> total = 0;
            // Only the paged branch below uses this index; the unpaged branch always asks for page
            // 1.
            var pageIndex = PagedQueryConvention.PageIndexFromSkipCount(input.SkipCount);
            List<FlLabelTypeDbEntity> entities;
            if (input.MaxResultCount <= 0)
            {
                // When MaxResultCount is zero or less, the page size passed is the full filtered
                // row count, so the first page, whatever the skip count, holds every match.
                entities = await _dbContext.SqlSugarClient.Queryable<FlLabelTypeDbEntity>()
                    .Where(x => !x.IsDeleted)
                    .WhereIF(!string.IsNullOrWhiteSpace(keyword), x =>
                        x.TypeCode.Contains(keyword) || x.TypeName.Contains(keyword))
                    .OrderBy(x => x.OrderNum)
                    .OrderBy(x => x.Id)
                    .ToPageListAsync(1, _dbContext.SqlSugarClient.Queryable<FlLabelTypeDbEntity>()
                        .Where(x => !x.IsDeleted)
                        .WhereIF(!string.IsNullOrWhiteSpace(keyword), x =>
                            x.TypeCode.Contains(keyword) || x.TypeName.Contains(keyword))
                        .Count());
                // This branch calls ToPageListAsync without the RefAsync total, so total is set
                // from the rows that came back.
                total = entities.Count;
            }
            else
            {
                // ToPageListAsync fills total with the filtered count across all pages, not just
                // this page. Sorting by OrderNum with Id as a tie-breaker keeps the order stable,
                // so consecutive pages neither overlap nor skip rows.
                entities = await _dbContext.SqlSugarClient.Queryable<FlLabelTypeDbEntity>()
                    .Where(x => !x.IsDeleted)
                    .WhereIF(!string.IsNullOrWhiteSpace(keyword), x =>
                        x.TypeCode.Contains(keyword) || x.TypeName.Contains(keyword))
                    .OrderBy(x => x.OrderNum)
                    .OrderBy(x => x.Id)
                    .ToPageListAsync(pageIndex, input.MaxResultCount, total);
            }

            // Counts are fetched only for the types on this page. An empty page skips the grouped
            // query and uses an empty map.
            var ids = entities.Select(x => x.Id).ToList();
            // The query groups non-deleted labels by LabelTypeId. A type with no labels gets no
            // group and is absent from the map.
            var countMap = ids.Count > 0
                ? (await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
                    .Where(x => !x.IsDeleted && ids.Contains(x.LabelTypeId))
                    .GroupBy(x => x.LabelTypeId)
                    .Select(x => new { TypeId = x.LabelTypeId, Count = SqlFunc.AggregateCount(x.Id) })
                    .ToListAsync()).ToDictionary(x => x.TypeId, x => (long)x.Count)
                : new Dictionary<string, long>();

            // NoOfLabels falls back to 0 for a type absent from the count map. LastEdited uses
            // CreationTime when the row was never modified.
            var output = entities.Select(x => new LabelTypeGetListOutputDto
            {
                Id = x.Id,
                TypeCode = x.TypeCode,
                TypeName = x.TypeName,
                State = x.State,
                OrderNum = x.OrderNum,
                NoOfLabels = countMap.TryGetValue(x.Id, out var count) ? count : 0,
                LastEdited = x.LastModificationTime ?? x.CreationTime
            }).ToList();

            return BuildPagedResult(input.SkipCount, input.MaxResultCount, total, output);
        }

        /// <summary>
        /// A missing id and a soft-deleted id both raise the same warning-level user error. Create
        /// and Update call this to return the stored state.
        /// </summary>
        public async Task<LabelTypeGetOutputDto> GetAsync(string id)
        {
            var entity = await _dbContext.SqlSugarClient.Queryable<FlLabelTypeDbEntity>()
                .FirstAsync(x => x.Id == id && !x.IsDeleted);
            if (entity == null)
            {
                throw new UserFriendlyException("标签类型不存在", logLevel: LogLevel.Warning);
            }
            return MapToGetOutput(entity);
        }

        public async Task<LabelTypeGetOutputDto> CreateAsync(LabelTypeCreateInputVo input)
        {
            // Trimming happens before the blank check and the duplicate check, so the values
            // stored, checked and compared are the trimmed ones.
            var code = input.TypeCode?.Trim();
            var name = input.TypeName?.Trim();
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            {
                throw new UserFriendlyException("类型编码和名称不能为空", logLevel: LogLevel.Warning);
            }

            // A clash on either field is enough to reject. For example, a new type with a fresh
            // code but an existing name fails. Soft-deleted rows are ignored, so their code and
            // name can be reused.
            var exists = await _dbContext.SqlSugarClient.Queryable<FlLabelTypeDbEntity>()
                .AnyAsync(x => !x.IsDeleted && (x.TypeCode == code || x.TypeName == name));
            if (exists)
            {
                throw new UserFriendlyException("类型编码或名称已存在", logLevel: LogLevel.Warning);
            }

            // The Id is a generated GUID stored as a string; the creation and modification audit
            // fields are not set here.
            var entity = new FlLabelTypeDbEntity
            {
                Id = _guidGenerator.Create().ToString(),
                TypeCode = code,
                TypeName = name,
                State = input.State,
                OrderNum = input.OrderNum
            };
            await _dbContext.SqlSugarClient.Insertable(entity).ExecuteCommandAsync();
            return await GetAsync(entity.Id);
        }

        public async Task<LabelTypeGetOutputDto> UpdateAsync(string id, LabelTypeUpdateInputVo input)
        {
            var entity = await _dbContext.SqlSugarClient.Queryable<FlLabelTypeDbEntity>()
                .FirstAsync(x => x.Id == id && !x.IsDeleted);
            if (entity == null)
            {
                throw new UserFriendlyException("标签类型不存在", logLevel: LogLevel.Warning);
            }

            var code = input.TypeCode?.Trim();
            var name = input.TypeName?.Trim();
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            {
                throw new UserFriendlyException("类型编码和名称不能为空", logLevel: LogLevel.Warning);
            }

            // The row being edited is excluded, so saving it with its own unchanged code and name
            // passes.
            var exists = await _dbContext.SqlSugarClient.Queryable<FlLabelTypeDbEntity>()
                .AnyAsync(x => !x.IsDeleted && x.Id != id && (x.TypeCode == code || x.TypeName == name));
            if (exists)
            {
                throw new UserFriendlyException("类型编码或名称已存在", logLevel: LogLevel.Warning);
            }

            entity.TypeCode = code;
            entity.TypeName = name;
            entity.State = input.State;
            entity.OrderNum = input.OrderNum;
            // LastModifierId stays null when there is no current user or the user has no id.
            entity.LastModificationTime = DateTime.Now;
            entity.LastModifierId = CurrentUser?.Id?.ToString();
            // Updateable is given the whole entity loaded above with the new values applied.
            await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
            return await GetAsync(id);
        }

        /// <summary>
        /// A missing or already-deleted id returns without error, so repeating a delete is
        /// harmless.
        /// </summary>
        public async Task DeleteAsync(string id)
        {
            var entity = await _dbContext.SqlSugarClient.Queryable<FlLabelTypeDbEntity>()
                .FirstAsync(x => x.Id == id && !x.IsDeleted);
            if (entity == null)
            {
                return;
            }

            // Only non-deleted labels block the delete; labels that are themselves soft-deleted do
            // not.
            var hasLabels = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
                .AnyAsync(x => !x.IsDeleted && x.LabelTypeId == id);
            if (hasLabels)
            {
                throw new UserFriendlyException("该标签类型已被标签引用，无法删除", logLevel: LogLevel.Warning);
            }

            // The row stays in the table with IsDeleted set, so every query here that filters on
            // !IsDeleted stops seeing it.
            entity.IsDeleted = true;
            entity.LastModificationTime = DateTime.Now;
            entity.LastModifierId = CurrentUser?.Id?.ToString();
            await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
        }

        /// <summary>
        /// Single-item output carries no label count or LastEdited, unlike the list output.
        /// </summary>
        private static LabelTypeGetOutputDto MapToGetOutput(FlLabelTypeDbEntity x)
        {
            return new LabelTypeGetOutputDto
            {
                Id = x.Id,
                TypeCode = x.TypeCode,
                TypeName = x.TypeName,
                State = x.State,
                OrderNum = x.OrderNum
            };
        }

        /// <summary>
        /// Example: maxResultCount 10 and total 25 give pageSize 10 and totalPages 3. With
        /// maxResultCount 0 and 7 items, pageSize is 7 and totalPages is 1. With no items and
        /// maxResultCount 0, pageSize is 0, pageIndex is 1 and totalPages is 0.
        /// </summary>
        private static PagedResultWithPageDto<T> BuildPagedResult<T>(int skipCount, int maxResultCount, int total, List<T> items)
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
    }
}
