using MelveVo.Plugin.Marketplace.Cdon.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.Cdon.Infrastructure;

/// <summary>
/// Passes the store's order cancellations and sent shipments on to CDON
/// </summary>
public class OrderEventConsumer : IConsumer<OrderCancelledEvent>, IConsumer<ShipmentSentEvent>
{
    #region Fields

    protected readonly CdonManager _cdonManager;

    #endregion

    #region Ctor

    public OrderEventConsumer(CdonManager cdonManager)
    {
        _cdonManager = cdonManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handle the order cancelled event
    /// </summary>
    /// <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(OrderCancelledEvent eventMessage)
    {
        await _cdonManager.CancelOrderOnCdonAsync(eventMessage.Order);
    }

    /// <summary>
    /// Handle the shipment sent event
    /// </summary>
    /// <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        await _cdonManager.QueueShipmentAsync(eventMessage.Shipment);
    }

    #endregion
}
