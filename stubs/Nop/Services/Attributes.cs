// Stand-in for nopCommerce (not the real framework): attribute look-up and parsing of the attributes XML.
using System.Xml.Linq;
using Nop.Core.Domain.Attributes;
using Nop.Data;

namespace Nop.Services.Attributes;

public interface IAttributeService<TAttribute, TAttributeValue>
    where TAttribute : BaseAttribute where TAttributeValue : BaseAttributeValue
{
    Task<IList<TAttribute>> GetAllAttributesAsync();
    Task<TAttributeValue> GetAttributeValueByIdAsync(int attributeValueId);
}

/// <summary>
/// Reads attributes XML such as
/// &lt;Attributes&gt;&lt;AddressAttribute ID="1"&gt;&lt;AddressAttributeValue&gt;&lt;Value&gt;text or value id&lt;/Value&gt;...
/// (element names follow the attribute type's name).
/// </summary>
public interface IAttributeParser<TAttribute, TAttributeValue>
    where TAttribute : BaseAttribute where TAttributeValue : BaseAttributeValue
{
    Task<IList<TAttribute>> ParseAttributesAsync(string attributesXml);
    IList<string> ParseValues(string attributesXml, int attributeId);
}

public class AttributeService<TAttribute, TAttributeValue>(IRepository<TAttribute> attributeRepository,
    IRepository<TAttributeValue> attributeValueRepository) : IAttributeService<TAttribute, TAttributeValue>
    where TAttribute : BaseAttribute where TAttributeValue : BaseAttributeValue
{
    public async Task<IList<TAttribute>> GetAllAttributesAsync()
    {
        // Sorts by Id alone, unlike nopCommerce, which sorts by display order first and then by
        // Id.
        return await attributeRepository.Table.OrderBy(attribute => attribute.Id).ToListAsync();
    }

    public Task<TAttributeValue> GetAttributeValueByIdAsync(int attributeValueId) => attributeValueRepository.GetByIdAsync(attributeValueId);
}

public class AttributeParser<TAttribute, TAttributeValue>(IRepository<TAttribute> attributeRepository)
    : IAttributeParser<TAttribute, TAttributeValue>
    where TAttribute : BaseAttribute where TAttributeValue : BaseAttributeValue
{
    private static IEnumerable<XElement> AttributeElements(string attributesXml)
    {
        if (string.IsNullOrWhiteSpace(attributesXml))
            return [];

        return XDocument.Parse(attributesXml).Root?.Elements(typeof(TAttribute).Name) ?? [];
    }

    private static int ElementId(XElement element) => int.TryParse((string)element.Attribute("ID"), out var id) ? id : 0;

    public async Task<IList<TAttribute>> ParseAttributesAsync(string attributesXml)
    {
        var ids = AttributeElements(attributesXml).Select(ElementId).Where(id => id > 0).Distinct().ToList();
        return ids.Count == 0 ? [] : await attributeRepository.GetByIdsAsync(ids);
    }

    public IList<string> ParseValues(string attributesXml, int attributeId)
    {
        return AttributeElements(attributesXml)
            .Where(element => ElementId(element) == attributeId)
            .SelectMany(element => element.Elements(typeof(TAttributeValue).Name))
            .SelectMany(valueElement => valueElement.Elements("Value"))
            .Select(value => value.Value.Trim())
            .ToList();
    }
}
