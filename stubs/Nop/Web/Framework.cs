// Stand-in for nopCommerce (not the real framework): area names and shared message resource keys.
namespace Nop.Web.Framework;

public static class AreaNames
{
    public const string ADMIN = "Admin";
}

public static class MessageResource
{
    /// <summary>Resource key of the "settings saved" message.</summary>
    public const string Updated = "Admin.Plugins.Saved";
}
