// Stand-in for nopCommerce (not the real framework): the admin order model handed to order-page widgets.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Orders;

public record OrderModel : BaseNopEntityModel
{
}
