/*
 * Application-service contracts for ABP: each interface extends IApplicationService, which marks
 * its implementations as application services for ABP's conventions. Twenty of the twenty-two
 * interfaces declare no members of their own. Only the label preview and the labeling reprint are
 * declared here, each taking one input object and returning a task.
 */
using FoodLabeling.Application.Contracts.Dtos.Label;
using FoodLabeling.Application.Contracts.Dtos.LabelTemplate;
using FoodLabeling.Application.Contracts.Dtos.UsAppLabeling;
using Volo.Abp.Application.Services;

namespace FoodLabeling.Application.Contracts.IServices;

public interface IAuthSessionAppService : IApplicationService
{
}

public interface IDashboardAppService : IApplicationService
{
}

public interface IFoodLabelDemoAppService : IApplicationService
{
}

public interface IGroupAppService : IApplicationService
{
}

public interface ILabelAppService : IApplicationService
{
    /// <summary>
    /// Returns the same template preview type that UsAppLabelPreviewDto.Template carries.
    /// </summary>
    Task<LabelTemplatePreviewDto> PreviewAsync(LabelPreviewResolveInputVo input);
}

public interface ILabelCategoryAppService : IApplicationService
{
}

public interface ILabelMultipleOptionAppService : IApplicationService
{
}

public interface ILabelTemplateAppService : IApplicationService
{
}

public interface ILabelTypeAppService : IApplicationService
{
}

public interface ILocationAppService : IApplicationService
{
}

public interface ILocationSupportAppService : IApplicationService
{
}

public interface IPictureAppService : IApplicationService
{
}

public interface IProductAppService : IApplicationService
{
}

public interface IProductCategoryAppService : IApplicationService
{
}

public interface IProductLocationAppService : IApplicationService
{
}

public interface IRbacMenuAppService : IApplicationService
{
}

public interface IRbacRoleAppService : IApplicationService
{
}

public interface IRbacRoleMenuAppService : IApplicationService
{
}

public interface IReportsAppService : IApplicationService
{
}

public interface ITeamMemberAppService : IApplicationService
{
}

public interface IUsAppAuthAppService : IApplicationService
{
}

public interface IUsAppLabelingAppService : IApplicationService
{
    /// <summary>
    /// Reprint reuses the print output type, so callers read the result of a reprint the same way
    /// as that of a new print.
    /// </summary>
    Task<UsAppLabelPrintOutputDto> ReprintAsync(UsAppLabelReprintInputVo input);
}
