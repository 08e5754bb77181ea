using FoodLabeling.Application.Contracts.Dtos.AuthSession;
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.Dashboard;
using FoodLabeling.Application.Contracts.Dtos.Group;
using FoodLabeling.Application.Contracts.Dtos.Label;
using FoodLabeling.Application.Contracts.Dtos.LabelCategory;
using FoodLabeling.Application.Contracts.Dtos.LabelMultipleOption;
using FoodLabeling.Application.Contracts.Dtos.LabelTemplate;
using FoodLabeling.Application.Contracts.Dtos.LabelType;
using FoodLabeling.Application.Contracts.Dtos.Location;
using FoodLabeling.Application.Contracts.Dtos.LocationSupport;
using FoodLabeling.Application.Contracts.Dtos.Picture;
using FoodLabeling.Application.Contracts.Dtos.Product;
using FoodLabeling.Application.Contracts.Dtos.ProductCategory;
using FoodLabeling.Application.Contracts.Dtos.ProductLocation;
using FoodLabeling.Application.Contracts.Dtos.RbacMenu;
using FoodLabeling.Application.Contracts.Dtos.RbacRole;
using FoodLabeling.Application.Contracts.Dtos.RbacRoleMenu;
using FoodLabeling.Application.Contracts.Dtos.Reports;
using FoodLabeling.Application.Contracts.Dtos.TeamMember;
using FoodLabeling.Application.Contracts.Dtos.UsAppAuth;
using FoodLabeling.Application.Contracts.Dtos.UsAppLabeling;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Application.Services;

namespace FoodLabeling.Application.Contracts.IServices;

public interface IAuthSessionAppService : IApplicationService
{
    Task<CurrentUserMenuPermissionsOutputDto> GetMyMenusAsync();
    Task<bool> LogoutAsync();
}

public interface IDashboardAppService : IApplicationService
{
    Task<DashboardOverviewOutputDto> GetOverviewAsync();
}

public interface IFoodLabelDemoAppService : IApplicationService
{
    Task<string> HelloAsync(string? name);
}

public interface IGroupAppService : IApplicationService
{
    Task<PagedResultWithPageDto<GroupGetListOutputDto>> GetListAsync(GroupGetListInputVo input);
    Task<GroupGetOutputDto> GetAsync(string id);
    Task<GroupGetOutputDto> CreateAsync(GroupCreateInputVo input);
    Task<GroupGetOutputDto> UpdateAsync(string id, GroupUpdateInputVo input);
    Task DeleteAsync(string id);
    Task<IActionResult> ExportPdfAsync(GroupGetListInputVo input);
}

public interface ILabelAppService : IApplicationService
{
    Task<PagedResultWithPageDto<LabelGetListOutputDto>> GetListAsync(LabelGetListInputVo input);
    Task<LabelGetOutputDto> GetAsync(string id);
    Task<LabelGetOutputDto> CreateAsync(LabelCreateInputVo input);
    Task<LabelGetOutputDto> UpdateAsync(string id, LabelUpdateInputVo input);
    Task DeleteAsync(string id);
    Task<LabelTemplatePreviewDto> PreviewAsync(LabelPreviewResolveInputVo input);
}

public interface ILabelCategoryAppService : IApplicationService
{
    Task<PagedResultWithPageDto<LabelCategoryGetListOutputDto>> GetListAsync(LabelCategoryGetListInputVo input);
    Task<LabelCategoryGetOutputDto> GetAsync(string id);
    Task<LabelCategoryGetOutputDto> CreateAsync(LabelCategoryCreateInputVo input);
    Task<LabelCategoryGetOutputDto> UpdateAsync(string id, LabelCategoryUpdateInputVo input);
    Task DeleteAsync(string id);
}

public interface ILabelMultipleOptionAppService : IApplicationService
{
    Task<PagedResultWithPageDto<LabelMultipleOptionGetListOutputDto>> GetListAsync(LabelMultipleOptionGetListInputVo input);
    Task<LabelMultipleOptionGetOutputDto> GetAsync(string id);
    Task<LabelMultipleOptionGetOutputDto> CreateAsync(LabelMultipleOptionCreateInputVo input);
    Task<LabelMultipleOptionGetOutputDto> UpdateAsync(string id, LabelMultipleOptionUpdateInputVo input);
    Task DeleteAsync(string id);
}

