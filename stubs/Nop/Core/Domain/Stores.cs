// Stand-in for nopCommerce (not the real framework): stores.
namespace Nop.Core.Domain.Stores;

public class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
}
