// Stand-in for nopCommerce (not the real framework): base class of view components.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

public abstract class NopViewComponent : ViewComponent
{
}
