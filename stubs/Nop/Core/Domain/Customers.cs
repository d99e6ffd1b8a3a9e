// Stand-in for nopCommerce (not the real framework): customers, customer attributes and reward points.
using Nop.Core.Domain.Attributes;

namespace Nop.Core.Domain.Customers;

public class Customer : BaseEntity
{
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string VatNumber { get; set; }

    /// <summary>Attributes XML: &lt;Attributes&gt;&lt;CustomerAttribute ID="1"&gt;&lt;CustomerAttributeValue&gt;&lt;Value&gt;...</summary>
    public string CustomCustomerAttributesXML { get; set; }
}

public class CustomerAttribute : BaseAttribute
{
}

public class CustomerAttributeValue : BaseAttributeValue
{
}

public class RewardPointsHistory : BaseEntity
{
    public int Points { get; set; }
    public decimal UsedAmount { get; set; }
}
