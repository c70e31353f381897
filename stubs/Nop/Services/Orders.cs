// Stand-in for nopCommerce's order services (nopCommerce is not available here).
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);
    Task InsertOrderAsync(Order order);
    Task UpdateOrderAsync(Order order);
    Task InsertOrderItemAsync(OrderItem orderItem);
    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public class OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository,
    IRepository<OrderNote> orderNoteRepository) : IOrderService
{
    public virtual Task<Order> GetOrderByIdAsync(int orderId) => orderRepository.GetByIdAsync(orderId);

    public virtual Task InsertOrderAsync(Order order) => orderRepository.InsertAsync(order);

    public virtual Task UpdateOrderAsync(Order order) => orderRepository.UpdateAsync(order);

    public virtual Task InsertOrderItemAsync(OrderItem orderItem) => orderItemRepository.InsertAsync(orderItem);

    public virtual Task InsertOrderNoteAsync(OrderNote orderNote) => orderNoteRepository.InsertAsync(orderNote);
}

public interface IOrderProcessingService
{
    bool CanCancelOrder(Order order);
    Task CancelOrderAsync(Order order, bool notifyCustomer);
    Task ShipAsync(Shipment shipment, bool notifyCustomer);
}

public class OrderProcessingService(IOrderService orderService, IProductService productService, IEventPublisher eventPublisher,
    IRepository<OrderItem> orderItemRepository, IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository) : IOrderProcessingService
{
    protected virtual Task AddNoteAsync(Order order, string note, bool displayToCustomer) =>
        orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = displayToCustomer, CreatedOnUtc = DateTime.UtcNow });

    public virtual bool CanCancelOrder(Order order) => order != null && order.OrderStatus != OrderStatus.Cancelled;

    /// <summary>Sets the order cancelled, returns its items to stock and publishes <see cref="OrderCancelledEvent"/>.</summary>
    public virtual async Task CancelOrderAsync(Order order, bool notifyCustomer)
    {
        if (!CanCancelOrder(order))
            throw new NopException("Cannot do cancel for order.");

        order.OrderStatus = OrderStatus.Cancelled;
        await orderService.UpdateOrderAsync(order);
        // notifyCustomer only decides whether the note is shown to the customer; nopCommerce also
        // sends the customer a notification email when it is set.
        await AddNoteAsync(order, "Order has been cancelled", notifyCustomer);

        foreach (var item in await orderItemRepository.Table.Where(i => i.OrderId == order.Id).ToListAsync())
        {
            var product = await productService.GetProductByIdAsync(item.ProductId);
            if (product != null)
                await productService.AdjustInventoryAsync(product, item.Quantity, item.AttributesXml ?? string.Empty,
                    $"The order #{order.Id} has been cancelled");
        }

        await eventPublisher.PublishAsync(new OrderCancelledEvent(order));
    }

    /// <summary>
    /// Marks the shipment as sent, sets the order Shipped (or PartiallyShipped while shipment items of sent shipments
    /// don't cover every order item) and publishes <see cref="ShipmentSentEvent"/>.
    /// </summary>
    public virtual async Task ShipAsync(Shipment shipment, bool notifyCustomer)
    {
        var order = await orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new NopException("Order cannot be loaded");
        if (shipment.ShippedDateUtc.HasValue)
            throw new NopException("This shipment is already shipped");

        shipment.ShippedDateUtc = DateTime.UtcNow;
        await shipmentRepository.UpdateAsync(shipment);

        var shipped = await (from si in shipmentItemRepository.Table
                             join s in shipmentRepository.Table on si.ShipmentId equals s.Id
                             where s.OrderId == order.Id && s.ShippedDateUtc != null
                             select si).ToListAsync();
        var items = await orderItemRepository.Table.Where(i => i.OrderId == order.Id).ToListAsync();
        // Every order item counts here, whether its product ships or not; nopCommerce weighs only
        // items of ship-enabled products.
        var allShipped = !shipped.Any() ||
            items.All(item => shipped.Where(si => si.OrderItemId == item.Id).Sum(si => si.Quantity) >= item.Quantity);

        order.ShippingStatus = allShipped ? ShippingStatus.Shipped : ShippingStatus.PartiallyShipped;
        await orderService.UpdateOrderAsync(order);
        // As on cancelling, notifyCustomer only makes this note visible to the customer;
        // nopCommerce sends a shipment email to the customer instead.
        await AddNoteAsync(order, $"Shipment #{shipment.Id} has been sent", notifyCustomer);

        await eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
    }
}

public interface ICustomNumberFormatter
{
    string GenerateOrderCustomNumber(Order order);
}

public class CustomNumberFormatter : ICustomNumberFormatter
{
    /// <summary>The stand-in's order number is the order identifier.</summary>
    public virtual string GenerateOrderCustomNumber(Order order) => order.Id.ToString(CultureInfo.InvariantCulture);
}
