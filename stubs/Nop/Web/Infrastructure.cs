// Stand-in for nopCommerce (not the real framework): admin widget zone names.
namespace Nop.Web.Framework.Infrastructure;

public static class AdminWidgetZones
{
    public static string OrderDetailsBlock => "admin_order_details_block";
    public static string OrderDetailsButtons => "admin_order_details_buttons";
    public static string OrderListButtons => "admin_order_list_buttons";
}
