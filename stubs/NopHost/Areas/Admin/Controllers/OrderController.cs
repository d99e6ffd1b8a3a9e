// Stand-in host for nopCommerce (not the real application): the order list and order page where the plug-in's widgets
// show, and the order changes that raise nopCommerce's order events.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Controllers;

namespace NopHost.Areas.Admin.Controllers;

public class OrderController(IOrderService orderService, IOrderProcessingService orderProcessingService, IEventPublisher eventPublisher,
    IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<Shipment> shipmentRepository, IGenericAttributeService genericAttributeService,
    IRepository<GiftCardUsageHistory> giftCardUsageRepository,
    IWorkContext workContext) : BaseAdminController
{
    public async Task<IActionResult> List()
    {
        return View(await orderService.SearchOrdersAsync());
    }

    public async Task<IActionResult> Edit(int id)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        return order == null ? RedirectToAction(nameof(List)) : View(order);
    }

    /// <summary>Places a new order with the items and gift cards of another one: the checkout of the stand-in.</summary>
    [HttpPost]
    public async Task<IActionResult> Reorder(int id)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        var items = await orderService.GetOrderItemsAsync(id);
        order.Id = 0;
        order.OrderStatus = OrderStatus.Pending;
        order.PaymentStatus = PaymentStatus.Pending;
        order.ShippingStatus = ShippingStatus.NotYetShipped;
        order.PaidDateUtc = null;
        order.RefundedAmount = 0;
        order.CreatedOnUtc = DateTime.UtcNow;
        await orderRepository.InsertAsync(order, false);
        order.CustomOrderNumber = order.Id.ToString();
        await orderService.UpdateOrderAsync(order);
        foreach (var item in items)
        {
            item.Id = 0;
            item.OrderId = order.Id;
            await orderItemRepository.InsertAsync(item, false);
        }

        foreach (var usage in giftCardUsageRepository.Table.Where(usage => usage.UsedWithOrderId == id).ToList())
        {
            usage.Id = 0;
            usage.UsedWithOrderId = order.Id;
            await giftCardUsageRepository.InsertAsync(usage, false);
        }

        await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
        return RedirectToAction(nameof(Edit), new { id = order.Id });
    }

    [HttpPost]
    public async Task<IActionResult> MarkPaid(int id)
    {
        await orderProcessingService.MarkOrderAsPaidAsync(await orderService.GetOrderByIdAsync(id));
        return RedirectToAction(nameof(Edit), new { id });
    }

    [HttpPost]
    public async Task<IActionResult> Ship(int id)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        order.ShippingStatus = ShippingStatus.Shipped;
        await orderService.UpdateOrderAsync(order);
        // Unlike nopCommerce's ShipAsync, this sets no shipped date and no shipment items before
        // ShipmentSentEvent is published.
        var shipment = new Shipment { OrderId = id };
        await shipmentRepository.InsertAsync(shipment, false);
        await eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
        return RedirectToAction(nameof(Edit), new { id });
    }

    [HttpPost]
    public async Task<IActionResult> SetStatus(int id, OrderStatus status)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        order.OrderStatus = status;
        await orderService.UpdateOrderAsync(order);
        // The event is published even when the status is unchanged; nopCommerce returns early in
        // that case.
        await eventPublisher.PublishAsync(new OrderStatusChangedEvent(order));
        return RedirectToAction(nameof(Edit), new { id });
    }

    [HttpPost]
    public async Task<IActionResult> Refund(int id, decimal amount)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        order.RefundedAmount += amount;
        // There is no limit check: with a total of 100 and 40 already refunded, a refund of 70
        // makes 110, so the order becomes Refunded; nopCommerce refuses any amount above what
        // remains.
        order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        await orderService.UpdateOrderAsync(order);
        await eventPublisher.PublishAsync(new OrderRefundedEvent(order, amount));
        return RedirectToAction(nameof(Edit), new { id });
    }

    /// <summary>The store whose settings the admin pages edit (0 = all stores).</summary>
    [HttpPost]
    public async Task<IActionResult> SetStoreScope(int storeId, string returnUrl)
    {
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), StoreContext.StoreScopeAttribute, storeId);
        return LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/" : returnUrl);
    }
}
