// Stand-in for nopCommerce (not the real framework): permission names and the permission service.
namespace Nop.Services.Security;

public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
    }

    public static class Orders
    {
        public const string ORDERS_VIEW = "Orders.OrdersView";
        public const string ORDERS_CREATE_EDIT_DELETE = "Orders.OrdersCreateEditDelete";
        public const string ORDERS_EDIT = "Orders.OrdersEdit";
    }
}

public static class AccessPermissionProvider
{
    public const string ManagePlugins = "Configuration.ManagePlugins";
}

public interface IPermissionService
{
    Task<bool> AuthorizeAsync(string permissionSystemName);
}

/// <summary>The stand-in host has a single administrator who holds every permission, so every check is granted.</summary>
public class PermissionService : IPermissionService
{
    public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(true);
}