public interface ILabelTemplateAppService : IApplicationService
{
    Task<LabelTemplateGetOutputDto> GetAsync(string id);
    Task<LabelTemplateGetOutputDto> CreateAsync(LabelTemplateCreateInputVo input);
    Task<LabelTemplateGetOutputDto> UpdateAsync(string id, LabelTemplateUpdateInputVo input);
    Task DeleteAsync(string id);
}

public interface ILabelTypeAppService : IApplicationService
{
    Task<PagedResultWithPageDto<LabelTypeGetListOutputDto>> GetListAsync(LabelTypeGetListInputVo input);
    Task<LabelTypeGetOutputDto> GetAsync(string id);
    Task<LabelTypeGetOutputDto> CreateAsync(LabelTypeCreateInputVo input);
    Task<LabelTypeGetOutputDto> UpdateAsync(string id, LabelTypeUpdateInputVo input);
    Task DeleteAsync(string id);
}

public interface ILocationAppService : IApplicationService
{
    Task<PagedResultWithPageDto<LocationGetListOutputDto>> GetListAsync(LocationGetListInputVo input);
    Task<LocationGetListOutputDto> CreateAsync(LocationCreateInputVo input);
    Task<LocationGetListOutputDto> UpdateAsync(Guid id, LocationUpdateInputVo input);
    Task DeleteAsync(Guid id);
    Task<IActionResult> DownloadLocationImportTemplateAsync();
    Task<IActionResult> ExportLocationsExcelAsync(LocationGetListInputVo input);
    Task<LocationBatchImportResultDto> ImportLocationsBatchAsync(LocationBatchImportInputVo input);
    Task<LocationBulkUpdateResultDto> UpdateLocationsBulkAsync(LocationBulkUpdateInputVo input);
}

public interface ILocationSupportAppService : IApplicationService
{
    Task<LocationSupportGetOutputDto?> GetSupportAsync();
    Task<LocationSupportGetOutputDto?> CreateAsync(LocationSupportCreateInputVo input);
    Task<LocationSupportGetOutputDto?> UpdateAsync(string id, LocationSupportUpdateInputVo input);
}

public interface IPictureAppService : IApplicationService
{
    Task<PictureUploadOutputDto> UploadCategoryAsync(PictureUploadInputVo input);
}

public interface IProductAppService : IApplicationService
{
    Task<PagedResultWithPageDto<ProductGetListOutputDto>> GetListAsync(ProductGetListInputVo input);
    Task<ProductGetOutputDto> GetAsync(Guid id);
    Task<ProductGetOutputDto> CreateAsync(ProductCreateInputVo input);
    Task<ProductGetOutputDto> UpdateAsync(Guid id, ProductUpdateInputVo input);
    Task DeleteAsync(Guid id);
    Task<IActionResult> DownloadProductImportTemplateAsync();
    Task<IActionResult> ExportProductsExcelAsync(ProductGetListInputVo input);
    Task<ProductBatchImportResultDto> ImportProductsBatchAsync(ProductBatchImportInputVo input);
    Task<ProductBulkUpdateResultDto> UpdateProductsBulkAsync(ProductBulkUpdateInputVo input);
}

public interface IProductCategoryAppService : IApplicationService
{
    Task<PagedResultWithPageDto<ProductCategoryGetListOutputDto>> GetListAsync(ProductCategoryGetListInputVo input);
    Task<ProductCategoryGetOutputDto> GetAsync(string id);
    Task<ProductCategoryGetOutputDto> CreateAsync(ProductCategoryCreateInputVo input);
    Task<ProductCategoryGetOutputDto> UpdateAsync(string id, ProductCategoryUpdateInputVo input);
    Task DeleteAsync(string id);
}

public interface IProductLocationAppService : IApplicationService
{
    Task<PagedResultWithPageDto<ProductLocationGetListOutputDto>> GetListAsync(ProductLocationGetListInputVo input);
    Task<ProductLocationGetOutputDto> GetAsync(string id);
    Task<ProductLocationGetOutputDto> CreateAsync(ProductLocationCreateInputVo input);
    Task<ProductLocationGetOutputDto> UpdateAsync(string id, ProductLocationUpdateInputVo input);
    Task DeleteAsync(string id);
}

