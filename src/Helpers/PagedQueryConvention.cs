namespace FoodLabeling.Application.Helpers;

public static class PagedQueryConvention
{
    /// <summary>将网关传入的 <c>skipCount</c> 转为分页仓储使用的 <c>pageIndex</c>（从 1 开始的页码）。</summary>
    public static int PageIndexFromSkipCount(int skipCount) => skipCount > 0 ? skipCount : 1;
}
