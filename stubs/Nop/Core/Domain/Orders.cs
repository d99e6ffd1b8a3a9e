// Stand-in for nopCommerce (not the real framework): orders, their items, notes, gift cards and order events.
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;

namespace Nop.Core.Domain.Orders;

public enum OrderStatus
{
    Pending = 10,
    Processing = 20,
    Complete = 30,
    Cancelled = 40
}

/// <summary>
/// nopCommerce's Order also has columns such as OrderGuid, CustomerCurrencyCode and CurrencyRate;
/// this stub keeps only the ones listed here.
/// </summary>
public class Order : BaseEntity
{
    public string CustomOrderNumber { get; set; }
    public int StoreId { get; set; }
    public int CustomerId { get; set; }
    public int BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
    public int? PickupAddressId { get; set; }
    public bool PickupInStore { get; set; }
    public int CustomerLanguageId { get; set; }
    public string VatNumber { get; set; }

    public int OrderStatusId { get; set; }
    public int PaymentStatusId { get; set; }
    public int ShippingStatusId { get; set; }
    public int CustomerTaxDisplayTypeId { get; set; }

    public string PaymentMethodSystemName { get; set; }
    public string AuthorizationTransactionId { get; set; }
    public string CaptureTransactionId { get; set; }
    public string ShippingMethod { get; set; }
    public string CheckoutAttributeDescription { get; set; }
    public string TaxRates { get; set; }

    public decimal OrderSubtotalInclTax { get; set; }
    public decimal OrderSubtotalExclTax { get; set; }
    public decimal OrderSubTotalDiscountInclTax { get; set; }
    public decimal OrderSubTotalDiscountExclTax { get; set; }
    public decimal OrderShippingInclTax { get; set; }
    public decimal OrderShippingExclTax { get; set; }
    public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
    public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
    public decimal OrderTax { get; set; }
    public decimal OrderDiscount { get; set; }
    public decimal OrderTotal { get; set; }
    public decimal RefundedAmount { get; set; }
    public int? RedeemedRewardPointsEntryId { get; set; }

    public DateTime? PaidDateUtc { get; set; }
    public bool Deleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public OrderStatus OrderStatus
    {
        get => (OrderStatus)OrderStatusId;
        set => OrderStatusId = (int)value;
    }

    public PaymentStatus PaymentStatus
    {
        get => (PaymentStatus)PaymentStatusId;
        set => PaymentStatusId = (int)value;
    }

    public ShippingStatus ShippingStatus
    {
        get => (ShippingStatus)ShippingStatusId;
        set => ShippingStatusId = (int)value;
    }

    public TaxDisplayType CustomerTaxDisplayType
    {
        get => (TaxDisplayType)CustomerTaxDisplayTypeId;
        set => CustomerTaxDisplayTypeId = (int)value;
    }
}

/// <summary>
/// nopCommerce's OrderItem also has OrderItemGuid and the discount amounts DiscountAmountInclTax
/// and DiscountAmountExclTax; this stub has none of them.
/// </summary>
public class OrderItem : BaseEntity
{
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPriceInclTax { get; set; }
    public decimal UnitPriceExclTax { get; set; }
    public decimal PriceInclTax { get; set; }
    public decimal PriceExclTax { get; set; }
    public string AttributeDescription { get; set; }
    public string AttributesXml { get; set; }
}

public class OrderNote : BaseEntity
{
    public int OrderId { get; set; }
    public string Note { get; set; }
    public int DownloadId { get; set; }
    public bool DisplayToCustomer { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class GiftCard : BaseEntity
{
    public string GiftCardCouponCode { get; set; }
}

/// <summary>
/// nopCommerce's GiftCardUsageHistory also records CreatedOnUtc; this stub does not.
/// </summary>
public class GiftCardUsageHistory : BaseEntity
{
    public int GiftCardId { get; set; }
    public int UsedWithOrderId { get; set; }
    public decimal UsedValue { get; set; }
}

public class OrderPlacedEvent(Order order)
{
    public Order Order { get; } = order;
}

public class OrderPaidEvent(Order order)
{
    public Order Order { get; } = order;
}

public class OrderStatusChangedEvent(Order order)
{
    public Order Order { get; } = order;
}

public class OrderRefundedEvent(Order order, decimal amount)
{
    public Order Order { get; } = order;
    public decimal Amount { get; } = amount;
}
