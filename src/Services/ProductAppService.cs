/*
 * Serves product records stored through SqlSugar: a paged list with keyword, state and sort
 * filters, single reads, create, update and soft delete. It also serves an Excel template
 * download, an Excel export, an Excel import and a bulk JSON update. Import and bulk update reuse
 * CreateAsync and UpdateAsync row by row, turning each UserFriendlyException into a per-row error
 * instead of stopping. Create and update rewrite a product's location links through
 * NormalizeAndValidateLocationIdsAsync and ReplaceProductLocationLinksAsync, then re-read the
 * product through GetAsync. Category names and location display names are resolved to ids by
 * lowercased comparison and must match exactly one non-deleted record.
 */
using System.Linq;
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.Product;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Options;
using FoodLabeling.Application.Services.DbModels;
using FoodLabeling.Domain.Entities;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SqlSugar;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Guids;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Yi.Framework.Ddd.Application;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

/// <summary>
/// 产品应用服务（查询、Excel 批量导入）。
/// </summary>
public class ProductAppService : ApplicationService, IProductAppService
{
    /// <summary>
    /// Every query and write goes through its SqlSugarClient. Every product query here filters out
    /// rows whose IsDeleted flag is set.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    /// <summary>
    /// Supplies ids for new products and new location links, and the hex part of generated product
    /// codes.
    /// </summary>
    private readonly IGuidGenerator _guidGenerator;
    /// <summary>
    /// Read through an options snapshot, so values are taken per request scope. Non-positive row
    /// and item limits fall back to 5000 import rows and 500 bulk items; MaxUploadBytes has no
    /// fallback.
    /// </summary>
    private readonly IOptionsSnapshot<FoodLabelingBatchImportOptions> _batchImportOptions;

    public ProductAppService(
        ISqlSugarDbContext dbContext,
        IGuidGenerator guidGenerator,
        IOptionsSnapshot<FoodLabelingBatchImportOptions> batchImportOptions
        )
    {
        _dbContext = dbContext;
        _guidGenerator = guidGenerator;
        _batchImportOptions = batchImportOptions;
    }
    /// <summary>
    /// Builds one filtered, sorted query and pages it in the database. It then loads category names
    /// and link counts with one extra query each, limited to the ids on the returned page.
    /// </summary>
    public async Task<PagedResultWithPageDto<ProductGetListOutputDto>> GetListAsync(
        ProductGetListInputVo input
    )
    {
        var query = _dbContext.SqlSugarClient
            .Queryable<FlProductDbEntity>()
            .Where(x => !x.IsDeleted);

        // The keyword is trimmed once, and a blank keyword skips the category join entirely.
        var keyword = input.Keyword?.Trim();
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // The left join keeps products whose category is missing; they can still match on code
            // or name, and the null check keeps a missing category name out of the search.
            query = query
                .LeftJoin<FlProductCategoryDbEntity>((p, c) => p.CategoryId == c.Id)
                .Where(
                    (p, c) =>
                        p.ProductCode.Contains(keyword)
                        || p.ProductName.Contains(keyword)
                        || (c.CategoryName != null && c.CategoryName.Contains(keyword))
                )
                .Select((p, c) => p);
        }

        if (input.State.HasValue)
        {
            query = query.Where(x => x.State == input.State.Value);
        }

        // ToPageListAsync fills this with the count of all rows matching the filters, not just
        // this page; BuildPagedResult uses it for TotalPages.
        RefAsync<int> total = 0;

        // A caller-supplied sort string is whitelisted by BuildProductOrderByClause and may throw.
        // Without one, products come back by name in descending order.
        if (!string.IsNullOrWhiteSpace(input.Sorting))
        {
            query = query.OrderBy(BuildProductOrderByClause(input.Sorting));
        }
        else
        {
            query = query.OrderByDescending(x => x.ProductName);
        }

        var list = await query.ToPageListAsync(
            PagedQueryConvention.PageIndexFromSkipCount(input.SkipCount),
            input.MaxResultCount,
            total);

