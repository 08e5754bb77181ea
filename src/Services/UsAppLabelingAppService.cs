/*
 * Serves the label-printing app in four ways: a per-store browsing tree of label categories,
 * product categories, products and label types; a preview of a single label; print and reprint
 * jobs; and a paged print history. Preview and print both find an enabled label by its code and
 * check that it belongs to the requested store. Both then pick a product through
 * ResolvePreviewProductIdAsync and hand the rendering to the injected label service. Printing
 * stores the rendered template as a JSON snapshot on every task row, and reprinting builds its new
 * tasks only from that snapshot without calling the label service. Print and reprint share a
 * client-request-id check that returns the earlier batch instead of writing again.
 */
using System.Security.Claims;
using System.Text.Json;
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.Label;
using FoodLabeling.Application.Contracts.Dtos.LabelTemplate;
using FoodLabeling.Application.Contracts.Dtos.UsAppLabeling;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using FoodLabeling.Domain.Entities;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using Volo.Abp;
using Volo.Abp.Uow;
using Volo.Abp.Guids;
using Yi.Framework.Rbac.Domain.Entities;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

/// <summary>
/// App 标签打印端应用服务功能集合
/// </summary>
public partial class UsAppLabelingAppService : Volo.Abp.Application.Services.ApplicationService, IUsAppLabelingAppService
{
    /// <summary>
    /// Gives SqlSugar query access to the label, product, template, store, user and print-task
    /// tables used by the query methods.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    /// <summary>
    /// Resolves and renders a label's template; preview and print both delegate template resolution
    /// to its PreviewAsync.
    /// </summary>
    private readonly ILabelAppService _labelAppService;
    /// <summary>
    /// Supplies the ids for print batches, print tasks and print-data rows.
    /// </summary>
    private readonly IGuidGenerator _guidGenerator;
    private readonly ISqlSugarRepository<UserAggregateRoot, Guid> _userRepository;