public interface IRbacMenuAppService : IApplicationService
{
    Task<List<RbacMenuGetListOutputDto>> GetListAsync(RbacMenuGetListInputVo input);
    Task<RbacMenuGetListOutputDto> GetAsync(string id);
    Task<RbacMenuGetListOutputDto> CreateAsync(RbacMenuCreateInputVo input);
    Task<RbacMenuGetListOutputDto> UpdateAsync(string id, RbacMenuUpdateInputVo input);
    Task DeleteAsync(List<string> ids);
    Task<List<RbacMenuTreeDto>> GetTreeAsync();
}

public interface IRbacRoleAppService : IApplicationService
{
    Task<PagedResultWithPageDto<RbacRoleGetListOutputDto>> GetListAsync(RbacRoleGetListInputVo input);
    Task<RbacRoleGetOutputDto> GetAsync(Guid id);
    Task<RbacRoleGetOutputDto> CreateAsync(RbacRoleCreateInputVo input);
    Task<RbacRoleGetOutputDto> UpdateAsync(Guid id, RbacRoleUpdateInputVo input);
    Task DeleteAsync(List<Guid> ids);
}

public interface IRbacRoleMenuAppService : IApplicationService
{
    Task SetAsync(RbacRoleMenuSetInputVo input);
    Task<List<Guid>> GetMenuIdsAsync(Guid roleId);
    Task RemoveAsync(RbacRoleMenuRemoveInputVo input);
}

public interface IReportsAppService : IApplicationService
{
    Task<PagedResultWithPageDto<ReportsPrintLogListItemDto>> GetPrintLogListAsync(ReportsPrintLogGetListInputVo input);
    Task<IActionResult> ExportPrintLogPdfAsync(ReportsPrintLogGetListInputVo input);
    Task<IActionResult> ExportPrintLogExcelAsync(ReportsPrintLogGetListInputVo input);
    Task<UsAppLabelPrintOutputDto> ReprintPrintLogAsync(UsAppLabelReprintInputVo input);
    Task<ReportsLabelReportOutputDto> GetLabelReportAsync(ReportsLabelReportQueryInputVo input);
    Task<IActionResult> ExportLabelReportPdfAsync(ReportsLabelReportQueryInputVo input);
}

public interface ITeamMemberAppService : IApplicationService
{
    Task<PagedResultWithPageDto<TeamMemberGetListOutputDto>> GetListAsync(TeamMemberGetListInputVo input);
    Task<TeamMemberGetOutputDto> GetAsync(Guid id);
    Task<TeamMemberGetOutputDto> CreateAsync(TeamMemberCreateInputVo input);
    Task<TeamMemberGetOutputDto> UpdateAsync(Guid id, TeamMemberUpdateInputVo input);
    Task DeleteAsync(Guid id);
    Task<IActionResult> DownloadTeamMemberImportTemplateAsync();
    Task<IActionResult> ExportTeamMembersPdfAsync(TeamMemberGetListInputVo input);
    Task<TeamMemberBatchImportResultDto> ImportTeamMembersBatchAsync(TeamMemberBatchImportInputVo input);
    Task<TeamMemberBulkUpdateResultDto> UpdateTeamMembersBulkAsync(TeamMemberBulkUpdateInputVo input);
}

public interface IUsAppAuthAppService : IApplicationService
{
    Task<UsAppLoginOutputDto> LoginAsync(UsAppLoginInputVo input);
    Task<List<UsAppBoundLocationDto>> GetMyLocationsAsync();
    Task<UsAppLocationDetailOutputDto> GetLocationDetailAsync(string locationId);
    Task<UsAppMyProfileOutputDto> GetMyProfileAsync();
    Task ChangePasswordAsync(UsAppChangePasswordInputVo input);
}

public interface IUsAppLabelingAppService : IApplicationService
{
    Task<List<UsAppLabelCategoryTreeNodeDto>> GetLabelingTreeAsync(UsAppLabelingTreeInputVo input);
    Task<UsAppLabelPreviewDto> PreviewAsync(UsAppLabelPreviewInputVo input);
    Task<UsAppLabelPrintOutputDto> PrintAsync(UsAppLabelPrintInputVo input);
    Task<PagedResultWithPageDto<PrintLogItemDto>> GetPrintLogListAsync(PrintLogGetListInputVo input);
    Task<UsAppLabelPrintOutputDto> ReprintAsync(UsAppLabelReprintInputVo input);
}
