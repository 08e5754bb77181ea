/*
 * Shared paging shapes: a paged result with page metadata, and the base query input that the list
 * inputs in the other DTO files derive from.
 */
namespace FoodLabeling.Application.Contracts.Dtos.Common;

public class PagedResultWithPageDto<T>
{
    public PagedResultWithPageDto() { }

    /// <summary>
    /// Copies items into a new List and leaves PageIndex, PageSize and TotalPages at 0 unless set
    /// afterwards; TotalCount is separate from Items.Count, e.g. 45 rows in total with 10 items on
    /// this page.
    /// </summary>
    public PagedResultWithPageDto(long totalCount, IReadOnlyList<T> items)
    {
        TotalCount = totalCount;
        Items = items.ToList();
    }

    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public long TotalCount { get; set; }
    public int TotalPages { get; set; }
    public List<T> Items { get; set; } = new();
}

// SkipCount is a 1-based page number; MaxResultCount <= 0 means "all rows on one page".
public class PagedQueryInputVo
{
    public int SkipCount { get; set; }
    public int MaxResultCount { get; set; }
    public string? Sorting { get; set; }
}