        var ids = list.Select(x => x.Id).ToList();
        // Category ids are trimmed and deduplicated so that one IN query covers the page. The
        // lookup below trims the same way, so the keys agree.
        var categoryIds = list.Select(x => x.CategoryId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .Distinct()
            .ToList();

        var categoryMap = new Dictionary<string, FlProductCategoryDbEntity>();
        // A page with no products, or with no categorised products, skips the category query.
        if (categoryIds.Count > 0)
        {
            var categories = await _dbContext.SqlSugarClient
                .Queryable<FlProductCategoryDbEntity>()
                .Where(x => !x.IsDeleted && categoryIds.Contains(x.Id))
                .ToListAsync();
            categoryMap = categories.ToDictionary(x => x.Id, x => x);
        }

        // 每个产品已绑定的标签数量（当前表仅有门店-产品关联，1 个标签对应 1 个门店关联）
        var countMap = new Dictionary<string, long>();
        if (ids.Count > 0)
        {
            // 按门店-产品关联查询
            var countList = await _dbContext.SqlSugarClient
                .Queryable<FlLocationProductDbEntity>()
                .Where(x => ids.Contains(x.ProductId))
                .GroupBy(x => x.ProductId)
                .Select(x => new { ProductId = x.ProductId, Count = SqlFunc.AggregateCount(x.Id) })
                .ToListAsync();
            // Products with no link rows are absent from the grouped result, so they fall back to
            // 0 labels below.
            countMap = countList.ToDictionary(x => x.ProductId, x => (long)x.Count);
        }

        var items = list.Select(x =>
        {
            // The placeholder 无 is shown when the product has no category id, when its id matches
            // no non-deleted category, or when the category name is blank.
            var categoryName = "无";
            if (!string.IsNullOrWhiteSpace(x.CategoryId))
            {
                if (categoryMap.TryGetValue(x.CategoryId.Trim(), out var category))
                {
                    categoryName = string.IsNullOrWhiteSpace(category.CategoryName)
                        ? "无"
                        : category.CategoryName.Trim();
                }
            }

            return new ProductGetListOutputDto
            {
                Id = x.Id,
                ProductCode = x.ProductCode,
                ProductName = x.ProductName,
                CategoryId = x.CategoryId,
                CategoryName = categoryName,
                ProductImageUrl = x.ProductImageUrl,
                State = x.State,
                NoOfLabels = countMap.TryGetValue(x.Id, out var count) ? count : 0
            };
        }).ToList();

        return BuildPagedResult(input.SkipCount, input.MaxResultCount, total, items);
    }

    /// <summary>
    /// Rejects the empty Guid before querying. Ids are stored as strings, so the Guid is compared
    /// in its default string form.
    /// </summary>
    public async Task<ProductGetOutputDto> GetAsync(Guid id)
    {
        if (id == Guid.Empty)
        {
            throw new UserFriendlyException("产品Id不能为空", null, null, null, LogLevel.Warning);
        }

        var productId = id.ToString();
        var entity = await _dbContext.SqlSugarClient
            .Queryable<FlProductDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.Id == productId);
        if (entity == null)
        {
            throw new UserFriendlyException("产品不存在", null, null, null, LogLevel.Warning);
        }

        // Same 无 fallback as the list: no category id, a missing or deleted category, or a blank
        // category name.
        var categoryName = "无";
        if (!string.IsNullOrWhiteSpace(entity.CategoryId))
        {
            var category = await _dbContext.SqlSugarClient
                .Queryable<FlProductCategoryDbEntity>()
                .FirstAsync(x => !x.IsDeleted && x.Id == entity.CategoryId);
            if (category != null && !string.IsNullOrWhiteSpace(category.CategoryName))
            {
                categoryName = category.CategoryName.Trim();
            }
        }

        // Distinct collapses duplicate link rows, so each linked location id appears once.
        var locationIds = await _dbContext.SqlSugarClient
            .Queryable<FlLocationProductDbEntity>()
            .Where(x => x.ProductId == productId)
            .Select(x => x.LocationId)
            .Distinct()
            .ToListAsync();

