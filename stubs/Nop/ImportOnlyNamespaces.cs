// Stand-in for nopCommerce (not the real framework): namespaces the plug-in imports without using any of their types.
// A namespace only exists in a compiled assembly if it holds a type, hence one empty internal marker class in each.
namespace Nop.Core.Domain.Addresses { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Vendors { internal static class NamespaceMarker { } }
namespace Nop.Core.Http.Extensions { internal static class NamespaceMarker { } }
namespace Nop.Services.Cache { internal static class NamespaceMarker { } }
namespace Nop.Services.Html { internal static class NamespaceMarker { } }
namespace Nop.Services.Shipping { internal static class NamespaceMarker { } }
namespace Nop.Services.Tax { internal static class NamespaceMarker { } }
namespace Nop.Services.Vendors { internal static class NamespaceMarker { } }
namespace Nop.Web.Areas.Admin.Models.Common { internal static class NamespaceMarker { } }
namespace Nop.Web.Framework.Filters { internal static class NamespaceMarker { } }
namespace Nop.Web.Framework.Mvc { internal static class NamespaceMarker { } }
namespace Nop.Web.Framework.Mvc.Routing { internal static class NamespaceMarker { } }
