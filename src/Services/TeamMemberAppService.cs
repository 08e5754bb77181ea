/*
 * Manages team members: user accounts with their location assignments and a single role, through
 * list, get, create, update, delete, PDF export, Excel import and bulk edit operations. Reads and
 * writes go through the user repository and SqlSugar queries on the user-role, role, location and
 * user-location tables. User ids are Guids, but the user-location table stores user and location
 * ids as strings, so those lookups compare ToString() values. Create and update both pass location
 * changes through UpsertUserLocationsAsync and finish by reloading through GetAsync, and the
 * import and bulk edit paths reuse CreateAsync and UpdateAsync row by row. List and PDF export
 * share BuildFilteredUserQueryAsync for filtering and MapUsersToOutputAsync for shaping the rows.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.TeamMember;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Options;
using FoodLabeling.Domain.Entities;
using FoodLabeling.Application.Services.DbModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SqlSugar;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Guids;
using Volo.Abp.Domain.Entities;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;
using Yi.Framework.Rbac.Domain.Entities;
using Yi.Framework.Rbac.Domain.Managers;
using Yi.Framework.Rbac.Domain.Shared.Enums;
using Yi.Framework.Ddd.Application.Services;
using Yi.Framework.SqlSugarCore.Abstractions;
using ISqlSugarDbContext = Yi.Framework.SqlSugarCore.Abstractions.ISqlSugarDbContext;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FoodLabeling.Application.Services
{
    /// <summary>
    /// Primary-constructor parameters are captured into the readonly fields below. Clock and
    /// CurrentUser, used by several methods, come from the ApplicationService base class.
    /// </summary>
    public class TeamMemberAppService(
        ISqlSugarRepository<UserAggregateRoot, Guid> userRepository,
        UserManager userManager,
        ISqlSugarDbContext dbContext,
        IGuidGenerator guidGenerator,
        IOptionsSnapshot<FoodLabelingBatchImportOptions> batchImportOptions) : ApplicationService, ITeamMemberAppService
    {
        private readonly ISqlSugarRepository<UserAggregateRoot, Guid> _userRepository = userRepository;
        private readonly UserManager _userManager = userManager;
        private readonly ISqlSugarDbContext _dbContext = dbContext;
        private readonly IGuidGenerator _guidGenerator = guidGenerator;
        /// <summary>
        /// The options snapshot is read per request scope, so template paths, upload limits, row
        /// caps and the default import password reflect configuration at the time of each call.
        /// </summary>
        private readonly IOptionsSnapshot<FoodLabelingBatchImportOptions> _batchImportOptions = batchImportOptions;

        /// <summary>
        /// Pages the filtered, sorted user query and attaches role and location data. When a
        /// LocationId filter is given, each row's AssignedLocations is narrowed to that one
        /// location instead of listing all of the user's locations.
        /// </summary>
        public async Task<PagedResultWithPageDto<TeamMemberGetListOutputDto>> GetListAsync(TeamMemberGetListInputVo input)
        {
            int pageIndex = PagedQueryConvention.PageIndexFromSkipCount(input.SkipCount);
            int pageSize = input.MaxResultCount;
            // RefAsync lets ToPageListAsync write back the unpaged row count from the same call.
            RefAsync<int> total = 0;
            var query = await BuildFilteredUserQueryAsync(input);
            // A client Sorting string is applied only when it passes IsSafeSorting. CreationTime
            // descending is then added: it breaks ties after a valid client sort, or it is the
            // whole order when there is none.
            var users = await query
                .OrderByIF(!string.IsNullOrWhiteSpace(input.Sorting) && IsSafeSorting(input.Sorting), input.Sorting!)
                .OrderByDescending(u => u.CreationTime)
                .ToPageListAsync(input.SkipCount, input.MaxResultCount, total);
            var items = await MapUsersToOutputAsync(users, input.LocationId, !string.IsNullOrWhiteSpace(input.LocationId));

            long totalCount = total;
            // TotalPages rounds up: 45 matching users with a page size of 20 gives ceil(2.25) = 3
            // pages.
            return new PagedResultWithPageDto<TeamMemberGetListOutputDto>
            {
                PageIndex = pageIndex,
                PageSize = pageSize,
                TotalCount = totalCount,
                TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize),
                Items = items
            };
        }

        /// <summary>
        /// Loads one non-deleted user with its location ids, the non-deleted locations behind those
        /// ids, and its first role row. A missing or soft-deleted user raises a
        /// UserFriendlyException.
        /// </summary>
        public async Task<TeamMemberGetOutputDto> GetAsync(Guid id)
        {
            var user = await _userRepository.GetByIdAsync(id);
            if (user == null || user.IsDeleted)
            {
                throw new UserFriendlyException("成员不存在");
            }

            // User-location rows key users by the Guid's string form, so the id is converted once
            // for the comparison.
            var userIdString = id.ToString();
            var assignedRows = await _dbContext.SqlSugarClient.Queryable<UserLocationDbEntity>()
                .Where(x => x.UserId == userIdString && !x.IsDeleted)
                .ToListAsync();
            // LocationIds keeps every assigned id. AssignedLocations below includes only ids whose
            // location still exists and is not deleted, so the two lists can differ in length.
            var locationIds = assignedRows.Select(x => x.LocationId).Distinct().ToList();
            // Location Ids are Guids, so each one is converted to a string in the query to match
            // the stored string ids.
            var assignedLocationEntities = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
                .Where(x => !x.IsDeleted)
                .Where(x => locationIds.Contains(x.Id.ToString()))
                .Select(x => new
                {
                    x.Id,
                    x.LocationCode,
                    x.LocationName
                })
                .ToListAsync();
            var assignedLocations = assignedLocationEntities.Select(x => new TeamMemberAssignedLocationDto
            {
                Id = x.Id.ToString(),
                LocationCode = x.LocationCode,
                LocationName = x.LocationName
            }).ToList();
            // Only the first user-role row is read; a user with no role gets a null RoleId.
            var userRole = await _dbContext.SqlSugarClient.Queryable<UserRoleEntity>()
                .FirstAsync(x => x.UserId == id);

            return new TeamMemberGetOutputDto
            {
                Id = user.Id,
                FullName = user.Name ?? string.Empty,
                UserName = user.UserName,
                Email = user.Email,
                Phone = user.Phone,
                State = user.State,
                RoleId = userRole?.RoleId,
                LocationIds = locationIds,
                AssignedLocations = assignedLocations
            };
        }

        /// <summary>
        /// Requires at least one location before anything is written. It then inserts the user,
        /// assigns the optional role, writes the location links and returns the reloaded member.
        /// </summary>
        public async Task<TeamMemberGetOutputDto> CreateAsync(TeamMemberCreateInputVo input)
        {
            if (input.LocationIds == null || input.LocationIds.Count == 0)
            {
                throw new UserFriendlyException("成员必须至少分配一个门店");
            }

            // New members are always non-admin and get a fixed UserSex value, since the input
            // carries neither field.
            var user = new UserAggregateRoot
            {
                Name = input.FullName.Trim(),
                UserName = input.UserName.Trim(),
                Email = input.Email?.Trim(),
                Phone = input.Phone,
                State = input.State,
                UserSex = UserSexEnum.Male,
                IsAdmin = false
            };

            // The plain input password is placed on EncryPassword and BuildPassword is then called
            // on the user. UpdateAsync repeats the same two steps when a new password is supplied.
            user.EncryPassword.Password = input.Password;
            user.BuildPassword();

            await _userRepository.InsertAsync(user);

            // Role assignment goes through UserManager with one user and one role. When RoleId is
            // absent, no role call is made at creation.
            if (input.RoleId.HasValue)
            {
                await _userManager.GiveUserSetRoleAsync(new List<Guid> { user.Id }, new List<Guid> { input.RoleId.Value });
            }

            // Location links are written last, using the inserted user's Id, and are validated
            // inside UpsertUserLocationsAsync.
            await UpsertUserLocationsAsync(user.Id, input.LocationIds!);

            // Returning through GetAsync gives the same shape and lookups as a direct read,
            // including AssignedLocations.
            return await GetAsync(user.Id);
        }

        /// <summary>
        /// Replaces the member's profile fields, its location set, its role and, optionally, its
        /// password. Each profile field in the input overwrites the stored value, including a null
        /// Email or Phone.
        /// </summary>
        public async Task<TeamMemberGetOutputDto> UpdateAsync(Guid id, TeamMemberUpdateInputVo input)
        {
            if (input.LocationIds == null || input.LocationIds.Count == 0)
            {
                throw new UserFriendlyException("成员必须至少分配一个门店");
            }

            var user = await _userRepository.GetByIdAsync(id);
            if (user == null || user.IsDeleted)
            {
                throw new UserFriendlyException("成员不存在");
            }

            // Locations are reconciled before the user row is touched, so an invalid location id
            // throws before any profile change is saved.
            await UpsertUserLocationsAsync(id, input.LocationIds!);

            user.Name = input.FullName.Trim();
            user.UserName = input.UserName.Trim();
            user.Email = input.Email?.Trim();
            user.Phone = input.Phone;
            user.State = input.State;

            // A blank Password leaves the stored password as it is.
            if (!string.IsNullOrWhiteSpace(input.Password))
            {
                user.EncryPassword.Password = input.Password;
                user.BuildPassword();
            }

            await _userRepository.UpdateAsync(user);

            // The role call to UserManager is always made. It sends the given role, or an empty
            // role list when RoleId is null.
            if (input.RoleId.HasValue)
            {
                await _userManager.GiveUserSetRoleAsync(new List<Guid> { id }, new List<Guid> { input.RoleId.Value });
            }
            else
            {
                await _userManager.GiveUserSetRoleAsync(new List<Guid> { id }, new List<Guid>());
            }

            return await GetAsync(id);
        }

        /// <summary>
        /// Soft-deletes a member and its active location links. An unknown or already-deleted id
        /// returns without error, so repeated calls do nothing further.
        /// </summary>
        public async Task DeleteAsync(Guid id)
        {
            var user = await _userRepository.GetByIdAsync(id);
            if (user == null || user.IsDeleted)
            {
                return;
            }

            user.IsDeleted = true;
            await _userRepository.UpdateAsync(user);

            var userIdString = id.ToString();
            // CurrentUser may have no Id; LastModifierId is then written as null.
            var currentUserId = CurrentUser?.Id?.ToString();
            // One set-based update soft-deletes every active location link of the user and stamps
            // the modifier and time.
            await _dbContext.SqlSugarClient.Updateable<UserLocationDbEntity>()
                .SetColumns(x => new UserLocationDbEntity
                {
                    IsDeleted = true,
                    LastModificationTime = DateTime.Now,
                    LastModifierId = currentUserId
                })
                .Where(x => x.UserId == userIdString && !x.IsDeleted)
                .ExecuteCommandAsync();
        }

        /// <summary>
        /// Streams a configured Excel template. The directory and the file name both come from
        /// options and must be non-blank, and the combined path must exist on disk; otherwise a
        /// UserFriendlyException names the missing setting or path.
        /// </summary>
        public Task<IActionResult> DownloadTeamMemberImportTemplateAsync()
        {
            var opt = _batchImportOptions.Value;
            var dir = opt.TemplateDirectory?.Trim();
            if (string.IsNullOrWhiteSpace(dir))
            {
                throw new UserFriendlyException("未配置批量导入模板目录 FoodLabeling:BatchImport:TemplateDirectory");
            }

            var fileName = opt.TeamMemberTemplateFileName?.Trim();
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new UserFriendlyException("未配置模板文件名 FoodLabeling:BatchImport:TeamMemberTemplateFileName");
            }

            var path = Path.Combine(dir, fileName);
            if (!File.Exists(path))
            {
                throw new UserFriendlyException($"模板文件不存在：{path}");
            }

            // The file is opened read-only with FileShare.Read, so concurrent downloads can open
            // it too. FileStreamResult disposes the stream after writing the response.
            return Task.FromResult<IActionResult>(new FileStreamResult(
                new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
            {
                FileDownloadName = fileName
            });
        }

        /// <summary>
        /// Produces a PDF of every user matching the list filters, without paging, using the same
        /// filter and sort rules as GetListAsync.
        /// </summary>
        public async Task<IActionResult> ExportTeamMembersPdfAsync([FromQuery] TeamMemberGetListInputVo input)
        {
            // QuestPDF requires a license type to be set before a document is generated.
            QuestPDF.Settings.License = LicenseType.Community;

            var query = await BuildFilteredUserQueryAsync(input);
            var users = await query
                .OrderByIF(!string.IsNullOrWhiteSpace(input.Sorting) && IsSafeSorting(input.Sorting), input.Sorting!)
                .OrderByDescending(u => u.CreationTime)
                .ToListAsync();

            // Unlike the list, the export passes no location restriction, so each row shows all of
            // a member's locations even when the data is filtered by LocationId.
            var rows = await MapUsersToOutputAsync(users, null, false);
            // The file name carries Clock.Now formatted to the second, so repeated exports get
            // distinct names unless they fall in the same second.
            var fileName = $"team-members_{Clock.Now:yyyy-MM-dd_HH-mm-ss}.pdf";

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Margin(22);
                    page.DefaultTextStyle(x => x.FontSize(8));
                    page.Header().Text("Team Members").SemiBold().FontSize(16);
                    page.Content().PaddingTop(8).Table(table =>
                    {
                        // Six relative widths sum to 8.1 units. The locations column gets 2.2 of
                        // 8.1, roughly 27% of the table width, because it holds the longest text.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.4f);
                            c.RelativeColumn(1.6f);
                            c.RelativeColumn(1.1f);
                            c.RelativeColumn(1.1f);
                            c.RelativeColumn(2.2f);
                            c.RelativeColumn(0.7f);
                        });

                        // Static local helper that gives header cells a grey background, padding
                        // and semi-bold text.
                        static IContainer CellHeader(IContainer c) => c.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(x => x.SemiBold());

                        // Cells fill the table left to right and wrap after six, so header and
                        // data cells must stay in the same order as the column definitions.
                        table.Cell().Element(CellHeader).Text("Name");
                        table.Cell().Element(CellHeader).Text("Email");
                        table.Cell().Element(CellHeader).Text("Phone");
                        table.Cell().Element(CellHeader).Text("Role");
                        table.Cell().Element(CellHeader).Text("Assigned Locations");
                        table.Cell().Element(CellHeader).Text("Status");

                        foreach (var item in rows)
                        {
                            // Locations are joined as "code - name" pairs separated by semicolons.
                            // This is the same form ResolveLocationIdsFromImportTokensAsync
                            // accepts, since it cuts each token at " -".
                            var locationsText = item.AssignedLocations.Count == 0
                                ? "无"
                                : string.Join("; ", item.AssignedLocations.Select(a => $"{a.LocationCode} - {a.LocationName}"));
                            // A true State prints Active; a false State prints Inactive.
                            var statusText = item.State ? "Active" : "Inactive";

                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(item.FullName ?? string.Empty);
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(item.Email ?? "无");
                            // Phone is turned into text with ToString. Missing optional values
                            // print a fixed text instead of leaving the cell blank.
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(item.Phone?.ToString() ?? "无");
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(string.IsNullOrWhiteSpace(item.RoleName) ? "无" : item.RoleName);
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(locationsText);
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(statusText);
                        }
                    });
                });
            });

            // The stream is rewound after GeneratePdf writes to it; otherwise the response would
            // start reading at the end and send nothing.
            var ms = new MemoryStream();
            document.GeneratePdf(ms);
            ms.Position = 0;
            return new FileStreamResult(ms, "application/pdf")
            {
                FileDownloadName = fileName
            };
        }

        /// <summary>
        /// Creates members from an uploaded .xlsx file with one CreateAsync per parsed row,
        /// collecting per-row failures instead of stopping at the first one.
        /// </summary>
        public async Task<TeamMemberBatchImportResultDto> ImportTeamMembersBatchAsync([FromForm] TeamMemberBatchImportInputVo input)
        {
            if (input?.File == null || input.File.Length == 0)
            {
                throw new UserFriendlyException("请上传 Excel 文件（form 字段名：file）");
            }

            var opt = _batchImportOptions.Value;
            // The limit message converts bytes to whole megabytes with integer division: 10485760
            // shows as 10 MB, and 5000000 as 4 MB.
            if (input.File.Length > opt.MaxUploadBytes)
            {
                throw new UserFriendlyException($"文件过大，最大允许 {opt.MaxUploadBytes / 1024 / 1024} MB");
            }

            // Only the file name's extension is checked, case-insensitively; .xls and every other
            // format are refused.
            var ext = Path.GetExtension(input.File.FileName)?.ToLowerInvariant();
            if (ext != ".xlsx")
            {
                throw new UserFriendlyException("仅支持 .xlsx 格式的 Excel 文件");
            }

            // Role names are resolved once, up front, so the parser can turn each row's role text
            // into an id.
            var roleNameMap = await BuildRoleNameToIdMapAsync();

            await using (var uploadStream = input.File.OpenReadStream())
            {
                // A non-positive MaxImportRows falls back to a 5000-row cap. The default password
                // from options is trimmed, or passed as an empty string when it is unset.
                var rows = TeamMemberBatchExcelHelper.ParseImportWorkbook(
                    uploadStream,
                    opt.MaxImportRows <= 0 ? 5000 : opt.MaxImportRows,
                    roleNameMap,
                    opt.TeamMemberImportDefaultPassword?.Trim() ?? string.Empty,
                    out var parseErrors);

                var result = new TeamMemberBatchImportResultDto();
                // When parsing yields no usable rows but some errors, the parse errors are
                // returned alone and nothing is created.
                if (rows.Count == 0 && parseErrors.Count > 0)
                {
                    result.Errors = parseErrors;
                    result.FailCount = parseErrors.Count;
                    return result;
                }

                foreach (var (rowNum, vo) in rows)
                {
                    // Only UserFriendlyException is caught, which covers the checks in CreateAsync
                    // and in token resolution. Any other exception propagates and stops the
                    // remaining rows.
                    try
                    {
                        // Location tokens from the sheet become location id strings before
                        // CreateAsync, which validates ids.
                        vo.LocationIds = await ResolveLocationIdsFromImportTokensAsync(vo.LocationIds);
                        await CreateAsync(vo);
                        result.SuccessCount++;
                    }
                    catch (UserFriendlyException ex)
                    {
                        result.FailCount++;
                        result.Errors.Add(new TeamMemberBatchImportErrorDto
                        {
                            RowNumber = rowNum,
                            UserName = vo.UserName,
                            Message = ex.Message
                        });
                    }
                }

                // Parse errors count as failures and go before the row errors, so the list starts
                // with parse problems, followed by creation failures in row order.
                result.FailCount += parseErrors.Count;
                result.Errors.InsertRange(0, parseErrors);
                return result;
            }
        }

        /// <summary>
        /// Applies UpdateAsync to each item in order and reports per-row outcomes. Each item serves
        /// as both the target Id and the update input.
        /// </summary>
        public async Task<TeamMemberBulkUpdateResultDto> UpdateTeamMembersBulkAsync([FromBody] TeamMemberBulkUpdateInputVo input)
        {
            if (input?.Items == null || input.Items.Count == 0)
            {
                throw new UserFriendlyException("请至少提交一条编辑数据（items 不能为空）");
            }

            var opt = _batchImportOptions.Value;
            // A non-positive MaxBulkUpdateItems falls back to 500.
            var max = opt.MaxBulkUpdateItems <= 0 ? 500 : opt.MaxBulkUpdateItems;
            if (input.Items.Count > max)
            {
                throw new UserFriendlyException($"单次批量编辑最多允许 {max} 条，请分批提交");
            }

            // At least one item must be non-null with a non-empty Id; a list made only of blank
            // rows is refused as a whole.
            if (input.Items.Count(x => x != null && x.Id != Guid.Empty) == 0)
            {
                throw new UserFriendlyException("没有有效的成员 Id（请为待保存行填写 id）");
            }

            var result = new TeamMemberBulkUpdateResultDto();

            for (var i = 0; i < input.Items.Count; i++)
            {
                var item = input.Items[i];
                // Null items and items without an Id are skipped and counted as neither success
                // nor failure.
                if (item == null || item.Id == Guid.Empty)
                {
                    continue;
                }

                try
                {
                    await UpdateAsync(item.Id, item);
                    result.SuccessCount++;
                }
                catch (UserFriendlyException ex)
                {
                    // RowNumber is the item's 1-based position in the submitted list, counting
                    // skipped items. For [null, item], a failure on the second item reports row 2.
                    result.FailCount++;
                    result.Errors.Add(new TeamMemberBulkUpdateErrorDto
                    {
                        RowNumber = i + 1,
                        Id = item.Id,
                        Message = ex.Message
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Maps normalized role names to role ids for the import parser. Non-deleted roles with
        /// blank names are dropped, and when several names normalize to the same key, the first one
        /// the query returns wins.
        /// </summary>
        private async Task<Dictionary<string, Guid>> BuildRoleNameToIdMapAsync()
        {
            var roles = await _dbContext.SqlSugarClient.Queryable<RoleAggregateRoot>()
                .Where(r => !r.IsDeleted)
                .Select(r => new
                {
                    Id = r.Id,
                    RoleName = r.RoleName
                })
                .ToListAsync();
            return roles
                .Where(r => !string.IsNullOrWhiteSpace(r.RoleName))
                .GroupBy(r => TeamMemberBatchExcelHelper.NormalizeRoleKey(r.RoleName))
                .ToDictionary(g => g.Key, g => g.First().Id);
        }

        /// <summary>
        /// Turns each import token into a location id string. The text before the first " -" is the
        /// key: it is looked up as a location Id when it parses as a Guid, otherwise as a
        /// LocationCode. An unknown key throws a UserFriendlyException, which the import records as
        /// a row failure.
        /// </summary>
        private async Task<List<string>> ResolveLocationIdsFromImportTokensAsync(List<string> tokens)
        {
            var result = new List<string>();
            foreach (var raw in tokens)
            {
                var t = raw.Trim();
                if (string.IsNullOrEmpty(t))
                {
                    continue;
                }

                // The split needs a space before the dash, so a Guid's own hyphens don't cut it.
                // "S01 - Main Hall" yields the key "S01", while "S01" alone is used whole; sep > 0
                // keeps the key non-empty.
                var sep = t.IndexOf(" -", StringComparison.Ordinal);
                var key = sep > 0 ? t[..sep].Trim() : t.Trim();

                if (Guid.TryParse(key, out var gid))
                {
                    var byId = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
                        .Where(x => !x.IsDeleted && x.Id == gid)
                        .FirstAsync();
                    if (byId == null)
                    {
                        throw new UserFriendlyException($"无效门店 Id：{key}");
                    }

                    result.Add(byId.Id.ToString());
                    continue;
                }

                var byCode = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
                    .Where(x => !x.IsDeleted && x.LocationCode == key)
                    .FirstAsync();
                if (byCode == null)
                {
                    throw new UserFriendlyException($"未找到门店编码：{key}");
                }

                result.Add(byCode.Id.ToString());
            }

            // Duplicates, such as the same location written once by id and once by code, collapse
            // to one id.
            return result.Distinct().ToList();
        }

        /// <summary>
        /// Builds, but does not run, the user query shared by the list and the PDF export. Role and
        /// location filters are first resolved into user-id lists with separate queries.
        /// </summary>
        private async Task<ISugarQueryable<UserAggregateRoot>> BuildFilteredUserQueryAsync(TeamMemberGetListInputVo input)
        {
            var keyword = input.Keyword?.Trim();

            // Keyword filters are substring matches over the name, user name, email and the text
            // form of the phone. Null columns are checked first, so they simply don't match.
            ISugarQueryable<UserAggregateRoot> query = _userRepository._DbQueryable
                .Where(u => !u.IsDeleted)
                .WhereIF(!string.IsNullOrWhiteSpace(keyword), u =>
                    (u.Name != null && u.Name.Contains(keyword!)) ||
                    u.UserName.Contains(keyword!) ||
                    (u.Email != null && u.Email.Contains(keyword!)) ||
                    (u.Phone != null && u.Phone.ToString().Contains(keyword!)))
                .WhereIF(input.State.HasValue, u => u.State == input.State!.Value);

            if (input.RoleId.HasValue)
            {
                // Users holding the requested role are loaded first, and the main query is limited
                // to that id list.
                var userIds = await _dbContext.SqlSugarClient.Queryable<UserRoleEntity>()
                    .Where(ur => ur.RoleId == input.RoleId.Value)
                    .Select(ur => ur.UserId)
                    .ToListAsync();
                query = query.Where(u => userIds.Contains(u.Id));
            }

            if (!string.IsNullOrWhiteSpace(input.LocationId))
            {
                // The location filter is trimmed and compared with the stored string location ids.
                // The user ids it yields are strings, so users are matched on u.Id.ToString().
                var locId = input.LocationId!.Trim();
                var assignedUserIds = await _dbContext.SqlSugarClient.Queryable<UserLocationDbEntity>()
                    .Where(x => !x.IsDeleted && x.LocationId == locId)
                    .Select(x => x.UserId)
                    .ToListAsync();
                var allowed = assignedUserIds.ToHashSet();
                query = query.Where(u => allowed.Contains(u.Id.ToString()));
            }

            return query;
        }

        /// <summary>
        /// Shapes users into list rows in their given order, batching role and location lookups
        /// into three queries instead of running them per user. restrictAssignedLocationsToFilter
        /// limits each row's AssignedLocations to locationFilter.
        /// </summary>
        private async Task<List<TeamMemberGetListOutputDto>> MapUsersToOutputAsync(
            List<UserAggregateRoot> users,
            string? locationFilter,
            bool restrictAssignedLocationsToFilter)
        {
            var userIds = users.Select(x => x.Id).ToList();
            // An empty page returns at once, skipping every lookup.
            if (userIds.Count == 0)
            {
                return new List<TeamMemberGetListOutputDto>();
            }

            var userIdStrings = userIds.Select(x => x.ToString()).ToList();
            // Joins user-role rows to roles. A user with several roles keeps only the first row
            // returned, and a user with none gets a null RoleId and RoleName.
            var roleRows = await _dbContext.SqlSugarClient
                .Queryable<UserRoleEntity, RoleAggregateRoot>((ur, r) => ur.RoleId == r.Id)
                .Where((ur, r) => userIds.Contains(ur.UserId))
                .Select((ur, r) => new { ur.UserId, r.Id, r.RoleName })
                .ToListAsync();
            var roleMap = roleRows
                .GroupBy(x => x.UserId)
                .ToDictionary(g => g.Key, g => g.FirstOrDefault());

            var allAssignedRows = await _dbContext.SqlSugarClient.Queryable<UserLocationDbEntity>()
                .Where(x => !x.IsDeleted)
                .Where(x => userIdStrings.Contains(x.UserId))
                .WhereIF(restrictAssignedLocationsToFilter && !string.IsNullOrWhiteSpace(locationFilter), x =>
                    x.LocationId == locationFilter!.Trim())
                .ToListAsync();
            var locationIds = allAssignedRows.Select(x => x.LocationId).Distinct().ToList();
            // Only non-deleted locations are loaded, so links that point at deleted locations drop
            // out of AssignedLocations below.
            var locations = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
                .Where(x => !x.IsDeleted)
                .WhereIF(locationIds.Count > 0, x => locationIds.Contains(x.Id.ToString()))
                .Select(x => new
                {
                    x.Id,
                    x.LocationCode,
                    x.LocationName
                })
                .ToListAsync();
            var locationMapById = locations.ToDictionary(
                x => x.Id.ToString(),
                x => x);
            // Each user's links are mapped through the location lookup. Links whose location was
            // not loaded become null and are filtered out.
            var assignedMap = allAssignedRows
                .GroupBy(x => x.UserId)
                .ToDictionary(g => g.Key, g => g
                    .Select(x => locationMapById.TryGetValue(x.LocationId, out var location)
                        ? new TeamMemberAssignedLocationDto
                        {
                            Id = location.Id.ToString(),
                            LocationCode = location.LocationCode,
                            LocationName = location.LocationName
                        }
                        : null)
                    .Where(x => x != null)
                    .Cast<TeamMemberAssignedLocationDto>()
                    .ToList());

            return users.Select(u =>
            {
                roleMap.TryGetValue(u.Id, out var roleRow);
                // Location links are keyed by the user's string id, while roles are keyed by the
                // Guid.
                assignedMap.TryGetValue(u.Id.ToString(), out var assigned);
                return new TeamMemberGetListOutputDto
                {
                    Id = u.Id,
                    FullName = u.Name ?? string.Empty,
                    UserName = u.UserName,
                    Email = u.Email,
                    Phone = u.Phone,
                    State = u.State,
                    RoleId = roleRow?.Id,
                    RoleName = roleRow?.RoleName,
                    AssignedLocations = assigned ?? new List<TeamMemberAssignedLocationDto>()
                };
            }).ToList();
        }

        /// <summary>
        /// Reconciles a user's active location links with the wanted list. It validates every
        /// wanted id first, then soft-deletes links that are no longer wanted and inserts missing
        /// ones, leaving unchanged links untouched.
        /// </summary>
        private async Task UpsertUserLocationsAsync(Guid userId, List<string> locationIds)
        {
            var now = DateTime.Now;
            var userIdString = userId.ToString();
            // Wanted ids are trimmed, blanks are dropped and duplicates removed, so [" a ", "a",
            // ""] becomes ["a"].
            var wanted = locationIds
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct()
                .ToList();

            var currentUserId = CurrentUser?.Id?.ToString();
            var existingList = await _dbContext.SqlSugarClient.Queryable<UserLocationDbEntity>()
                .Where(x => x.UserId == userIdString)
                .ToListAsync();
            // Soft-deleted links are ignored, so a location that was removed earlier and is added
            // again gets a new row instead of reviving the old one.
            existingList = existingList.Where(x => !x.IsDeleted).ToList();

            // Every wanted id must match one non-deleted location. With three wanted ids of which
            // one is deleted, the count is 2, not 3, and the method throws before any write.
            var validLocationCount = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
                .Where(x => !x.IsDeleted)
                .Where(x => wanted.Contains(x.Id.ToString()))
                .CountAsync();
            if (validLocationCount != wanted.Count)
            {
                throw new UserFriendlyException("存在无效门店，请刷新后重试");
            }

            // Example: with active links {A, B} and wanted {B, C}, A is soft-deleted, C is
            // inserted and B is left alone.
            var existingActiveSet = existingList.Select(x => x.LocationId).ToHashSet();
            var toDelete = existingList.Where(x => !wanted.Contains(x.LocationId)).ToList();
            if (toDelete.Count > 0)
            {
                var ids = toDelete.Select(x => x.Id).ToList();
                await _dbContext.SqlSugarClient.Updateable<UserLocationDbEntity>()
                    .SetColumns(x => new UserLocationDbEntity
                    {
                        IsDeleted = true,
                        LastModificationTime = now,
                        LastModifierId = currentUserId
                    })
                    .Where(x => ids.Contains(x.Id))
                    .ExecuteCommandAsync();
            }

            var toAdd = wanted.Where(x => !existingActiveSet.Contains(x)).ToList();
            if (toAdd.Count > 0)
            {
                // New links get generated Guid ids stored as strings and an empty concurrency
                // stamp, and they are inserted in one batch.
                var newRows = toAdd.Select(locationId => new UserLocationDbEntity
                {
                    Id = _guidGenerator.Create().ToString(),
                    IsDeleted = false,
                    CreationTime = now,
                    CreatorId = currentUserId,
                    UserId = userIdString,
                    LocationId = locationId,
                    ConcurrencyStamp = string.Empty
                }).ToList();
                await _dbContext.SqlSugarClient.Insertable(newRows).ExecuteCommandAsync();
            }
        }

        /// <summary>
        /// Sorting text goes into ORDER BY as raw SQL, so only a comma-separated list of column
        /// names, each with an optional asc or desc, is used; any other text is ignored.
        /// </summary>
        private static bool IsSafeSorting(string sorting)
        {
            // Dotted names such as u.Name are accepted, and asc/desc match in any letter case.
            // "Name desc, CreationTime" passes; text with parentheses, semicolons, or any word
            // other than asc or desc after a column fails.
            return Regex.IsMatch(sorting,
                @"^\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(asc|desc))?\s*(,\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(asc|desc))?\s*)*$",
                RegexOptions.IgnoreCase);
        }
    }
}