    public UsAppLabelingAppService(
        ISqlSugarDbContext dbContext,
        ILabelAppService labelAppService,
        IGuidGenerator guidGenerator,
        ISqlSugarRepository<UserAggregateRoot, Guid> userRepository)
    {
        _dbContext = dbContext;
        _labelAppService = labelAppService;
        _guidGenerator = guidGenerator;
        _userRepository = userRepository;
    }
    /// <summary>
    /// Builds a four-level tree for the app's label picker: label category, then product category,
    /// then product-and-template pair, then label types. Only products bound to the store take
    /// part. A store with no bound products, or a join that finds nothing, returns an empty list
    /// rather than an error. All grouping and ordering happens in memory on the flat rows.
    /// </summary>
    [Authorize]
    public virtual async Task<List<UsAppLabelCategoryTreeNodeDto>> GetLabelingTreeAsync(UsAppLabelingTreeInputVo input)
    {
        if (string.IsNullOrWhiteSpace(input.LocationId))
        {
            throw new UserFriendlyException("门店Id不能为空");
        }

        var locationId = input.LocationId.Trim();
        // The keyword is only trimmed, and a null keyword stays null; it is passed to the join
        // query together with the optional label category filter.
        var keyword = input.Keyword?.Trim();

        // Products bound to the store; this list restricts the join below, and an empty list
        // returns early without running the join at all.
        var boundProductIds = await _dbContext.SqlSugarClient.Queryable<FlLocationProductDbEntity>()
            .Where(x => x.LocationId == locationId)
            .Select(x => x.ProductId)
            .ToListAsync();

        if (boundProductIds.Count == 0)
        {
            return new List<UsAppLabelCategoryTreeNodeDto>();
        }

        // Flattens the joined rows into LabelingTreeRow so the tree can be grouped in memory; a
        // product may appear in several rows, which the grouping below collapses.
        var rows = await BuildLabelingJoinQuery(locationId, boundProductIds, input.LabelCategoryId, keyword)
            .Select((lp, l, p, c, t, tpl, pc) => new LabelingTreeRow
            {
                LabelCategoryId = c.Id,
                LabelCategoryName = c.CategoryName,
                LabelCategoryPhotoUrl = c.CategoryPhotoUrl,
                LabelCategoryButtonAppearance = c.ButtonAppearance,
                LabelCategoryOrderNum = c.OrderNum,
                ProductCategoryId = p.CategoryId,
                ProductCategoryName = pc.CategoryName,
                ProductCategoryPhotoUrl = pc.CategoryPhotoUrl,
                ProductCategoryDisplayText = pc.DisplayText,
                ProductCategoryButtonAppearance = pc.ButtonAppearance,
                ProductCategoryAvailabilityType = pc.AvailabilityType,
                ProductCategoryOrderNum = pc.OrderNum,
                ProductId = p.Id,
                ProductName = p.ProductName,
                ProductCode = p.ProductCode,
                ProductImageUrl = p.ProductImageUrl,
                LabelTypeId = t.Id,
                TypeName = t.TypeName,
                TypeOrderNum = t.OrderNum,
                LabelCode = l.LabelCode ?? string.Empty,
                TemplateId = tpl.Id,
                TemplateCode = tpl.TemplateCode,
                TemplateWidth = tpl.Width,
                TemplateHeight = tpl.Height,
                TemplateUnit = tpl.Unit,
            })
            .ToListAsync();

        // The label category and keyword filters can still leave no rows even when the store has
        // bound products.
        if (rows.Count == 0)
        {
            return new List<UsAppLabelCategoryTreeNodeDto>();
        }

        var result = new List<UsAppLabelCategoryTreeNodeDto>();

        // Groups on every label category column, not just the id, so a category forms one group
        // per distinct set of values. Ordering is by OrderNum, then name; e.g. orders 1, 1, 2 with
        // names B, A, C come out as A, B, C.
        foreach (var labelCatGroup in rows
                     .GroupBy(x => new
                     {
                         x.LabelCategoryId,
                         x.LabelCategoryName,
                         x.LabelCategoryPhotoUrl,
                         x.LabelCategoryButtonAppearance,
                         x.LabelCategoryOrderNum,
                     })
                     .OrderBy(g => g.Key.LabelCategoryOrderNum)
                     .ThenBy(g => g.Key.LabelCategoryName))
        {
            // A blank button appearance falls back to TEXT; otherwise the stored value is only
            // trimmed, not upper-cased as the availability type is below.
            var catButton = string.IsNullOrWhiteSpace(labelCatGroup.Key.LabelCategoryButtonAppearance)
                ? "TEXT"
                : labelCatGroup.Key.LabelCategoryButtonAppearance.Trim();

            var catNode = new UsAppLabelCategoryTreeNodeDto
            {
                Id = labelCatGroup.Key.LabelCategoryId,
                CategoryName = labelCatGroup.Key.LabelCategoryName ?? string.Empty,
                CategoryPhotoUrl = labelCatGroup.Key.LabelCategoryPhotoUrl,
                ButtonAppearance = catButton,
                OrderNum = labelCatGroup.Key.LabelCategoryOrderNum,
                ProductCategories = new List<UsAppProductCategoryNodeDto>(),
            };

            // Keys on normalized values, so rows that differ only by surrounding whitespace, or by
            // blank versus null, merge into one group. A null category id gets the sort key
            // int.MaxValue, which puts products without a category after every real category; e.g.
            // orders 2 and 5 plus an uncategorized group sort as 2, 5, then the group named 无.
            foreach (var prodCatGroup in labelCatGroup
                         .GroupBy(x => new
                         {
                             CategoryId = NormalizeNullableId(x.ProductCategoryId),
                             CategoryName = NormalizeCategoryName(x.ProductCategoryName),
                             CategoryPhotoUrl = NormalizeNullableUrl(x.ProductCategoryPhotoUrl),
                             DisplayText = NormalizeNullableUrl(x.ProductCategoryDisplayText),
                             ButtonAppearance = NormalizeNullableId(x.ProductCategoryButtonAppearance),
                             AvailabilityType = NormalizeNullableId(x.ProductCategoryAvailabilityType),
                             CategoryOrderNum = x.ProductCategoryId == null
                                 ? int.MaxValue
                                 : x.ProductCategoryOrderNum,
                         })
                         .OrderBy(g => g.Key.CategoryOrderNum)
                         .ThenBy(g => g.Key.CategoryName))
            {
                var productCatButton = string.IsNullOrWhiteSpace(prodCatGroup.Key.ButtonAppearance)
                    ? "TEXT"
                    : prodCatGroup.Key.ButtonAppearance.Trim();
                // Availability defaults to ALL and is trimmed and upper-cased, so a stored value
                // of " all " becomes ALL.
                var availabilityType = string.IsNullOrWhiteSpace(prodCatGroup.Key.AvailabilityType)
                    ? "ALL"
                    : prodCatGroup.Key.AvailabilityType.Trim().ToUpperInvariant();

                // OrderNum turns the int.MaxValue sort key back into 0 so the uncategorized group
                // does not expose it. ItemCount counts distinct product-template pairs rather than
                // rows; e.g. one product with two templates and three labels on each counts as 2.
                var productCatNode = new UsAppProductCategoryNodeDto
                {
                    CategoryId = prodCatGroup.Key.CategoryId,
                    CategoryPhotoUrl = prodCatGroup.Key.CategoryPhotoUrl,
                    Name = prodCatGroup.Key.CategoryName,
                    DisplayText = prodCatGroup.Key.DisplayText,
                    ButtonAppearance = productCatButton,
                    AvailabilityType = availabilityType,
                    OrderNum = prodCatGroup.Key.CategoryOrderNum == int.MaxValue
                        ? 0
                        : prodCatGroup.Key.CategoryOrderNum,
                    ItemCount = prodCatGroup
                        .GroupBy(x => new { x.ProductId, x.TemplateId })
                        .Count(),
                    Products = new List<UsAppLabelingProductNodeDto>(),
                };

                // Emits one product node per product-template pair, ordered by product name and
                // then template id, so a product with two templates appears twice.
                var productGroups = prodCatGroup
                    .GroupBy(x => new { x.ProductId, x.TemplateId })
                    .OrderBy(pg => pg.First().ProductName)
                    .ThenBy(pg => pg.Key.TemplateId);

                foreach (var pg in productGroups)
                {
                    var first = pg.First();
                    // Label types under a product are deduplicated by label code, taking the first
                    // row of each code, and sorted by the type's OrderNum and then its name.
                    var typeItems = pg
                        .GroupBy(r => r.LabelCode)
                        .Select(gr => BuildLabelTypeNode(gr.First()))
                        .OrderBy(t => t.OrderNum)
                        .ThenBy(t => t.TypeName)
                        .ToList();

                    // A blank product code shows 无 as the subtitle, while ProductCode itself keeps
                    // the raw value, or an empty string when the code is null.
                    var subtitle = string.IsNullOrWhiteSpace(first.ProductCode?.Trim())
                        ? "无"
                        : first.ProductCode.Trim();

                    // Size text comes from the group's first row; every row in the group shares
                    // one TemplateId and therefore the same template dimensions.
                    var templateLabelSizeText = FormatLabelSize(first.TemplateWidth, first.TemplateHeight, first.TemplateUnit);

                    productCatNode.Products.Add(new UsAppLabelingProductNodeDto
                    {
                        ProductId = first.ProductId,
                        TemplateId = first.TemplateId,
                        TemplateCode = first.TemplateCode,
                        TemplateLabelSizeText = templateLabelSizeText,
                        ProductName = first.ProductName ?? string.Empty,
                        ProductCode = first.ProductCode ?? string.Empty,
                        ProductImageUrl = first.ProductImageUrl,
                        Subtitle = subtitle,
                        LabelTypeCount = typeItems.Count,
                        LabelTypes = typeItems,
                    });
                }

                catNode.ProductCategories.Add(productCatNode);
            }

            result.Add(catNode);
        }

        return result;
    }

