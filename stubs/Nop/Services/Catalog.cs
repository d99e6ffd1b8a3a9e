// Stand-in for nopCommerce (not the real framework): product look-up and SKU/GTIN/MPN formatting.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
    Task<string> FormatSkuAsync(Product product, string attributesXml = null);
    Task<string> FormatGtinAsync(Product product, string attributesXml = null);
    Task<string> FormatMpnAsync(Product product, string attributesXml = null);
}

// The stand-in has no attribute combinations: the product's own codes apply whatever the attributes.
public class ProductService(IRepository<Product> productRepository) : IProductService
{
    public Task<Product> GetProductByIdAsync(int productId) => productRepository.GetByIdAsync(productId);

    public Task<string> FormatSkuAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Sku);

    public Task<string> FormatGtinAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Gtin);

    public Task<string> FormatMpnAsync(Product product, string attributesXml = null) => Task.FromResult(product?.ManufacturerPartNumber);
}
