// Stand-in for nopCommerce (not the real framework): the stored setting row.
namespace Nop.Core.Domain.Configuration;

public class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }

    public override string ToString() => Name;
}
