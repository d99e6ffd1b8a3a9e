// Stand-in for nopCommerce (not the real framework): permission check and form-name-to-parameter action filters.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>Refuses the action with 403 unless IPermissionService grants the permission.</summary>
public class CheckPermissionAttribute : TypeFilterAttribute
{
    public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
    {
        Arguments = [permissionSystemName];
    }

    private sealed class CheckPermissionFilter(string permissionSystemName, IPermissionService permissionService) : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            if (!await permissionService.AuthorizeAsync(permissionSystemName))
            {
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                return;
            }

            await next();
        }
    }
}

/// <summary>Sets the named bool action argument to whether the posted form has the given key (e.g. "save-continue").</summary>
public class ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName) : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var request = context.HttpContext.Request;
        context.ActionArguments[actionParameterName] = request.HasFormContentType &&
            request.Form.Keys.Any(key => key.Equals(formKeyName, StringComparison.OrdinalIgnoreCase));
    }
}
