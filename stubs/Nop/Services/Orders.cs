// Stand-in for nopCommerce (not the real framework): orders, order processing, gift cards and reward points.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Events;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);
    Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
    Task InsertOrderNoteAsync(OrderNote orderNote);
    Task UpdateOrderAsync(Order order);
    SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);

    Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int productId = 0,
        int affiliateId = 0, int warehouseId = 0, int billingCountryId = 0, string paymentMethodSystemName = null,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null, List<int> orderStatusIds = null,
        List<int> paymentStatusIds = null, List<int> shippingStatusIds = null, string billingPhone = null,
        string billingEmail = null, string billingLastName = "", string orderNotes = null, int pageIndex = 0, int pageSize = int.MaxValue);
}

public interface IOrderProcessingService
{
    bool CanMarkOrderAsPaid(Order order);
    Task MarkOrderAsPaidAsync(Order order);
}

public interface IGiftCardService
{
    Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);
    Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
}

public interface IRewardPointService
{
    Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId);
}

public class OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository,
    IRepository<OrderNote> orderNoteRepository, IRepository<Address> addressRepository) : IOrderService
{
    public Task<Order> GetOrderByIdAsync(int orderId) => orderRepository.GetByIdAsync(orderId);

    public async Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) => await orderRepository.GetByIdsAsync(orderIds ?? []);

    public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
    {
        return await orderItemRepository.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToListAsync();
    }

    public async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId)
    {
        return await orderNoteRepository.Table.Where(note => note.OrderId == orderId).OrderBy(note => note.Id).ToListAsync();
    }

    public Task InsertOrderNoteAsync(OrderNote orderNote) => orderNoteRepository.InsertAsync(orderNote);

    public Task UpdateOrderAsync(Order order) => orderRepository.UpdateAsync(order);

    /// <summary>Parses "rate:amount;rate:amount;" (invariant numbers) into rate → amount.</summary>
    public SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
    {
        var taxRates = new SortedDictionary<decimal, decimal>();
        foreach (var pair in (taxRatesStr ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split(':');
            if (parts.Length != 2 ||
                !decimal.TryParse(parts[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var rate) ||
                !decimal.TryParse(parts[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount))
                continue;

            // A repeated rate sums its amounts, so "10:2;10:3" gives 10 → 5, where nopCommerce
            // keeps the first amount.
            taxRates[rate] = taxRates.TryGetValue(rate, out var sum) ? sum + amount : amount;
        }

        return taxRates;
    }

    // Vendors, affiliates and warehouses do not exist in the stand-in, so vendorId, affiliateId and warehouseId filter nothing.
    public async Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int productId = 0,
        int affiliateId = 0, int warehouseId = 0, int billingCountryId = 0, string paymentMethodSystemName = null,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null, List<int> orderStatusIds = null,
        List<int> paymentStatusIds = null, List<int> shippingStatusIds = null, string billingPhone = null,
        string billingEmail = null, string billingLastName = "", string orderNotes = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = orderRepository.Table.Where(order => !order.Deleted);

        if (storeId > 0)
            query = query.Where(order => order.StoreId == storeId);
        if (customerId > 0)
            query = query.Where(order => order.CustomerId == customerId);
        if (productId > 0)
            query = query.Where(order => orderItemRepository.Table.Any(item => item.OrderId == order.Id && item.ProductId == productId));
        if (!string.IsNullOrEmpty(paymentMethodSystemName))
            query = query.Where(order => order.PaymentMethodSystemName == paymentMethodSystemName);
        if (createdFromUtc.HasValue)
            query = query.Where(order => order.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(order => order.CreatedOnUtc <= createdToUtc.Value);
        if (orderStatusIds?.Count > 0)
            query = query.Where(order => orderStatusIds.Contains(order.OrderStatusId));
        if (paymentStatusIds?.Count > 0)
            query = query.Where(order => paymentStatusIds.Contains(order.PaymentStatusId));
        if (shippingStatusIds?.Count > 0)
            query = query.Where(order => shippingStatusIds.Contains(order.ShippingStatusId));
        if (!string.IsNullOrEmpty(orderNotes))
            query = query.Where(order => orderNoteRepository.Table.Any(note => note.OrderId == order.Id && note.Note.Contains(orderNotes)));

        if (billingCountryId > 0 || !string.IsNullOrEmpty(billingPhone) || !string.IsNullOrEmpty(billingEmail) || !string.IsNullOrEmpty(billingLastName))
        {
            var addresses = addressRepository.Table;
            if (billingCountryId > 0)
                addresses = addresses.Where(address => address.CountryId == billingCountryId);
            if (!string.IsNullOrEmpty(billingPhone))
                addresses = addresses.Where(address => address.PhoneNumber.Contains(billingPhone));
            if (!string.IsNullOrEmpty(billingEmail))
                addresses = addresses.Where(address => address.Email.Contains(billingEmail));
            if (!string.IsNullOrEmpty(billingLastName))
                addresses = addresses.Where(address => address.LastName.Contains(billingLastName));

            query = query.Where(order => addresses.Any(address => address.Id == order.BillingAddressId));
        }

        return await query.OrderByDescending(order => order.CreatedOnUtc).ThenByDescending(order => order.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }
}

public class OrderProcessingService(IOrderService orderService, IEventPublisher eventPublisher) : IOrderProcessingService
{
    public bool CanMarkOrderAsPaid(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // Partially refunded orders are refused here, while nopCommerce refuses only paid,
        // refunded and voided ones besides cancelled orders.
        return order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus is not (PaymentStatus.Paid or
            PaymentStatus.Refunded or PaymentStatus.PartiallyRefunded or PaymentStatus.Voided);
    }

    public async Task MarkOrderAsPaidAsync(Order order)
    {
        if (!CanMarkOrderAsPaid(order))
            throw new NopException("You can't mark this order as paid");

        // Only the payment status and paid date change; nopCommerce also adds an order note, may
        // move the order status on and sends the order-paid emails.
        order.PaymentStatus = PaymentStatus.Paid;
        order.PaidDateUtc = DateTime.UtcNow;
        await orderService.UpdateOrderAsync(order);
        await eventPublisher.PublishAsync(new OrderPaidEvent(order));
    }
}

public class GiftCardService(IRepository<GiftCard> giftCardRepository, IRepository<GiftCardUsageHistory> usageRepository) : IGiftCardService
{
    public Task<GiftCard> GetGiftCardByIdAsync(int giftCardId) => giftCardRepository.GetByIdAsync(giftCardId);

    public async Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        return await usageRepository.Table.Where(usage => usage.UsedWithOrderId == order.Id).OrderBy(usage => usage.Id).ToListAsync();
    }
}

public class RewardPointService(IRepository<RewardPointsHistory> rewardPointsHistoryRepository) : IRewardPointService
{
    public Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId) =>
        rewardPointsHistoryRepository.GetByIdAsync(rewardPointsHistoryId);
}
