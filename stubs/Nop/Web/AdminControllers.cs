// Stand-in for nopCommerce (not the real framework): base class of admin-area controllers.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers;

[Area(AreaNames.ADMIN)]
public abstract class BaseAdminController : Controller
{
}