    /// <summary>
    /// Resolves one label for preview in a store. It loads the label with its category, type and
    /// template and checks that the label belongs to the store. It then picks a product, asks the
    /// label service to render the template, and adds the template-product default values and
    /// display names. Nothing is written to the database.
    /// </summary>
    [Authorize]
    public virtual async Task<UsAppLabelPreviewDto> PreviewAsync(UsAppLabelPreviewInputVo input)
    {
        if (input == null)
        {
            throw new UserFriendlyException("入参不能为空");
        }

        var locationId = input.LocationId?.Trim();
        if (string.IsNullOrWhiteSpace(locationId))
        {
            throw new UserFriendlyException("门店Id不能为空");
        }

        var labelCode = input.LabelCode?.Trim();
        if (string.IsNullOrWhiteSpace(labelCode))
        {
            throw new UserFriendlyException("labelCode不能为空");
        }

        // Inner joins make a label whose category, type or template row is missing count as not
        // found. The label, its category and its type must be undeleted and enabled, while the
        // template only has to be undeleted.
        var labelRow = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .InnerJoin<FlLabelCategoryDbEntity>((l, c) => l.LabelCategoryId == c.Id)
            .InnerJoin<FlLabelTypeDbEntity>((l, c, t) => l.LabelTypeId == t.Id)
            .InnerJoin<FlLabelTemplateDbEntity>((l, c, t, tpl) => l.TemplateId == tpl.Id)
            .Where(l => l.LabelCode == labelCode && !l.IsDeleted && l.State)
            .Where((l, c, t, tpl) => !c.IsDeleted && c.State)
            .Where((l, c, t, tpl) => !t.IsDeleted && t.State)
            .Where((l, c, t, tpl) => !tpl.IsDeleted)
            .Select((l, c, t, tpl) => new
            {
                l.Id,
                l.LabelCode,
                l.LocationId,
                l.LabelTypeId,
                l.TemplateId,
                l.LastModificationTime,
                l.CreationTime,
                LabelCategoryName = c.CategoryName,
                TypeName = t.TypeName,
                TemplateCode = tpl.TemplateCode,
                TemplateWidth = tpl.Width,
                TemplateHeight = tpl.Height,
                TemplateUnit = tpl.Unit,
            })
            .FirstAsync();

        if (labelRow == null)
        {
            throw new UserFriendlyException("标签不存在或不可用");
        }

        // The stored store id is trimmed and compared case-insensitively, so " ABC " matches
        // "abc"; a label from another store is rejected.
        if (!string.Equals(labelRow.LocationId?.Trim(), locationId, StringComparison.OrdinalIgnoreCase))
        {
            throw new UserFriendlyException("该标签不属于当前门店");
        }

        // An explicit product id wins; otherwise the label's first bound product is used, and the
        // result is null for a label with no bound products.
        var previewProductId = await ResolvePreviewProductIdAsync(labelRow.Id, input.ProductId);

        // The input key/value pairs are copied into a new dictionary before they are handed to the
        // label service.
        var template = await _labelAppService.PreviewAsync(new LabelPreviewResolveInputVo
        {
            LabelCode = labelRow.LabelCode,
            ProductId = previewProductId,
            BaseTime = input.BaseTime,
            PrintInputJson = input.PrintInputJson?.ToDictionary(x => x.Key, x => x.Value),
        });

        // Defaults are looked up only when a product is known, matching template, product and
        // label type together and taking the lowest OrderNum when several rows match. Malformed
        // JSON is swallowed and leaves the value null, so a bad defaults row does not fail the
        // preview.
        Dictionary<string, object>? templateProductDefaultValues = null;
        if (!string.IsNullOrWhiteSpace(previewProductId))
        {
            var productDefault = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateProductDefaultDbEntity>()
                .Where(x => x.TemplateId == labelRow.TemplateId)
                .Where(x => x.ProductId == previewProductId)
                .Where(x => x.LabelTypeId == labelRow.LabelTypeId)
                .OrderBy(x => x.OrderNum)
                .FirstAsync();

            if (!string.IsNullOrWhiteSpace(productDefault?.DefaultValuesJson))
            {
                try
                {
                    templateProductDefaultValues = JsonSerializer.Deserialize<Dictionary<string, object>>(productDefault.DefaultValuesJson);
                }
                catch
                {
                    templateProductDefaultValues = null;
                }
            }
        }

        // Product name and category name are display-only. An inactive or deleted product leaves
        // the name empty, which is returned as null, and the category as 无. A blank, missing or
        // inactive category also gives 无.
        var productName = string.Empty;
        string productCategoryName = "无";

        if (!string.IsNullOrWhiteSpace(previewProductId))
        {
            var p = await _dbContext.SqlSugarClient.Queryable<FlProductDbEntity>()
                .FirstAsync(x => !x.IsDeleted && x.State && x.Id == previewProductId);
            if (p != null)
            {
                productName = p.ProductName ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(p.CategoryId))
                {
                    var cat = await _dbContext.SqlSugarClient.Queryable<FlProductCategoryDbEntity>()
                        .FirstAsync(x => !x.IsDeleted && x.State && x.Id == p.CategoryId);
                    productCategoryName = NormalizeCategoryName(cat?.CategoryName);
                }
            }
        }

