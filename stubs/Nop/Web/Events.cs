// Stand-in for nopCommerce (not the real framework): the event raised once the admin menu is built.
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework.Events;

public class AdminMenuCreatedEvent(AdminMenuItem rootMenuItem)
{
    public AdminMenuItem RootMenuItem { get; } = rootMenuItem;
}
