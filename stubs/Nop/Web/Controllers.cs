// Stand-in for nopCommerce (not the real framework): action selection by the submit button present in the form.
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Controllers;

/// <summary>The action is selected only for a form post that has a key equal to, or starting with, one of the names.</summary>
public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
{
    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        if (!request.HasFormContentType)
            return false;

        return request.Form.Keys.Any(key => submitButtonNames.Any(name =>
            key.Equals(name, StringComparison.OrdinalIgnoreCase) || key.StartsWith(name, StringComparison.OrdinalIgnoreCase)));
    }
}
