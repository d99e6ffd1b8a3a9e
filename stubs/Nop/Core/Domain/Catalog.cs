// Stand-in for nopCommerce (not the real framework): products.
namespace Nop.Core.Domain.Catalog;

public class Product : BaseEntity
{
    public string Name { get; set; }
    public string ShortDescription { get; set; }
    public string Sku { get; set; }
    public string Gtin { get; set; }
    public string ManufacturerPartNumber { get; set; }
}
