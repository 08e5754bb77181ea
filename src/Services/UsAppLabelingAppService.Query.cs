using FoodLabeling.Application.Services.DbModels;
using SqlSugar;

namespace FoodLabeling.Application.Services;

public partial class UsAppLabelingAppService
{
    /// <summary>
    /// Label-product links of the store's bound products, with the store's live labels, their
    /// category, type and template (joined as PreviewAsync joins them) and the product's category
    /// left-joined, filtered by label category and by keyword on the product's name or code.
    /// </summary>
    private ISugarQueryable<FlLabelProductDbEntity, FlLabelDbEntity, FlProductDbEntity, FlLabelCategoryDbEntity,
        FlLabelTypeDbEntity, FlLabelTemplateDbEntity, FlProductCategoryDbEntity> BuildLabelingJoinQuery(
        string locationId, List<string> boundProductIds, string? labelCategoryId, string? keyword)
    {
        var categoryId = labelCategoryId?.Trim();
        return _dbContext.SqlSugarClient.Queryable<FlLabelProductDbEntity>()
            .InnerJoin<FlLabelDbEntity>((lp, l) => lp.LabelId == l.Id)
            .InnerJoin<FlProductDbEntity>((lp, l, p) => lp.ProductId == p.Id)
            .InnerJoin<FlLabelCategoryDbEntity>((lp, l, p, c) => l.LabelCategoryId == c.Id)
            .InnerJoin<FlLabelTypeDbEntity>((lp, l, p, c, t) => l.LabelTypeId == t.Id)
            .InnerJoin<FlLabelTemplateDbEntity>((lp, l, p, c, t, tpl) => l.TemplateId == tpl.Id)
            .LeftJoin<FlProductCategoryDbEntity>((lp, l, p, c, t, tpl, pc) => p.CategoryId == pc.Id && !pc.IsDeleted)
            .Where((lp, l, p, c, t, tpl, pc) => boundProductIds.Contains(lp.ProductId) && l.LocationId == locationId)
            .Where((lp, l, p, c, t, tpl, pc) => !l.IsDeleted && l.State && !p.IsDeleted && p.State)
            .Where((lp, l, p, c, t, tpl, pc) => !c.IsDeleted && c.State && !t.IsDeleted && t.State && !tpl.IsDeleted)
            .WhereIF(!string.IsNullOrWhiteSpace(categoryId), (lp, l, p, c, t, tpl, pc) => l.LabelCategoryId == categoryId)
            .WhereIF(!string.IsNullOrWhiteSpace(keyword),
                (lp, l, p, c, t, tpl, pc) => p.ProductName.Contains(keyword!) || p.ProductCode.Contains(keyword!));
    }
}
