// Stand-in for nopCommerce (not the real framework): shared base of the address/customer attributes and their values.
namespace Nop.Core.Domain.Attributes;

public enum AttributeControlType
{
    DropdownList = 1,
    RadioList = 2,
    Checkboxes = 3,
    TextBox = 4,
    ReadonlyCheckboxes = 50
}

public abstract class BaseAttribute : BaseEntity
{
    public string Name { get; set; }

    public int AttributeControlTypeId { get; set; }

    public AttributeControlType AttributeControlType
    {
        get => (AttributeControlType)AttributeControlTypeId;
        set => AttributeControlTypeId = (int)value;
    }

    /// <summary>Whether the attribute is answered by picking predefined values (its XML then holds value ids).</summary>
    public bool ShouldHaveValues => AttributeControlType is AttributeControlType.DropdownList or AttributeControlType.RadioList
        or AttributeControlType.Checkboxes or AttributeControlType.ReadonlyCheckboxes;
}

public abstract class BaseAttributeValue : BaseEntity
{
    public string Name { get; set; }
}