        // LabelLastEdited falls back to the creation time for a label that was never modified; the
        // PNG preview field is left null here.
        return new UsAppLabelPreviewDto
        {
            LabelId = labelRow.Id,
            LocationId = locationId,
            LabelCode = labelCode,
            TemplateCode = labelRow.TemplateCode,
            LabelSizeText = FormatLabelSize(labelRow.TemplateWidth, labelRow.TemplateHeight, labelRow.TemplateUnit),
            TypeName = labelRow.TypeName,
            ProductName = string.IsNullOrWhiteSpace(productName) ? null : productName,
            ProductCategoryName = productCategoryName,
            LabelCategoryName = labelRow.LabelCategoryName,
            LabelLastEdited = labelRow.LastModificationTime ?? labelRow.CreationTime,
            PreviewImageBase64Png = null,
            Template = template,
            TemplateProductDefaultValues = templateProductDefaultValues,
        };
    }

    /// <summary>
    /// Records a print job inside an ABP unit of work: one task row per copy, all sharing a new
    /// BatchId, plus per-element data rows for each copy. The template is rendered once, and the
    /// same snapshot, input JSON and default values are stored on every copy. Tasks start in status
    /// CREATED with no PrintedAt; this method only writes the records.
    /// </summary>
    [Authorize, UnitOfWork]
    public virtual async Task<UsAppLabelPrintOutputDto> PrintAsync(UsAppLabelPrintInputVo input)
    {
        if (input == null)
        {
            throw new UserFriendlyException("入参不能为空");
        }

        var locationId = input.LocationId?.Trim();
        if (string.IsNullOrWhiteSpace(locationId))
        {
            throw new UserFriendlyException("门店Id不能为空");
        }

        var labelCode = input.LabelCode?.Trim();
        if (string.IsNullOrWhiteSpace(labelCode))
        {
            throw new UserFriendlyException("labelCode不能为空");
        }

        // A zero or negative quantity prints a single copy; e.g. 0 becomes 1 and 3 stays 3.
        var printQuantity = input.PrintQuantity <= 0 ? 1 : input.PrintQuantity;

        // 客户端请求去重：同一请求ID只写一次
        var clientRequestId = input.ClientRequestId?.Trim();
        if (!string.IsNullOrWhiteSpace(clientRequestId))
        {
            var existed = await _dbContext.SqlSugarClient.Queryable<FlLabelPrintTaskDbEntity>()
                .Where(x => x.ClientRequestId == clientRequestId)
                .OrderBy(x => x.CopyIndex)
                .ToListAsync();

            // A repeated request returns the earlier batch as stored, ordered by CopyIndex. Its
            // PrintQuantity is the number of stored rows, not the new request's quantity. The
            // lookup uses the request id alone, regardless of store or label.
            if (existed != null && existed.Count > 0)
            {
                var existedBatchId = existed.First().BatchId;
                var existedTaskIds = existed.Select(x => x.Id).ToList();
                return new UsAppLabelPrintOutputDto
                {
                    TaskId = existedTaskIds.FirstOrDefault() ?? string.Empty,
                    PrintQuantity = existedTaskIds.Count,
                    BatchId = existedBatchId,
                    TaskIds = existedTaskIds,
                };
            }
        }

        // Unlike the preview lookup, this query does not join the label category, so only the
        // state of the label, its type and its template decides whether the label can be printed.
        var labelRow = await _dbContext.SqlSugarClient.Queryable<FlLabelDbEntity>()
            .InnerJoin<FlLabelTypeDbEntity>((l, t) => l.LabelTypeId == t.Id)
            .InnerJoin<FlLabelTemplateDbEntity>((l, t, tpl) => l.TemplateId == tpl.Id)
            .Where(l => l.LabelCode == labelCode && !l.IsDeleted && l.State)
            .Where((l, t, tpl) => !t.IsDeleted && t.State)
            .Where((l, t, tpl) => !tpl.IsDeleted)
            .Select((l, t, tpl) => new
            {
                l.Id,
                l.LocationId,
                l.LabelTypeId,
                l.TemplateId,
            })
            .FirstAsync();

        if (labelRow == null)
        {
            throw new UserFriendlyException("标签不存在或不可用");
        }

        if (!string.Equals(labelRow.LocationId?.Trim(), locationId, StringComparison.OrdinalIgnoreCase))
        {
            throw new UserFriendlyException("该标签不属于当前门店");
        }

        var productId = await ResolvePreviewProductIdAsync(labelRow.Id, input.ProductId);

        // The print input arrives as a JsonElement and is converted to a dictionary for the label
        // service; input that cannot be parsed becomes null instead of failing the print.
        var template = await _labelAppService.PreviewAsync(new LabelPreviewResolveInputVo
        {
            LabelCode = labelCode,
            ProductId = productId,
            BaseTime = input.BaseTime,
            PrintInputJson = ParsePrintInputJsonToDictionary(input.PrintInputJson),
        });

        // Unlike the preview, the defaults are kept as raw JSON text for the task row rather than
        // parsed.
        var templateProductDefaultValuesJson = await ResolveTemplateProductDefaultValuesJsonAsync(
            labelRow.TemplateId,
            productId,
            labelRow.LabelTypeId);

        // These values are shared by every copy: the raw input JSON, the rendered template
        // snapshot that ReprintAsync later deserializes, one local timestamp, the caller's id
        // (null when there is no current user) and one batch id.
        var printInputJson = input.PrintInputJson == null ? null : JsonSerializer.Serialize(input.PrintInputJson);
        var renderTemplateJson = JsonSerializer.Serialize(template);
        var now = DateTime.Now;
        var currentUserId = CurrentUser?.Id?.ToString();
        var batchId = _guidGenerator.Create().ToString();
        var taskIds = new List<string>();

        // CopyIndex runs from 1 through printQuantity; the dedup path sorts on it to return task
        // ids in copy order.
        for (var copyIndex = 1; copyIndex <= printQuantity; copyIndex++)
        {
            var taskId = _guidGenerator.Create().ToString();
            taskIds.Add(taskId);

            var task = new FlLabelPrintTaskDbEntity
            {
                Id = taskId,
                BatchId = batchId,
                CopyIndex = copyIndex,
                ClientRequestId = string.IsNullOrWhiteSpace(clientRequestId) ? null : clientRequestId,
                LabelId = labelRow.Id,
                TemplateId = labelRow.TemplateId,
                LabelTypeId = labelRow.LabelTypeId,
                ProductId = productId,
                LocationId = locationId,
                BaseTime = input.BaseTime,
                PrintInputJson = printInputJson,
                TemplateProductDefaultValuesJson = templateProductDefaultValuesJson,
                RenderTemplateJson = renderTemplateJson,
                PrinterId = input.PrinterId?.Trim(),
                PrinterMac = input.PrinterMac?.Trim(),
                PrinterAddress = input.PrinterAddress?.Trim(),
                Status = "CREATED",
                PrintedAt = null,
                ErrorMessage = null,
                CreatedBy = currentUserId,
                CreationTime = now,
            };

            // The task row is inserted before its data rows, which point to it through
            // PrintTaskId.
            await _dbContext.SqlSugarClient.Insertable(task).ExecuteCommandAsync();

            // Builds one data row per template element, with the element's text pulled out of its
            // config as RenderValue; elements with a blank id are dropped. For 3 copies of a
            // 4-element template where one element has no id, this writes 3 task rows and 9 data
            // rows.
            var elementRows = template.Elements
                .Select(e => new FlLabelPrintDataDbEntity
                {
                    Id = _guidGenerator.Create().ToString(),
                    PrintTaskId = taskId,
                    ElementId = e.Id?.Trim() ?? string.Empty,
                    ElementName = e.ElementName?.Trim(),
                    RenderValue = TryExtractTextFromConfigJsonLoose(e.ConfigJson),
                    RenderConfigJson = e.ConfigJson == null ? null : JsonSerializer.Serialize(e.ConfigJson),
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.ElementId))
                .ToList();

            // Skips the bulk insert when no element survives the filter.
            if (elementRows.Count > 0)
            {
                await _dbContext.SqlSugarClient.Insertable(elementRows).ExecuteCommandAsync();
            }
        }

        // TaskId repeats the first copy's id, and TaskIds lists all copies in copy order.
        return new UsAppLabelPrintOutputDto
        {
            TaskId = taskIds.FirstOrDefault() ?? string.Empty,
            PrintQuantity = printQuantity,
            BatchId = batchId,
            TaskIds = taskIds,
        };
    }

    /// <summary>
    /// Returns the defaults JSON text for a template, product and label type, taking the matching
    /// row with the lowest OrderNum. A blank key, no match or blank JSON gives null, and the text
    /// is not validated.
    /// </summary>
    private async Task<string?> ResolveTemplateProductDefaultValuesJsonAsync(
        string templateId,
        string? productId,
        string labelTypeId)
    {
        if (string.IsNullOrWhiteSpace(templateId)
            || string.IsNullOrWhiteSpace(productId)
            || string.IsNullOrWhiteSpace(labelTypeId))
        {
            return null;
        }

        var productDefault = await _dbContext.SqlSugarClient.Queryable<FlLabelTemplateProductDefaultDbEntity>()
            .Where(x => x.TemplateId == templateId)
            .Where(x => x.ProductId == productId)
            .Where(x => x.LabelTypeId == labelTypeId)
            .OrderBy(x => x.OrderNum)
            .FirstAsync();

        return string.IsNullOrWhiteSpace(productDefault?.DefaultValuesJson) ? null : productDefault.DefaultValuesJson;
    }

    /// <summary>
    /// Turns the client's print input into a string-keyed dictionary. Null or absent input, a
    /// non-object value or malformed JSON gives null. Values stay as JsonElement, which is what
    /// System.Text.Json produces for object.
    /// </summary>
    private static Dictionary<string, object?>? ParsePrintInputJsonToDictionary(JsonElement? printInputJson)
    {
        if (printInputJson == null || printInputJson.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(printInputJson.Value.GetRawText());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pages one store's print-task history, newest first. Non-admins see only the tasks they
    /// created, while admins see every task in the store. Operator and store names are looked up
    /// after paging, so only the creators on the current page are queried.
    /// </summary>
    [Authorize]
    [HttpPost]
    public virtual async Task<PagedResultWithPageDto<PrintLogItemDto>> GetPrintLogListAsync(PrintLogGetListInputVo input)
    {
        var locationId = input.LocationId?.Trim();
        if (string.IsNullOrWhiteSpace(locationId))
        {
            throw new UserFriendlyException("门店Id不能为空");
        }

        var currentUserId = CurrentUser?.Id;
        if (currentUserId == null)
        {
            throw new UserFriendlyException("未登录");
        }

        var currentUserIdStr = currentUserId.Value.ToString();
        // The store id must parse as a GUID here because store records are keyed by Guid, and a
        // non-GUID id throws a FormatException. The task filter itself compares the id as a
        // string.
        var locationGuid = Guid.Parse(locationId);

        RefAsync<int> totalCount = 0;
        // Label and label type are inner joined, so tasks whose label or type row no longer exists
        // drop out of the log; product and template are left joined. Both time bounds are
        // inclusive, and the label code filter is trimmed.
        var list = await _dbContext.SqlSugarClient.Queryable<FlLabelPrintTaskDbEntity>()
            .InnerJoin<FlLabelDbEntity>((t, l) => t.LabelId == l.Id)
            .InnerJoin<FlLabelTypeDbEntity>((t, l, lt) => l.LabelTypeId == lt.Id)
            .LeftJoin<FlProductDbEntity>((t, l, lt, p) => t.ProductId == p.Id)
            .LeftJoin<FlLabelTemplateDbEntity>((t, l, lt, p, tpl) => l.TemplateId == tpl.Id)
            .Where((t, l, lt, p) => t.LocationId == locationId)
            .WhereIF(!ReportsRoleHelper.IsAdminRole(CurrentUser), (t, l, lt, p) => t.CreatedBy == currentUserIdStr)
            .WhereIF(input.BeginTime != null, (t, l, lt, p) => t.CreationTime >= Convert.ToDateTime(input.BeginTime!))
            .WhereIF(input.EndTime != null, (t, l, lt, p) => t.CreationTime <= Convert.ToDateTime(input.EndTime!))
            .WhereIF(!string.IsNullOrWhiteSpace(input.LabelCode), (t, l, lt, p) => l.LabelCode == input.LabelCode!.Trim())
            .Select((t, l, lt, p, tpl) => new
            {
                t.Id,
                t.BatchId,
                t.CopyIndex,
                t.LabelId,
                LabelCode = l.LabelCode,
                t.ProductId,
                ProductName = p.ProductName,
                TypeName = lt.TypeName,
                TemplateWidth = tpl.Width,
                TemplateHeight = tpl.Height,
                TemplateUnit = tpl.Unit,
                t.PrintInputJson,
                t.PrintedAt,
                t.CreationTime,
                t.CreatedBy
            })
            .OrderByDescending(x => x.CreationTime)
            .ToPageListAsync(input.PageIndex, input.PageSize, totalCount);

        // The operator is the task's creator, who differs from the caller when an admin lists
        // other users' tasks.
        var creatorIds = list.Select(x => x.CreatedBy).Distinct().ToList();
        var operatorNames = (await _dbContext.SqlSugarClient.Queryable<UserAggregateRoot>()
                .Where(u => creatorIds.Contains(u.Id.ToString()))
                .Select(u => new { u.Id, u.UserName })
                .ToListAsync())
            .ToDictionary(u => u.Id.ToString(), u => u.UserName);
        // A missing store record gives an empty LocationName on every item.
        var location = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
            .FirstAsync(x => x.Id == locationGuid);
        var locationName = location?.LocationName ?? string.Empty;

        var items = list.Select(x =>
        {
            // A missing product name shows 无, and PrintedAt falls back to the creation time for
            // tasks not yet marked printed. A creator without a user record shows an empty
            // operator name. Size uses the unit-suffixed format, e.g. 2x1.5inch.
            var dto = new PrintLogItemDto
            {
                TaskId = x.Id,
                BatchId = x.BatchId,
                CopyIndex = x.CopyIndex,
                LabelId = x.LabelId,
                LabelCode = x.LabelCode ?? string.Empty,
                ProductId = x.ProductId,
                ProductName = string.IsNullOrWhiteSpace(x.ProductName) ? "无" : x.ProductName.Trim(),
                TypeName = x.TypeName ?? string.Empty,
                LabelSizeText = FormatLabelSizeWithUnit(x.TemplateWidth, x.TemplateHeight, x.TemplateUnit),
                PrintInputJson = x.PrintInputJson,
                PrintedAt = x.PrintedAt ?? x.CreationTime,
                OperatorName = x.CreatedBy != null && operatorNames.TryGetValue(x.CreatedBy, out var operatorName) ? operatorName : string.Empty,
                LocationName = locationName,
            };
            return dto;
        }).ToList();

        // TotalCount is the unpaged count that ToPageListAsync fills in.
        return new PagedResultWithPageDto<PrintLogItemDto>
        {
            Items = items,
            PageIndex = input.PageIndex,
            PageSize = input.PageSize,
            TotalCount = totalCount
        };
    }

    /// <summary>
    /// Creates a fresh batch of tasks from an earlier task's stored snapshot instead of
    /// re-rendering the label, so later edits to the label, template or product do not change what
    /// is reprinted. Only the printer fields can be overridden, and the new tasks are credited to
    /// the caller.
    /// </summary>
    [Authorize, UnitOfWork]
    public virtual async Task<UsAppLabelPrintOutputDto> ReprintAsync(UsAppLabelReprintInputVo input)
    {
        if (input == null)
        {
            throw new UserFriendlyException("入参不能为空");
        }

        var locationId = input.LocationId?.Trim();
        if (string.IsNullOrWhiteSpace(locationId))
        {
            throw new UserFriendlyException("门店Id不能为空");
        }

        var taskId = input.TaskId?.Trim();
        if (string.IsNullOrWhiteSpace(taskId))
        {
            throw new UserFriendlyException("taskId不能为空");
        }

        var printQuantity = input.PrintQuantity <= 0 ? 1 : input.PrintQuantity;

        // 客户端请求去重：同一请求ID只写一次
        var clientRequestId = input.ClientRequestId?.Trim();
        if (!string.IsNullOrWhiteSpace(clientRequestId))
        {
            var existed = await _dbContext.SqlSugarClient.Queryable<FlLabelPrintTaskDbEntity>()
                .Where(x => x.ClientRequestId == clientRequestId)
                .OrderBy(x => x.CopyIndex)
                .ToListAsync();

            if (existed != null && existed.Count > 0)
            {
                var existedBatchId = existed.First().BatchId;
                var existedTaskIds = existed.Select(x => x.Id).ToList();
                return new UsAppLabelPrintOutputDto
                {
                    TaskId = existedTaskIds.FirstOrDefault() ?? string.Empty,
                    PrintQuantity = existedTaskIds.Count,
                    BatchId = existedBatchId,
                    TaskIds = existedTaskIds,
                };
            }
        }

        // A login is required because the caller's id becomes CreatedBy on the new tasks and
        // drives the ownership check below.
        var currentUserId = CurrentUser?.Id?.ToString();
        if (string.IsNullOrWhiteSpace(currentUserId))
        {
            throw new UserFriendlyException("未登录");
        }

        var old = await _dbContext.SqlSugarClient.Queryable<FlLabelPrintTaskDbEntity>()
            .FirstAsync(x => x.Id == taskId);

        if (old == null)
        {
            throw new UserFriendlyException("打印任务不存在");
        }

        // Admins may reprint any task in the store; other users may reprint only tasks they
        // created, with the ids compared after trimming and ignoring case.
        if (!ReportsRoleHelper.IsAdminRole(CurrentUser))
        {
            if (!string.Equals(old.CreatedBy?.Trim(), currentUserId, StringComparison.OrdinalIgnoreCase))
            {
                throw new UserFriendlyException("无权限重打该任务");
            }
        }

        // The store check applies to admins as well.
        if (!string.Equals(old.LocationId?.Trim(), locationId, StringComparison.OrdinalIgnoreCase))
        {
            throw new UserFriendlyException("该任务不属于当前门店");
        }

        // The stored snapshot must deserialize back into a template; a missing or malformed
        // snapshot ends in the user-facing error below rather than an unhandled exception.
        LabelTemplatePreviewDto? resolvedTemplate = null;
        try
        {
            resolvedTemplate = JsonSerializer.Deserialize<LabelTemplatePreviewDto>(old.RenderTemplateJson);
        }
        catch
        {
            resolvedTemplate = null;
        }

        if (resolvedTemplate == null)
        {
            throw new UserFriendlyException("历史任务渲染快照解析失败，无法重打");
        }

        // 打印时刻沿用原任务的 baseTime：补打/重打应保持当时打印的日期上下文，不随当前日期重算。
        var now = DateTime.Now;
        // A new batch id keeps the reprint apart from the original batch; all copies share it and
        // one timestamp.
        var batchId = _guidGenerator.Create().ToString();
        var taskIds = new List<string>();

        for (var copyIndex = 1; copyIndex <= printQuantity; copyIndex++)
        {
            var newTaskId = _guidGenerator.Create().ToString();
            taskIds.Add(newTaskId);

            // Everything that shaped the original output is copied from the old task. A printer
            // field takes the request's value only when that value is non-blank; e.g. an empty
            // PrinterMac keeps the old one.
            var task = new FlLabelPrintTaskDbEntity
            {
                Id = newTaskId,
                BatchId = batchId,
                CopyIndex = copyIndex,
                ClientRequestId = string.IsNullOrWhiteSpace(clientRequestId) ? null : clientRequestId,
                LabelId = old.LabelId,
                TemplateId = old.TemplateId,
                LabelTypeId = old.LabelTypeId,
                ProductId = old.ProductId,
                LocationId = old.LocationId,
                BaseTime = old.BaseTime,
                PrintInputJson = old.PrintInputJson,
                TemplateProductDefaultValuesJson = old.TemplateProductDefaultValuesJson,
                RenderTemplateJson = old.RenderTemplateJson,
                PrinterId = string.IsNullOrWhiteSpace(input.PrinterId) ? old.PrinterId : input.PrinterId.Trim(),
                PrinterMac = string.IsNullOrWhiteSpace(input.PrinterMac) ? old.PrinterMac : input.PrinterMac.Trim(),
                PrinterAddress = string.IsNullOrWhiteSpace(input.PrinterAddress) ? old.PrinterAddress : input.PrinterAddress.Trim(),
                Status = "CREATED",
                PrintedAt = null,
                ErrorMessage = null,
                CreatedBy = currentUserId,
                CreationTime = now,
            };

            await _dbContext.SqlSugarClient.Insertable(task).ExecuteCommandAsync();

            // Element data rows are rebuilt from the snapshot the same way PrintAsync builds them
            // from a fresh render.
            var elementRows = resolvedTemplate.Elements
                .Select(e => new FlLabelPrintDataDbEntity
                {
                    Id = _guidGenerator.Create().ToString(),
                    PrintTaskId = newTaskId,
                    ElementId = e.Id?.Trim() ?? string.Empty,
                    ElementName = e.ElementName?.Trim(),
                    RenderValue = TryExtractTextFromConfigJsonLoose(e.ConfigJson),
                    RenderConfigJson = e.ConfigJson == null ? null : JsonSerializer.Serialize(e.ConfigJson),
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.ElementId))
                .ToList();

            if (elementRows.Count > 0)
            {
                await _dbContext.SqlSugarClient.Insertable(elementRows).ExecuteCommandAsync();
            }
        }

        return new UsAppLabelPrintOutputDto
        {
            TaskId = taskIds.FirstOrDefault() ?? string.Empty,
            PrintQuantity = printQuantity,
            BatchId = batchId,
            TaskIds = taskIds,
        };
    }

    /// <summary>
    /// 解析 <see cref="LabelTemplateElementDto.ConfigJson"/>（反序列化后为 <see cref="JsonElement"/> 或字典）得到 "text" 字段。
    /// </summary>
    private static string? TryExtractTextFromConfigJsonLoose(object? configObj)
    {
        if (configObj == null)
        {
            return null;
        }

        // A JSON object yields its text property: a string is returned as is, and any other kind
        // as its JSON text, e.g. {"text": 12} gives 12; an object without text gives null.
        if (configObj is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            if (je.TryGetProperty("text", out var tp))
            {
                return tp.ValueKind == JsonValueKind.String ? tp.GetString() : tp.ToString();
            }

            return null;
        }

        // A dictionary config is read by key and its value converted with ToString; any other
        // type, including a JsonElement that is not an object, gives null.
        if (configObj is Dictionary<string, object?> dict && dict.TryGetValue("text", out var textValue))
        {
            return textValue?.ToString();
        }

        return null;
    }

    /// <summary>
    /// A blank or null name becomes 无, the placeholder shown for missing categories in the tree and
    /// the preview.
    /// </summary>
    private static string NormalizeCategoryName(string? categoryName)
    {
        var normalized = categoryName?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "无" : normalized!;
    }

    /// <summary>
    /// Trims and maps blank to null; the tree also applies it to button appearance and availability
    /// type, so whitespace-only values group together with nulls.
    /// </summary>
    private static string? NormalizeNullableId(string? id)
    {
        var normalized = id?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Same rule as NormalizeNullableId; the tree also applies it to the category display text.
    /// </summary>
    private static string? NormalizeNullableUrl(string? url)
    {
        var normalized = url?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// An explicit product id wins after trimming. Otherwise the first product linked to the label
    /// is returned, with no ordering, so the database decides which one is chosen when several are
    /// linked. Returns null when the label has no linked product.
    /// </summary>
    private async Task<string?> ResolvePreviewProductIdAsync(string labelId, string? productId)
    {
        var normalizedProductId = productId?.Trim();
        if (!string.IsNullOrWhiteSpace(normalizedProductId))
        {
            return normalizedProductId;
        }

        return await _dbContext.SqlSugarClient.Queryable<FlLabelProductDbEntity>()
            .Where(x => x.LabelId == labelId)
            .Select(x => x.ProductId)
            .FirstAsync();
    }

    /// <summary>
    /// Maps one tree row to a label-type node; the tree calls it with the first row of each label
    /// code.
    /// </summary>
    private static UsAppLabelTypeNodeDto BuildLabelTypeNode(LabelingTreeRow r) => new()
    {
        LabelTypeId = r.LabelTypeId,
        TypeName = r.TypeName ?? string.Empty,
        OrderNum = r.TypeOrderNum,
        LabelCode = r.LabelCode ?? string.Empty,
        TemplateCode = r.TemplateCode,
        LabelSizeText = FormatLabelSize(r.TemplateWidth, r.TemplateHeight, r.TemplateUnit),
    };

    /// <summary>
    /// A null unit counts as inch, and inch units use inch marks: width 2 and height 1.5 give
    /// 2"x1.5". Any other unit is appended in lowercase, e.g. 50, 30 and MM give 50x30mm. Invariant
    /// culture keeps a dot as the decimal separator, and a decimal's stored scale shows, so 2.00
    /// prints as 2.00.
    /// </summary>
    private static string FormatLabelSize(decimal w, decimal h, string unit)
    {
        var u = (unit ?? "inch").Trim().ToLowerInvariant();
        var ws = w.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var hs = h.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (u == "inch" || u == "in")
        {
            return ws + "\"x" + hs + "\"";
        }

        return ws + "x" + hs + u;
    }

    /// <summary>
    /// Print-log variant that always appends a word unit and maps in to inch, so 2, 1.5 and in give
    /// 2x1.5inch.
    /// </summary>
    private static string FormatLabelSizeWithUnit(decimal w, decimal h, string unit)
    {
        var u = (unit ?? "inch").Trim().ToLowerInvariant();
        var ws = w.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var hs = h.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var unitSuffix = u == "in" ? "inch" : u;
        return ws + "x" + hs + unitSuffix;
    }

    /// <summary>
    /// Flat projection of one joined row for the labeling tree, grouped in memory by
    /// GetLabelingTreeAsync; TemplateUnit defaults to inch.
    /// </summary>
    private sealed class LabelingTreeRow
    {
        public string LabelCategoryId { get; set; } = string.Empty;
        public string? LabelCategoryName { get; set; }
        public string? LabelCategoryPhotoUrl { get; set; }
        public string? LabelCategoryButtonAppearance { get; set; }
        public int LabelCategoryOrderNum { get; set; }
        public string? ProductCategoryId { get; set; }
        public string? ProductCategoryName { get; set; }
        public string? ProductCategoryPhotoUrl { get; set; }
        public string? ProductCategoryDisplayText { get; set; }
        public string? ProductCategoryButtonAppearance { get; set; }
        public string? ProductCategoryAvailabilityType { get; set; }
        public int ProductCategoryOrderNum { get; set; }
        public string ProductId { get; set; } = string.Empty;
        public string? ProductName { get; set; }
        public string? ProductCode { get; set; }
        public string? ProductImageUrl { get; set; }
        public string LabelTypeId { get; set; } = string.Empty;
        public string? TypeName { get; set; }
        public int TypeOrderNum { get; set; }
        public string LabelCode { get; set; } = string.Empty;
        public string TemplateId { get; set; } = string.Empty;
        public string? TemplateCode { get; set; }
        public decimal TemplateWidth { get; set; }
        public decimal TemplateHeight { get; set; }
        public string TemplateUnit { get; set; } = "inch";
    }
}
