/*
 * Lists label templates a page at a time. A trimmed keyword matches the template code or name, and
 * soft-deleted rows are skipped. Rows are sorted by last edit, falling back to creation time. The
 * page is then mapped to list DTOs and wrapped with the caller's skip and max values.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.LabelTemplate;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using SqlSugar;

namespace FoodLabeling.Application.Services;

public partial class LabelTemplateAppService
{
    /// <summary>
    /// 分页获取模板列表（按模板编码或名称筛选，最近编辑在前）
    /// </summary>
    public async Task<PagedResultWithPageDto<LabelTemplateGetListOutputDto>> GetListAsync(LabelTemplateGetListInputVo input)
    {
        // Trimming first means a whitespace-only keyword applies no filter rather than matching
        // spaces.
        var keyword = input.Keyword?.Trim();
        // ToPageListAsync writes the total match count into this RefAsync, and BuildPagedResult
        // then reports it.
        RefAsync<int> total = 0;
        var entities = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateDbEntity>()
            .Where(x => !x.IsDeleted)
            .WhereIF(!string.IsNullOrWhiteSpace(keyword), x => x.TemplateCode.Contains(keyword!) || x.TemplateName.Contains(keyword!))
            .OrderBy(x => x.LastModificationTime == null ? x.CreationTime : x.LastModificationTime, OrderByType.Desc)
            .ToPageListAsync(PagedQueryConvention.PageIndexFromSkipCount(input.SkipCount), input.MaxResultCount, total);
        var items = entities.Select(x => new LabelTemplateGetListOutputDto
        {
            Id = x.TemplateCode,
            TemplateCode = x.TemplateCode,
            TemplateName = x.TemplateName,
            LabelType = x.LabelType,
            Unit = x.Unit,
            Width = x.Width,
            Height = x.Height,
            AppliedLocationType = x.AppliedLocationType,
            State = x.State,
            VersionNo = x.VersionNo,
            LastEdited = x.LastModificationTime ?? x.CreationTime
        }).ToList();

        return BuildPagedResult(input.SkipCount, input.MaxResultCount, total, items);
    }
}
