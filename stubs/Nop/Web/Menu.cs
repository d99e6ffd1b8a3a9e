// Stand-in for nopCommerce (not the real framework): admin menu node.
namespace Nop.Web.Framework.Menu;

public class AdminMenuItem
{
    public string SystemName { get; set; }
    public string Title { get; set; }
    public string Url { get; set; }
    public string IconClass { get; set; }
    public bool Visible { get; set; }
    public List<AdminMenuItem> ChildNodes { get; set; } = [];
}