        return new ProductGetOutputDto
        {
            Id = entity.Id,
            ProductCode = entity.ProductCode,
            ProductName = entity.ProductName,
            CategoryId = entity.CategoryId,
            CategoryName = categoryName,
            ProductImageUrl = entity.ProductImageUrl,
            State = entity.State,
            LocationIds = locationIds
        };
    }

    /// <summary>
    /// Marked as a unit of work, so the product insert and the link rewrite belong to the same ABP
    /// unit of work.
    /// </summary>
    [UnitOfWork]
    public async Task<ProductGetOutputDto> CreateAsync(ProductCreateInputVo input)
    {
        var name = input.ProductName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException("产品名称不能为空", null, null, null, LogLevel.Warning);
        }

        // A supplied code, after trimming, must not equal the code of any non-deleted product. A
        // blank code gets a generated PRD_ code instead. Codes held only by soft-deleted products
        // can be reused.
        var code = input.ProductCode?.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            code = await GenerateUniqueProductCodeAsync();
        }
        else
        {
            var exists = await _dbContext.SqlSugarClient
                .Queryable<FlProductDbEntity>()
                .AnyAsync(x => !x.IsDeleted && x.ProductCode == code);
            if (exists)
            {
                throw new UserFriendlyException("产品编码已存在", null, null, null, LogLevel.Warning);
            }
        }

        // CategoryId is stored trimmed and is not checked against the category table here. State
        // is taken straight from the input.
        var entity = new FlProductDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            IsDeleted = false,
            ProductCode = code!,
            ProductName = name,
            CategoryId = input.CategoryId?.Trim(),
            ProductImageUrl = input.ProductImageUrl?.Trim(),
            State = input.State
        };

        await _dbContext.SqlSugarClient.Insertable(entity).ExecuteCommandAsync();

        // Null means the links are not touched. An empty or all-blank list passes validation as
        // empty and leaves the product with no links.
        if (input.LocationIds != null)
        {
            var normalizedLocationIds = await NormalizeAndValidateLocationIdsAsync(input.LocationIds);
            await ReplaceProductLocationLinksAsync(entity.Id, normalizedLocationIds);
        }

        // Re-reads through GetAsync so the response carries the resolved category name and the
        // stored location ids.
        return await GetAsync(Guid.Parse(entity.Id));
    }

    /// <summary>
    /// Overwrites every editable field. A null CategoryId or ProductImageUrl in the input clears
    /// the stored value, while a blank ProductCode keeps the current code.
    /// </summary>
    [UnitOfWork]
    public async Task<ProductGetOutputDto> UpdateAsync(Guid id, ProductUpdateInputVo input)
    {
        if (id == Guid.Empty)
        {
            throw new UserFriendlyException("产品Id不能为空", null, null, null, LogLevel.Warning);
        }

        var productId = id.ToString();
        var entity = await _dbContext.SqlSugarClient
            .Queryable<FlProductDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.Id == productId);
        if (entity == null)
        {
            throw new UserFriendlyException("产品不存在", null, null, null, LogLevel.Warning);
        }

        var name = input.ProductName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException("产品名称不能为空", null, null, null, LogLevel.Warning);
        }

        var requestCode = input.ProductCode?.Trim();
        var code = string.IsNullOrWhiteSpace(requestCode)
            ? entity.ProductCode
            : requestCode;
        // If neither the request nor the stored product has a code, a new one is generated. For
        // example, a request code of spaces with a stored empty code yields PRD_ plus 32 hex
        // digits.
        if (string.IsNullOrWhiteSpace(code))
        {
            code = await GenerateUniqueProductCodeAsync();
        }

        // Uniqueness is checked only when the code changes. The product's own row is excluded, so
        // saving an unchanged code never collides.
        if (code != entity.ProductCode)
        {
            var exists = await _dbContext.SqlSugarClient
                .Queryable<FlProductDbEntity>()
                .AnyAsync(x => !x.IsDeleted && x.Id != productId && x.ProductCode == code);
            if (exists)
            {
                throw new UserFriendlyException("产品编码已存在", null, null, null, LogLevel.Warning);
            }
        }

        entity.ProductCode = code;
        entity.ProductName = name;
        entity.CategoryId = input.CategoryId?.Trim();
        entity.ProductImageUrl = input.ProductImageUrl?.Trim();
        entity.State = input.State;

        // Links are rewritten before the product row is updated. An invalid location list throws
        // inside NormalizeAndValidateLocationIdsAsync before either write happens.
        if (input.LocationIds != null)
        {
            var normalizedLocationIds = await NormalizeAndValidateLocationIdsAsync(input.LocationIds);
            await ReplaceProductLocationLinksAsync(productId, normalizedLocationIds);
        }

        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();

        return await GetAsync(id);
    }

    /// <summary>
    /// Soft delete: only IsDeleted changes. Since every product query here filters on it, the
    /// product drops out of list, get, export and code-uniqueness checks. Its location links are
    /// left as they are.
    /// </summary>
    [UnitOfWork]
    public async Task DeleteAsync(Guid id)
    {
        if (id == Guid.Empty)
        {
            throw new UserFriendlyException("产品Id不能为空", null, null, null, LogLevel.Warning);
        }

        var productId = id.ToString();
        var entity = await _dbContext.SqlSugarClient
            .Queryable<FlProductDbEntity>()
            .FirstAsync(x => !x.IsDeleted && x.Id == productId);
        if (entity == null)
        {
            throw new UserFriendlyException("产品不存在", null, null, null, LogLevel.Warning);
        }

        entity.IsDeleted = true;
        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
    }

    #region Excel 批量导入/导出

    /// <summary>
    /// 下载产品批量导入 Excel 模板。
    /// </summary>
    [HttpGet]
    public Task<IActionResult> DownloadProductImportTemplateAsync()
    {
        // Both the directory and the file name must be configured, and a file must exist at their
        // combined path; otherwise a warning-level UserFriendlyException is thrown.
        var opt = _batchImportOptions.Value;
        var dir = opt.TemplateDirectory?.Trim();
        if (string.IsNullOrWhiteSpace(dir))
        {
            throw new UserFriendlyException(
                "未配置批量导入模板目录 FoodLabeling:BatchImport:TemplateDirectory",
                null,
                null,
                null,
                LogLevel.Warning);
        }

        var name = opt.ProductTemplateFileName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new UserFriendlyException(
                "未配置模板文件名 FoodLabeling:BatchImport:ProductTemplateFileName",
                null,
                null,
                null,
                LogLevel.Warning);
        }

        var path = Path.Combine(dir, name);
        if (!File.Exists(path))
        {
            throw new UserFriendlyException($"模板文件不存在：{path}", null, null, null, LogLevel.Warning);
        }

        const string xlsxContentType =
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        // The stream is opened for shared reading and handed to FileStreamResult, which disposes
        // it after the response is written. That is why it is not wrapped in a using statement.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Task.FromResult<IActionResult>(new FileStreamResult(stream, xlsxContentType)
        {
            FileDownloadName = name
        });
    }

    /// <summary>
    /// 导出当前筛选条件下的产品为 Excel（全部匹配行，不分页）。
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> ExportProductsExcelAsync(
        [FromQuery] ProductGetListInputVo input
    )
    {
        // Only sorting, keyword and state are copied, so any SkipCount and MaxResultCount on the
        // request are dropped and every matching row is exported.
        var exportInput = new ProductGetListInputVo
        {
            Sorting = input.Sorting,
            Keyword = input.Keyword,
            State = input.State
        };

        // Applies the same filters and ordering rules as GetListAsync, so the export mirrors the
        // list without its paging.
        var query = BuildFilteredProductQuery(exportInput);
        if (!string.IsNullOrWhiteSpace(exportInput.Sorting))
        {
            query = query.OrderBy(BuildProductOrderByClause(exportInput.Sorting));
        }
        else
        {
            query = query.OrderByDescending(x => x.ProductName);
        }

        var entities = await query.ToListAsync();
        var exportRows = await BuildProductExcelExportRowsAsync(entities);
        var stream = ProductBatchExcelHelper.BuildExportWorkbook(exportRows);
        // The timestamp comes from the ABP Clock in yyyyMMdd-HHmmss form, so repeated exports get
        // distinct names down to the second.
        var fileName = $"products-export-{Clock.Now:yyyyMMdd-HHmmss}.xlsx";

        const string xlsxContentType =
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        // 流结束后释放
        return new FileStreamResult(stream, xlsxContentType)
        {
            FileDownloadName = fileName
        };
    }

    /// <summary>
    /// 批量导入产品（.xlsx）。第 1 行表头：产品名称、产品分类、门店（显示名，多个用逗号/分号/竖线）、产品编码（选填）。
    /// </summary>
    /// <param name="input">包含 IFormFile（form 字段名 file）。</param>
    [HttpPost]
    public async Task<ProductBatchImportResultDto> ImportProductsBatchAsync(
        [FromForm] ProductBatchImportInputVo input
    )
    {
        // Checks run in this order: file present and non-empty, size within MaxUploadBytes, then
        // the .xlsx extension, which is compared after lowercasing so .XLSX is accepted.
        if (input?.File == null || input.File.Length == 0)
        {
            throw new UserFriendlyException("请上传 Excel 文件（form 字段名：file）", null, null, null, LogLevel.Warning);
        }

        var opt = _batchImportOptions.Value;
        if (input.File.Length > opt.MaxUploadBytes)
        {
            // The limit is shown in whole megabytes by integer division. For example, 10485760
            // bytes shows 10 MB, while 5000000 bytes shows 4 MB.
            throw new UserFriendlyException(
                $"文件过大，最大允许 {opt.MaxUploadBytes / 1024 / 1024} MB",
                null,
                null,
                null,
                LogLevel.Warning);
        }

        var ext = Path.GetExtension(input.File.FileName)?.ToLowerInvariant();
        if (ext != ".xlsx")
        {
            throw new UserFriendlyException("仅支持 .xlsx 格式的 Excel 文件", null, null, null, LogLevel.Warning);
        }

        await using var uploadStream = input.File.OpenReadStream();
        // Rows that fail to parse are reported in parseErrors and left out of rows. A non-positive
        // MaxImportRows falls back to 5000.
        var rows = ProductBatchExcelHelper.ParseImportWorkbook(
            uploadStream,
            opt.MaxImportRows <= 0 ? 5000 : opt.MaxImportRows,
            out var parseErrors);

        var result = new ProductBatchImportResultDto();
        // If nothing usable parsed, only the parse errors are returned. An empty workbook with no
        // parse errors falls through and yields zero counts.
        if (rows.Count == 0 && parseErrors.Count > 0)
        {
            result.Errors = parseErrors;
            result.FailCount = parseErrors.Count;
            return result;
        }

        // Rows are created one at a time through CreateAsync with State set to true. A
        // UserFriendlyException becomes a row error and the loop moves on; any other exception
        // ends the whole import.
        foreach (var (rowNum, locCell, categoryNameCell, prodName, codeStr) in rows)
        {
            try
            {
                // The category is required and resolved by name. A blank location cell leaves
                // LocationIds null, so no links are written for that row.
                var categoryId = await ResolveCategoryIdByNameAsync(categoryNameCell);
                List<string>? locIds = null;
                if (!string.IsNullOrWhiteSpace(locCell))
                {
                    locIds = await ResolveLocationIdsFromImportDisplayCellAsync(locCell);
                }

                await CreateAsync(
                    new ProductCreateInputVo
                    {
                        ProductName = prodName,
                        CategoryId = categoryId,
                        ProductCode = string.IsNullOrWhiteSpace(codeStr) ? null : codeStr,
                        State = true,
                        LocationIds = locIds
                    });
                result.SuccessCount++;
            }
            catch (UserFriendlyException ex)
            {
                result.FailCount++;
                result.Errors.Add(new ProductBatchImportErrorDto
                {
                    RowNumber = rowNum,
                    ProductName = prodName,
                    Message = ex.Message
                });
            }
        }

        // Parse errors are placed ahead of row errors and added to FailCount.
        result.FailCount += parseErrors.Count;
        result.Errors.InsertRange(0, parseErrors);
        return result;
    }

    /// <summary>
    /// 批量编辑并保存（Excel 风格全量提交）。<br />
    /// 每条按 Id 更新对应产品。建议对**未动过**的行在请求里仍全量带上名称/编码等。
    /// </summary>
    /// <param name="input">请求体 JSON。</param>
    public async Task<ProductBulkUpdateResultDto> UpdateProductsBulkAsync(
        [FromBody] ProductBulkUpdateInputVo input
    )
    {
        // Checks run before any update: the list is non-empty, holds at most MaxBulkUpdateItems
        // (500 when not positive), and has at least one item with a non-empty Guid id.
        if (input?.Items == null || input.Items.Count == 0)
        {
            throw new UserFriendlyException(
                "请至少提交一条编辑数据（items 不能为空）",
                null,
                null,
                null,
                LogLevel.Warning);
        }

        var opt = _batchImportOptions.Value;
        var maxItems = opt.MaxBulkUpdateItems <= 0 ? 500 : opt.MaxBulkUpdateItems;
        if (input.Items.Count > maxItems)
        {
            throw new UserFriendlyException(
                $"单次批量编辑最多允许 {maxItems} 条，请分批提交",
                null,
                null,
                null,
                LogLevel.Warning);
        }

        if (input.Items.Count(x => x != null
                               && !string.IsNullOrWhiteSpace(x.Id)
                               && Guid.TryParse(x.Id.Trim(), out var tid)
                               && tid != Guid.Empty) == 0)
        {
            throw new UserFriendlyException(
                "没有有效的产品 Id（请为待保存行填写 Guid 格式 id）",
                null,
                null,
                null,
                LogLevel.Warning);
        }

        var result = new ProductBulkUpdateResultDto();
        for (var i = 0; i < input.Items.Count; i++)
        {
            // Items without a usable Guid id are skipped silently and counted neither as success
            // nor as failure.
            var item = input.Items[i];
            if (item == null
                || string.IsNullOrWhiteSpace(item.Id)
                || !Guid.TryParse(item.Id.Trim(), out var itemId)
                || itemId == Guid.Empty)
            {
                continue;
            }

            try
            {
                // Each item goes through UpdateAsync, so a blank code keeps the stored one and
                // null category or image fields clear the stored values.
                await UpdateAsync(itemId, item);
                result.SuccessCount++;
            }
            catch (UserFriendlyException ex)
            {
                result.FailCount++;
                // RowNumber is the 1-based position in the submitted list and counts skipped
                // items. For example, if the first item has no id and the second fails, the error
                // reports row 2.
                result.Errors.Add(new ProductBulkUpdateErrorDto
                {
                    RowNumber = i + 1,
                    Id = item.Id.Trim(),
                    Message = ex.Message
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Applies the same filters as GetListAsync, with the state filter applied first through
    /// WhereIF. Ordering is left to the caller.
    /// </summary>
    private ISugarQueryable<FlProductDbEntity> BuildFilteredProductQuery(ProductGetListInputVo input)
    {
        var keyword = input.Keyword?.Trim();
        var query = _dbContext.SqlSugarClient
            .Queryable<FlProductDbEntity>()
            .Where(x => !x.IsDeleted)
            .WhereIF(input.State.HasValue, x => x.State == input.State);

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query = query
                .LeftJoin<FlProductCategoryDbEntity>((p, c) => p.CategoryId == c.Id)
                .Where((p, c) => p.ProductCode.Contains(keyword)
                                 || p.ProductName.Contains(keyword)
                                 || (c.CategoryName != null && c.CategoryName.Contains(keyword)))
                .Select((p, c) => p);
        }

        return query;
    }

    /// <summary>
    /// 将实体列表转为导出行（产品分类名、门店显示名与 Excel 导入解析一致）。
    /// </summary>
    private async Task<List<ProductBatchExcelHelper.ExportRow>> BuildProductExcelExportRowsAsync(
        List<FlProductDbEntity> entities
    )
    {
        // Turns products into export rows with three batched lookups: categories, link rows and
        // location names. Each is keyed by trimmed ids and then joined in memory.
        if (entities.Count == 0)
        {
            return [];
        }

        var categoryIds = entities
            .Select(x => x.CategoryId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .Distinct()
            .ToList();

        var categoryById = new Dictionary<string, FlProductCategoryDbEntity>();
        if (categoryIds.Count > 0)
        {
            var categories = await _dbContext.SqlSugarClient
                .Queryable<FlProductCategoryDbEntity>()
                .Where(x => !x.IsDeleted && categoryIds.Contains(x.Id))
                .ToListAsync();
            categoryById = categories.ToDictionary(x => x.Id, x => x);
        }

        // 门店-产品关联
        var productIds = entities.Select(x => x.Id).ToList();
        // All link rows for the exported products are loaded in one query and grouped per product
        // in memory below.
        var locationLinks = await _dbContext.SqlSugarClient
            .Queryable<FlLocationProductDbEntity>()
            .Where(x => productIds.Contains(x.ProductId))
            .ToListAsync();

        var locIdSet = locationLinks
            .Select(x => x.LocationId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList();
        var locationNameById = new Dictionary<string, string>(StringComparer.Ordinal);
        if (locIdSet.Count > 0)
        {
            // Link rows hold location ids as strings, so each location's Guid key is compared and
            // keyed through its string form.
            var locations = await _dbContext.SqlSugarClient
                .Queryable<LocationAggregateRoot>()
                .Where(x => !x.IsDeleted && locIdSet.Contains(x.Id.ToString()))
                .Select(x => new { x.Id, x.LocationName })
                .ToListAsync();
            locationNameById = locations.ToDictionary(x => x.Id.ToString(), x => x.LocationName?.Trim() ?? string.Empty);
        }

        // Trims and deduplicates the location ids of one product and maps each to its name,
        // keeping the raw id when no non-deleted location matches. It drops empty names, collapses
        // repeated names, and joins the rest with ", ". For example, two different locations both
        // named North give just North.
        string FormatLocationCell(IGrouping<string, FlLocationProductDbEntity> g)
        {
            return string.Join(
                ", ",
                g.Select(y => y.LocationId.Trim())
                    .Distinct()
                    .Select(lid =>
                        locationNameById.GetValueOrDefault(lid, lid))
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct());
        }

        var locationsByProduct = locationLinks
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, FormatLocationCell);

        var list = new List<ProductBatchExcelHelper.ExportRow>();
        foreach (var x in entities)
        {
            var catName = "无";
            if (!string.IsNullOrWhiteSpace(x.CategoryId)
                && categoryById.TryGetValue(x.CategoryId.Trim(), out var category))
            {
                catName = string.IsNullOrWhiteSpace(category.CategoryName)
                    ? "无"
                    : category.CategoryName.Trim();
            }

            // Products without links get an empty location cell.
            locationsByProduct.TryGetValue(x.Id, out var locCell);
            var loc = string.IsNullOrWhiteSpace(locCell) ? string.Empty : locCell;
            // Null names and codes become empty strings, so every cell written is a string.
            list.Add(
                new ProductBatchExcelHelper.ExportRow(
                    loc,
                    catName,
                    x.ProductName ?? string.Empty,
                    x.ProductCode ?? string.Empty));
        }

        return list;
    }

    /// <summary>
    /// Trims and lowercases the name and compares it with each lowercased stored name. Exactly one
    /// non-deleted category must match, so either no match or several matches fail the row.
    /// </summary>
    private async Task<string> ResolveCategoryIdByNameAsync(string categoryName)
    {
        var n = categoryName.Trim();
        if (string.IsNullOrWhiteSpace(n))
        {
            throw new UserFriendlyException("产品分类名称不能为空", null, null, null, LogLevel.Warning);
        }

        var lowered = n.ToLowerInvariant();
        var list = await _dbContext.SqlSugarClient
            .Queryable<FlProductCategoryDbEntity>()
            .Where(
                x => !x.IsDeleted
                     && x.CategoryName.ToLower() == lowered)
            .ToListAsync();
        if (list.Count == 0)
        {
            throw new UserFriendlyException($"未找到产品分类「{n}」", null, null, null, LogLevel.Warning);
        }

        if (list.Count > 1)
        {
            throw new UserFriendlyException(
                $"产品分类「{n}」存在多条记录，请在系统中使用唯一名称",
                null,
                null,
                null,
                LogLevel.Warning);
        }

        return list[0].Id;
    }

    private async Task<List<string>> ResolveLocationIdsFromImportDisplayCellAsync(string cell)
    {
        // Splits on ASCII and full-width commas and semicolons, pipes and line breaks, then trims,
        // drops blanks and removes exact duplicates.
        var tokens = cell
            .Split([',', '，', ';', '；', '|', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var result = new List<string>();
        foreach (var t in tokens)
        {
            // Any token that cannot be resolved, or that is ambiguous, throws and fails the whole
            // import row.
            var id = await ResolveSingleLocationTokenToIdStringAsync(t);
            result.Add(id);
        }

        // A second Distinct is needed because different tokens can resolve to one location. For
        // example, North and north both survive the ordinal dedupe, but both match a location
        // named North.
        return result.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// 单个门店片段：Guid、Location Code、或门店名称之一（与导出的显示名在无法区分时可手写 Guid / Code）。
    /// </summary>
    private async Task<string> ResolveSingleLocationTokenToIdStringAsync(string token)
    {
        var t = token.Trim();
        // A Guid-shaped token is looked up only as an id; it is never tried as a code or a name.
        if (Guid.TryParse(t, out var gid))
        {
            var byGuid = await _dbContext.SqlSugarClient
                .Queryable<LocationAggregateRoot>()
                .Where(x => !x.IsDeleted && x.Id == gid)
                .Take(1)
                .ToListAsync()
            ;
            if (byGuid.Count == 0)
            {
                throw new UserFriendlyException($"未找到门店 Id：{t}", null, null, null, LogLevel.Warning);
            }

            return byGuid[0].Id.ToString();
        }

        var lowered = t.ToLowerInvariant();
        // A non-Guid token matches a location code exactly or a location name case-insensitively.
        // A token that equals one location's code and another location's name counts as two
        // matches and fails as ambiguous.
        var set = await _dbContext.SqlSugarClient
            .Queryable<LocationAggregateRoot>()
            .Where(
                x => !x.IsDeleted
                     && (x.LocationCode == t
                         || x.LocationName.ToLower() == lowered))
            .ToListAsync();
        if (set.Count == 0)
        {
            throw new UserFriendlyException($"未找到门店：{t}", null, null, null, LogLevel.Warning);
        }

        if (set.Count > 1)
        {
            throw new UserFriendlyException(
                $"门店「{t}」存在多条匹配，请使用 Location Code 或 Guid",
                null,
                null,
                null,
                LogLevel.Warning);
        }

        return set[0].Id.ToString();
    }

    private async Task<string> GenerateUniqueProductCodeAsync()
    {
        // Makes up to 8 attempts, each candidate being PRD_ followed by a new Guid as 32 hex
        // digits without hyphens. Candidates are checked against non-deleted products only.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var code = $"PRD_{_guidGenerator.Create():N}";
            var exists = await _dbContext.SqlSugarClient
                .Queryable<FlProductDbEntity>()
                .AnyAsync(x => !x.IsDeleted && x.ProductCode == code);
            if (!exists)
            {
                return code;
            }
        }

        throw new UserFriendlyException(
            "无法生成唯一产品编码，请稍后重试或手动填写产品编码",
            null,
            null,
            null,
            LogLevel.Warning);
    }

    #endregion

    #region 工具方法

    /// <summary>
    /// 将排序字符串（如 "ProductName desc, ProductCode"）转换为仅包含产品实体列名与方向的 ORDER BY 子句。
    /// </summary>
    private string BuildProductOrderByClause(string sorting)
    {
        // Only mapped, non-ignored columns of the product entity are allowed, so the returned text
        // contains nothing but known column names and ASC or DESC.
        var columns = _dbContext.SqlSugarClient.EntityMaintenance
            .GetEntityInfo<FlProductDbEntity>()
            .Columns
            .Where(c => !c.IsIgnore)
            .ToList();

        var parts = new List<string>();
        // For example, "productName desc, ProductCode" gives two segments. Each first token is
        // matched case-insensitively against the property or column name and emitted as the
        // database column name, so the result is that column DESC, then the code column ASC.
        foreach (var segment in sorting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A null separator array splits on whitespace, so "ProductName   desc" has two tokens.
            // A segment with three or more tokens fails.
            var tokens = segment.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var column = tokens.Length is 1 or 2
                ? columns.FirstOrDefault(c =>
                    string.Equals(c.PropertyName, tokens[0], StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.DbColumnName, tokens[0], StringComparison.OrdinalIgnoreCase))
                : null;
            var direction = tokens.Length == 2 ? tokens[1].ToUpperInvariant() : "ASC";
            if (column == null || (direction != "ASC" && direction != "DESC"))
            {
                throw new UserFriendlyException($"排序字段不正确：{segment}", null, null, null, LogLevel.Warning);
            }

            parts.Add($"{column.DbColumnName} {direction}");
        }

        // Reached when the string holds nothing but commas and spaces.
        if (parts.Count == 0)
        {
            throw new UserFriendlyException("排序字段不正确", null, null, null, LogLevel.Warning);
        }

        return string.Join(", ", parts);
    }

    private async Task<List<string>> NormalizeAndValidateLocationIdsAsync(
        IEnumerable<string> rawIds
    )
    {
        // Blank entries are dropped and the rest are trimmed and deduplicated ordinally. An empty
        // result is valid, and ReplaceProductLocationLinksAsync then clears all links.
        var distinct = rawIds
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (distinct.Count == 0)
        {
            return [];
        }

        foreach (var id in distinct)
        {
            if (!Guid.TryParse(id, out _))
            {
                throw new UserFriendlyException("门店Id格式不正确", null, null, null, LogLevel.Warning);
            }
        }

        var guidList = distinct.Select(Guid.Parse).ToList();
        var count = await _dbContext.SqlSugarClient
            .Queryable<LocationAggregateRoot>()
            .Where(x => !x.IsDeleted && guidList.Contains(x.Id))
            .CountAsync();
        // Every distinct id must match a non-deleted location; a single missing id fails the whole
        // list.
        if (count != distinct.Count)
        {
            throw new UserFriendlyException("门店不存在", null, null, null, LogLevel.Warning);
        }

        // Returns the trimmed input strings rather than reformatted Guids, and these strings are
        // what the link rows store.
        return distinct;
    }

    private async Task ReplaceProductLocationLinksAsync(
        string productId,
        List<string> locationIds
    )
    {
        // Deletes every existing link for the product first, so the new list replaces the old
        // links rather than adding to them.
        await _dbContext.SqlSugarClient
            .Deleteable<FlLocationProductDbEntity>()
            .Where(x => x.ProductId == productId)
            .ExecuteCommandAsync();

        if (locationIds.Count == 0)
        {
            return;
        }

        // Each link gets its own generated id, and all rows go in through one batch insert.
        var links = locationIds.Select(lid => new FlLocationProductDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            LocationId = lid,
            ProductId = productId
        }).ToList();

        await _dbContext.SqlSugarClient.Insertable(links).ExecuteCommandAsync();
    }

    /// <summary>
    /// Derives page metadata. A non-positive maxResultCount reports the item count as the page
    /// size. For example, a total of 45 with page size 20 gives TotalPages 3; with no items and no
    /// limit, it gives page size 0, page 1 and 0 pages.
    /// </summary>
    private static PagedResultWithPageDto<T> BuildPagedResult<T>(
        int skipCount,
        int maxResultCount,
        int total,
        List<T> items
    )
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

    #endregion
}
