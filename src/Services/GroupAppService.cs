/*
 * Serves listing, detail, create, update, soft delete and PDF export for groups over SqlSugar,
 * where each group belongs to a partner record. Listing and export share one filtered, sorted left
 * join of groups to partners, so the same input gives both the same rows. Writes trim and check
 * the name and partner id and confirm the partner is live. They then re-read the row through the
 * detail read, so callers get the resolved partner name. Deletion only sets IsDeleted, and every
 * read here skips rows marked that way.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.Group;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using Mapster;
using Microsoft.AspNetCore.Mvc;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Yi.Framework.SqlSugarCore.Abstractions;
using SqlSugar;

using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Uow;
using Volo.Abp.Guids;
using Volo.Abp.Security.Claims;
using Volo.Abp.Users;

namespace FoodLabeling.Application.Services;

public class GroupAppService : ApplicationService, IGroupAppService
{
    /// <summary>
    /// Upper bound on rows in one PDF export; a larger filtered count is rejected rather than cut
    /// short.
    /// </summary>
    private const int ExportPdfMaxRows = 5000;

    private readonly ISqlSugarDbContext _dbContext;
    private readonly IGuidGenerator _guidGenerator;

    public GroupAppService(ISqlSugarDbContext dbContext, IGuidGenerator guidGenerator)
    {
        _dbContext = dbContext;
        _guidGenerator = guidGenerator;
    }

    /// <summary>
    /// Returns one page of the shared joined query; SqlSugar fills total with the full filtered
    /// count while fetching only the requested slice.
    /// </summary>
    public async Task<PagedResultWithPageDto<GroupGetListOutputDto>> GetListAsync(GroupGetListInputVo input)
    {
        var query = BuildGroupJoinedQuery(input);
        var total = new RefAsync<int>(0);
        // Groups with no live partner get the placeholder 无 instead of a null or blank partner
        // name, and real partner names are trimmed.
        var items = await query
            .Select((g, p) => new GroupGetListOutputDto
            {
                Id = g.Id,
                GroupName = g.GroupName,
                PartnerId = g.PartnerId,
                PartnerName = string.IsNullOrWhiteSpace(p.PartnerName) ? "无" : p.PartnerName!.Trim(),
                State = g.State,
                CreationTime = g.CreationTime
            })
            .ToPageListAsync(input.SkipCount, input.MaxResultCount, total);

        return BuildPagedResult(input.SkipCount, input.MaxResultCount, total, items);
    }

    /// <summary>
    /// Trims the id first, so " abc " finds the row with id "abc"; a null, empty or blank id, a
    /// missing row and a soft-deleted row all raise a user-facing error.
    /// </summary>
    public async Task<GroupGetOutputDto> GetAsync(string id)
    {
        var groupId = id?.Trim();
        if (string.IsNullOrWhiteSpace(groupId))
        {
            throw new UserFriendlyException("组织Id不能为空");
        }

        var entity = await _dbContext.SqlSugarClient.Queryable<FlGroupDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.Id == groupId);
        if (entity == null)
        {
            throw new UserFriendlyException("组织不存在");
        }

        // The partner name is looked up separately, so if the partner was deleted after assignment
        // the name shows as the placeholder while PartnerId still holds the old id.
        var partnerName = await ResolvePartnerNameAsync(entity.PartnerId);
        return MapDetail(entity, partnerName);
    }

    /// <summary>
    /// The insert and the follow-up read run in one unit of work, and all checks run before the
    /// insert, so rejected input writes nothing.
    /// </summary>
    [UnitOfWork]
    public async Task<GroupGetOutputDto> CreateAsync(GroupCreateInputVo input)
    {
        var name = input.GroupName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException("组织名称不能为空");
        }

        var partnerId = input.PartnerId?.Trim();
        if (string.IsNullOrWhiteSpace(partnerId))
        {
            throw new UserFriendlyException("请选择所属合作伙伴");
        }

        // The partner must exist and not be soft-deleted; otherwise creation stops before anything
        // is written.
        await EnsurePartnerExistsAsync(partnerId);

        // Creation and modification stamps use the same instant, so a new row shows equal times.
        var now = Clock.Now;
        // Null when no user is signed in, which leaves CreatorId and LastModifierId null.
        var userId = CurrentUser?.Id?.ToString();
        var entity = new FlGroupDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            IsDeleted = false,
            GroupName = name,
            PartnerId = partnerId,
            State = input.State,
            CreationTime = now,
            CreatorId = userId,
            LastModificationTime = now,
            LastModifierId = userId
        };

        await _dbContext.SqlSugarClient.Insertable(entity).ExecuteCommandAsync();
        // Re-reading through GetAsync returns the stored row with its partner name resolved, in
        // the same shape as a detail read.
        return await GetAsync(entity.Id);
    }

    [UnitOfWork]
    public async Task<GroupGetOutputDto> UpdateAsync(string id, GroupUpdateInputVo input)
    {
        var groupId = id?.Trim();
        if (string.IsNullOrWhiteSpace(groupId))
        {
            throw new UserFriendlyException("组织Id不能为空");
        }

        // The row is looked up before the inputs are checked, so a bad id is reported ahead of a
        // blank name.
        var entity = await _dbContext.SqlSugarClient.Queryable<FlGroupDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.Id == groupId);
        if (entity == null)
        {
            throw new UserFriendlyException("组织不存在");
        }

        var name = input.GroupName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException("组织名称不能为空");
        }

        var partnerId = input.PartnerId?.Trim();
        if (string.IsNullOrWhiteSpace(partnerId))
        {
            throw new UserFriendlyException("请选择所属合作伙伴");
        }

        await EnsurePartnerExistsAsync(partnerId);

        // Only name, partner, state and the modifier stamps change; the creation fields keep the
        // values loaded into the entity passed to Updateable.
        entity.GroupName = name;
        entity.PartnerId = partnerId;
        entity.State = input.State;
        entity.LastModificationTime = Clock.Now;
        entity.LastModifierId = CurrentUser?.Id?.ToString();

        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
        return await GetAsync(groupId);
    }

    /// <summary>
    /// Soft delete: the row stays in the table with IsDeleted set, which hides it from every query
    /// here, and deleting an already deleted id raises the not-found error.
    /// </summary>
    [UnitOfWork]
    public async Task DeleteAsync(string id)
    {
        var groupId = id?.Trim();
        if (string.IsNullOrWhiteSpace(groupId))
        {
            throw new UserFriendlyException("组织Id不能为空");
        }

        var entity = await _dbContext.SqlSugarClient.Queryable<FlGroupDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.Id == groupId);
        if (entity == null)
        {
            throw new UserFriendlyException("组织不存在");
        }

        entity.IsDeleted = true;
        entity.LastModificationTime = Clock.Now;
        entity.LastModifierId = CurrentUser?.Id?.ToString();
        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
    }

    public async Task<IActionResult> ExportPdfAsync(GroupGetListInputVo input)
    {
        // QuestPDF needs a license type set before it generates a document.
        QuestPDF.Settings.License = LicenseType.Community;

        // Counting first lets an oversized export fail before any rows are loaded; the query is
        // built again for the fetch.
        var count = await BuildGroupJoinedQuery(input).CountAsync();
        if (count > ExportPdfMaxRows)
        {
            throw new UserFriendlyException($"导出数据超过上限 {ExportPdfMaxRows} 条，请缩小筛选范围");
        }

        // Take keeps the fetch within the cap even if rows are added between the count and this
        // read.
        var rows = await BuildGroupJoinedQuery(input)
            .Select((g, p) => new GroupGetListOutputDto
            {
                Id = g.Id,
                GroupName = g.GroupName,
                PartnerId = g.PartnerId,
                PartnerName = string.IsNullOrWhiteSpace(p.PartnerName) ? "无" : p.PartnerName!.Trim(),
                State = g.State,
                CreationTime = g.CreationTime
            })
            .Take(ExportPdfMaxRows)
            .ToListAsync();

        // The timestamp uses hyphens and an underscore, so the file name holds no colons or
        // spaces.
        var fileName = $"regions_{Clock.Now:yyyy-MM-dd_HH-mm-ss}.pdf";

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(10));
                page.Header().Text("Regions").SemiBold().FontSize(18);

                page.Content().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Four relative widths, one for each header cell below; cells fill the
                        // table left to right, so each row must add exactly four cells in this
                        // order.
                        columns.RelativeColumn(2.2f);
                        columns.RelativeColumn(2.4f);
                        columns.RelativeColumn(1.0f);
                        columns.RelativeColumn(1.6f);
                    });

                    // Shared header style: light grey background, padding and semibold text.
                    static IContainer CellHeader(IContainer c) =>
                        c.Background(Colors.Grey.Lighten3)
                            .Padding(6)
                            .DefaultTextStyle(x => x.SemiBold());

                    table.Cell().Element(CellHeader).Text("Region Name");
                    table.Cell().Element(CellHeader).Text("Parent company");
                    table.Cell().Element(CellHeader).Text("Status");
                    table.Cell().Element(CellHeader).Text("Created");

                    foreach (var row in rows)
                    {
                        // The boolean state is printed as active or inactive.
                        var st = row.State ? "active" : "inactive";
                        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(row.GroupName ?? string.Empty);
                        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(string.IsNullOrWhiteSpace(row.PartnerName) ? "无" : row.PartnerName!);
                        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(st);
                        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(row.CreationTime.ToString("yyyy-MM-dd HH:mm"));
                    }
                });
            });
        });

        // The stream is left open so the result can write it out as the response body.
        var ms = new MemoryStream();
        document.GeneratePdf(ms);
        // Rewinds after writing; without this the response would start reading at the end and send
        // no bytes.
        ms.Position = 0;

        return new FileStreamResult(ms, "application/pdf")
        {
            FileDownloadName = fileName
        };
    }

    /// <summary>
    /// Builds the shared filter and sort; nothing runs until a caller counts, pages or lists it.
    /// </summary>
    private ISugarQueryable<FlGroupDbEntity, FlPartnerDbEntity> BuildGroupJoinedQuery(GroupGetListInputVo input)
    {
        var keyword = input.Keyword?.Trim();
        var partnerId = input.PartnerId?.Trim();
        // The partner's IsDeleted check sits in the join condition, not the where clause, so a
        // group whose partner is deleted or missing still appears, with null partner columns. Each
        // WhereIF applies only when its input is set: State when it has a value, PartnerId and
        // Keyword when they are non-blank after trimming. Keyword matches as a substring of the
        // group name or the partner name.
        var query = _dbContext.SqlSugarClient.Queryable<FlGroupDbEntity>()
            .LeftJoin<FlPartnerDbEntity>((g, p) => g.PartnerId == p.Id && !p.IsDeleted)
            .Where((g, p) => !g.IsDeleted)
            .WhereIF(input.State.HasValue, (g, p) => g.State == input.State!.Value)
            .WhereIF(!string.IsNullOrWhiteSpace(partnerId), (g, p) => g.PartnerId == partnerId)
            .WhereIF(!string.IsNullOrWhiteSpace(keyword), (g, p) =>
                g.GroupName.Contains(keyword!) || (p.PartnerName != null && p.PartnerName.Contains(keyword!)));

        // Only the eight exact field and direction pairs are honoured, compared after trimming and
        // ignoring case, so "groupname DESC" sorts by name. "GroupName  desc" with two spaces, or
        // an unknown field, falls back to newest first.
        if (!string.IsNullOrWhiteSpace(input.Sorting))
        {
            var sorting = input.Sorting.Trim();
            if (sorting.Equals("GroupName desc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderByDescending((g, p) => g.GroupName);
            }
            else if (sorting.Equals("GroupName asc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderBy((g, p) => g.GroupName, OrderByType.Asc);
            }
            else if (sorting.Equals("CreationTime desc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderByDescending((g, p) => g.CreationTime);
            }
            else if (sorting.Equals("CreationTime asc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderBy((g, p) => g.CreationTime, OrderByType.Asc);
            }
            else if (sorting.Equals("State desc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderByDescending((g, p) => g.State);
            }
            else if (sorting.Equals("State asc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderBy((g, p) => g.State, OrderByType.Asc);
            }
            else if (sorting.Equals("PartnerName desc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderByDescending((g, p) => p.PartnerName);
            }
            else if (sorting.Equals("PartnerName asc", StringComparison.OrdinalIgnoreCase))
            {
                query = query.OrderBy((g, p) => p.PartnerName, OrderByType.Asc);
            }
            else
            {
                query = query.OrderByDescending((g, p) => g.CreationTime);
            }
        }
        else
        {
            // With no sorting text, the newest groups come first.
            query = query.OrderByDescending((g, p) => g.CreationTime);
        }

        return query;
    }

    /// <summary>
    /// Shared by create and update; a soft-deleted partner counts as missing.
    /// </summary>
    private async Task EnsurePartnerExistsAsync(string partnerId)
    {
        var exists = await _dbContext.SqlSugarClient.Queryable<FlPartnerDbEntity>()
            .AnyAsync(x => !x.IsDeleted && x.Id == partnerId);
        if (!exists)
        {
            throw new UserFriendlyException("所选合作伙伴不存在或已删除");
        }
    }

    /// <summary>
    /// Trims the stored name; a missing, deleted or blank-named partner yields the placeholder 无,
    /// matching the list projection.
    /// </summary>
    private async Task<string> ResolvePartnerNameAsync(string partnerId)
    {
        var partner = await _dbContext.SqlSugarClient.Queryable<FlPartnerDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.Id == partnerId);
        if (partner == null || string.IsNullOrWhiteSpace(partner.PartnerName))
        {
            return "无";
        }

        return partner.PartnerName.Trim();
    }

    /// <summary>
    /// Copies the group fields plus the resolved partner name; unlike the list row, it also carries
    /// LastModificationTime.
    /// </summary>
    private static GroupGetOutputDto MapDetail(FlGroupDbEntity x, string partnerName)
    {
        return new GroupGetOutputDto
        {
            Id = x.Id,
            GroupName = x.GroupName,
            PartnerId = x.PartnerId,
            PartnerName = partnerName,
            State = x.State,
            CreationTime = x.CreationTime,
            LastModificationTime = x.LastModificationTime
        };
    }

    /// <summary>
    /// Turns skip and take paging into page metadata.
    /// </summary>
    private static PagedResultWithPageDto<T> BuildPagedResult<T>(int skipCount, int maxResultCount, int total, List<T> items)
    {
        // A non-positive maxResultCount makes the returned items set the page size, for example 7
        // items with maxResultCount 0 give pageSize 7.
        var pageSize = maxResultCount <= 0 ? items.Count : maxResultCount;
        var pageIndex = pageSize <= 0 ? 1 : PagedQueryConvention.PageIndexFromSkipCount(skipCount);
        // Ceiling division, for example total 45 with pageSize 10 gives 5 pages; a zero page size,
        // possible only when no items came back, gives 0 pages and page index 1.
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
