// Stand-in for nopCommerce (not the real framework): shipping status, shipments and the shipment-sent event.
namespace Nop.Core.Domain.Shipping;

public enum ShippingStatus
{
    NotYetShipped = 20,
    Shipped = 30,
    Delivered = 40
}

public class Shipment : BaseEntity
{
    public int OrderId { get; set; }
}

public class ShipmentSentEvent(Shipment shipment)
{
    public Shipment Shipment { get; } = shipment;
}
