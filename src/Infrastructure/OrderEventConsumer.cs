/*
 * Subscribes to five order events and hands each one to the Fatture in Cloud service, with one
 * service method per event. Placed, paid and refunded events carry the order directly. A shipment
 * is first resolved to its order. A status change reaches the service only for completion or
 * cancellation.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;

/// <summary>
/// Hands the order events of the store to the Fatture in Cloud service.
/// </summary>
public class OrderEventConsumer :
    IConsumer<OrderPlacedEvent>,
    IConsumer<OrderPaidEvent>,
    IConsumer<ShipmentSentEvent>,
    IConsumer<OrderStatusChangedEvent>,
    IConsumer<OrderRefundedEvent>
{
    private readonly IFattureInCloudService _fattureInCloudService;
    private readonly IOrderService _orderService;

    public OrderEventConsumer(IFattureInCloudService fattureInCloudService, IOrderService orderService)
    {
        _fattureInCloudService = fattureInCloudService;
        _orderService = orderService;
    }

    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        await _fattureInCloudService.HandleOrderPlacedAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderPaidEvent eventMessage)
    {
        await _fattureInCloudService.HandleOrderPaidAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        // The shipment event holds only the order id, so the order is loaded here; a missing order
        // makes the event a no-op.
        var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
        if (order != null)
            await _fattureInCloudService.HandleOrderShippedAsync(order);
    }

    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        // Any other new status, such as Pending or Processing, is ignored.
        if (eventMessage.Order.OrderStatus == OrderStatus.Complete)
            await _fattureInCloudService.HandleOrderCompletedAsync(eventMessage.Order);
        else if (eventMessage.Order.OrderStatus == OrderStatus.Cancelled)
            await _fattureInCloudService.HandleOrderCancelledAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
    {
        // The refunded amount travels with the order, so the service gets the refunded sum as well
        // as the order.
        await _fattureInCloudService.HandleOrderRefundedAsync(eventMessage.Order, eventMessage.Amount);
    }
}
