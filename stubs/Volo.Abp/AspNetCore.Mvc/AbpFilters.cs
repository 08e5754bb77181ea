// Stand-in for Volo.Abp.AspNetCore.Mvc: the unit of work around each application-service action, and
// ABP's error answer.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SqlSugar.Sqlite;
using Volo.Abp.Logging;

namespace Volo.Abp.AspNetCore.Mvc;

// One transaction on the request's connection: committed when the action succeeds, rolled back when
// it throws (also when the exception becomes an error answer).
internal sealed class UnitOfWorkFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        if (!IsAppServiceAction(context) || context.HttpContext.RequestServices.GetService<SugarConnection>() is not { } connection)
        {
            await next();
            return;
        }

        connection.Begin();
        ActionExecutedContext executed;
        try
        {
            executed = await next();
        }
        catch
        {
            connection.Rollback();
            throw;
        }

        if (executed.Exception == null)
        {
            connection.Commit();
        }
        else
        {
            connection.Rollback();
        }
    }

    internal static bool IsAppServiceAction(FilterContext context) =>
        context.ActionDescriptor is ControllerActionDescriptor a && AppServiceConvention.IsAppService(a.ControllerTypeInfo);
}

// UserFriendlyException and BusinessException answer 403 with their message, anything else 500 with
// a generic one; both as {"error":{"message":"…"}}.
internal sealed class AbpExceptionFilter(ILogger<AbpExceptionFilter> logger) : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        if (!UnitOfWorkFilter.IsAppServiceAction(context))
        {
            return;
        }

        var exception = context.Exception;
        var known = exception is BusinessException;
        logger.Log((exception as IHasLogLevel)?.LogLevel ?? LogLevel.Error, exception, "{Message}", exception.Message);
        var message = known ? exception.Message : "An internal error occurred during your request!";
        context.Result = new ObjectResult(new { error = new { message } }) { StatusCode = known ? 403 : 500 };
        context.ExceptionHandled = true;
    }
}
