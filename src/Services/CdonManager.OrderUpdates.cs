/*
 * Applies CDON order data to the stored registry record and its nopCommerce order.
 * ReconcileOrdersAsync takes a capped batch of registry records from the order service and passes
 * each to ReconcileOrderAsync. That method fetches the single order from CDON and, on success,
 * hands it to UpdateImportedOrderAsync with seenInList false. UpdateImportedOrderAsync compares
 * the stored state and update time with CDON's, then records acceptance, cancels the store order,
 * or marks it shipped and complete. The boolean returned by both reconcile methods is true only
 * after a rate-limited response, which stops the batch.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    /// <summary>
    /// Every path that does not throw saves the record, so LastSeenOnUtc is stored even when
    /// nothing else changes; the not-fulfilled branch saves twice, before and after attempting
    /// cancellation.
    /// </summary>
    protected virtual async Task UpdateImportedOrderAsync(CdonAccount account, CdonOrder record, CdonApiOrder apiOrder, bool seenInList)
    {
        var utcNow = DateTime.UtcNow;
        var previousState = record.CdonState;
        // A null state stays null; later comparisons are case-insensitive anyway, so normalising
        // only affects what is stored and shown in notes.
        var state = apiOrder.State?.Trim().ToUpperInvariant();
        var updatedOnUtc = ParseDate(apiOrder.UpdatedAt);

        // Remember that CDON listed this order.
        if (seenInList || IsOpenState(state))
            record.LastSeenOnUtc = utcNow;

        // Unchanged state plus no newer CDON timestamp means nothing to apply. For example, stored
        // ACCEPTED at 10:00 and received ACCEPTED at 10:00 only saves LastSeenOnUtc, while a
        // received time of 10:05 falls through and reruns the state branches without a transition
        // note.
        if (string.Equals(previousState, state, StringComparison.InvariantCultureIgnoreCase) &&
            (!updatedOnUtc.HasValue || record.CdonUpdatedUtc >= updatedOnUtc))
        {
            await _cdonOrderService.UpdateAsync(record);
            return;
        }

        // The state is cut to 20 characters for storage.
        record.CdonState = CommonHelper.EnsureMaximumLength(state, 20);
        // When CDON omits the update time or fulfilment deadline, the previously stored values are
        // kept.
        record.CdonUpdatedUtc = updatedOnUtc ?? record.CdonUpdatedUtc;
        record.FulfillmentDeadlineUtc = ParseDate(apiOrder.FulfillmentDeadline) ?? record.FulfillmentDeadlineUtc;

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // Without a live store order there is nothing to notify or cancel, so the record is closed
        // for shipping and no notes or logs are written.
        if (order == null || order.Deleted)
        {
            record.ShipmentStatus = CdonShipmentStatus.NotRequired;
            await _cdonOrderService.UpdateAsync(record);
            return;
        }

        if (!string.Equals(previousState, state, StringComparison.InvariantCultureIgnoreCase))
            await AddOrderNoteAsync(order.Id, $"CDON order {previousState} → {state}.");

        // AcceptedOnUtc acts as a once-only flag, so the acceptance note is added only the first
        // time this state is processed.
        if (string.Equals(state, CdonDefaults.OrderStateAccepted, StringComparison.InvariantCultureIgnoreCase) &&
            record.AcceptedOnUtc == null)
        {
            record.AcceptedOnUtc = utcNow;
            await AddOrderNoteAsync(order.Id, "CDON accepted responsibility for fulfilling the order.");
        }
        else if (string.Equals(state, CdonDefaults.OrderStateNotFulfilled, StringComparison.InvariantCultureIgnoreCase))
        {
            // Persisted before the cancellation attempt so the shipment status is stored
            // regardless of how cancellation goes.
            record.ShipmentStatus = CdonShipmentStatus.NotRequired;
            await _cdonOrderService.UpdateAsync(record);

            if (order.OrderStatus != Nop.Core.Domain.Orders.OrderStatus.Cancelled)
            {
                // Cancellation is attempted only when nothing has shipped and the order processing
                // service allows it; otherwise a note asks for manual review.
                if ((order.ShippingStatus == Nop.Core.Domain.Shipping.ShippingStatus.ShippingNotRequired ||
                     order.ShippingStatus == Nop.Core.Domain.Shipping.ShippingStatus.NotYetShipped) &&
                    _orderProcessingService.CanCancelOrder(order))
                {
                    // A failed cancellation is caught and reported as a note and warning so the
                    // rest of the update and the final save still run.
                    try
                    {
                        await _orderProcessingService.CancelOrderAsync(order, notifyCustomer: true);
                        await AddOrderNoteAsync(order.Id, "Order was cancelled because CDON was not able to fulfill it.");
                        await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Information,
                            $"CDON order {record.CdonOrderId} ({order.CustomOrderNumber}) was not fulfilled and was cancelled in nopCommerce.", orderId: order.Id, cdonOrderId: record.CdonOrderId);
                    }
                    catch (Exception exception)
                    {
                        await AddOrderNoteAsync(order.Id, "CDON reports that the order won't be fulfilled, but cancelling the order failed: " + exception.Message);
                        await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Warning,
                            $"CDON order {record.CdonOrderId} ({order.CustomOrderNumber}) was not fulfilled, but cancelling the order failed: {exception.Message}",
                            exception.ToString(), orderId: order.Id, cdonOrderId: record.CdonOrderId);
                    }
                }
                else
                {
                    await AddOrderNoteAsync(order.Id, "CDON reports that the order won't be fulfilled, but it is no longer possible to cancel it. Review the order manually.");
                    await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Warning,
                        $"CDON order {record.CdonOrderId} ({order.CustomOrderNumber}) was not fulfilled, but the order is no longer cancellable.", orderId: order.Id, cdonOrderId: record.CdonOrderId);
                }
            }
        }
        else if (string.Equals(state, CdonDefaults.OrderStateFulfilled, StringComparison.InvariantCultureIgnoreCase))
        {
            // Cancelled orders are left untouched; only their registry record is updated below.
            if (order.OrderStatus != Nop.Core.Domain.Orders.OrderStatus.Cancelled)
            {
                switch (order.ShippingStatus)
                {
                    // Orders already shipped or delivered keep their status; any other shipping
                    // status is set to Shipped with the order marked Complete directly on the
                    // entity.
                    case Nop.Core.Domain.Shipping.ShippingStatus.Shipped:
                    case Nop.Core.Domain.Shipping.ShippingStatus.Delivered:
                        break;
                    default:
                        order.ShippingStatus = Nop.Core.Domain.Shipping.ShippingStatus.Shipped;
                        order.OrderStatus = Nop.Core.Domain.Orders.OrderStatus.Complete;
                        await _orderService.UpdateOrderAsync(order);
                        await AddOrderNoteAsync(order.Id, "Order was marked as delivered because CDON reports it as fulfilled.");
                        break;
                }
            }

            // A record whose shipment was already Sent keeps its status, fulfilment time and
            // tracking text.
            if (record.ShipmentStatus != CdonShipmentStatus.Sent)
            {
                record.ShipmentStatus = CdonShipmentStatus.NotRequired;
                // The fulfilment time prefers CDON's update time and falls back to the current
                // time.
                record.FulfilledOnUtc = updatedOnUtc ?? utcNow;

                // Remember any tracking code CDON reports.
                var trackingNumbers = (apiOrder.TrackingInformation ?? [])
                    .Where(item => !string.IsNullOrWhiteSpace(item.TrackingNumber))
                    .Select(item => item.TrackingNumber.Trim());
                // Tracking numbers are joined with ", " and cut to 400 characters; with no usable
                // numbers, an empty string is stored.
                record.TrackingSent = CommonHelper.EnsureMaximumLength(string.Join(", ", trackingNumbers), 400);
            }
        }

        await _cdonOrderService.UpdateAsync(record);

        // Logged only on a state change, showing the order statuses after the changes above.
        if (!string.Equals(previousState, state, StringComparison.InvariantCultureIgnoreCase))
            await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Information,
                $"CDON order {record.CdonOrderId}: {state}, order #{order.CustomOrderNumber}: {order.OrderStatus}, {order.PaymentStatus}, {order.ShippingStatus}", orderId: order.Id, cdonOrderId: record.CdonOrderId);
    }

    /// <summary>
    /// Refreshes the registry order that was not active in the last CDON list.
    /// </summary>
    protected virtual async Task<bool> ReconcileOrderAsync(CdonAccount account, CdonOrder record)
    {
        // The order is fetched individually because it was not found among the active orders in
        // the list.
        var response = await _cdonHttpClient.GetOrderAsync(account, record.CdonOrderId);
        if (response.IsRateLimited)
        {
            await LogRateLimitAsync(account, CdonLogType.OrderImport, response.RateLimitPolicy, response.FormatDetails());
            // True signals the caller to stop reconciling for this run.
            return true;
        }

        if (response.StatusCode == (int)System.Net.HttpStatusCode.NotFound)
        {
            var notFound = $"CDON order {record.CdonOrderId} was not found and could not be fetched.";
            // Comparing with the stored LastError makes the note and warning appear only on the
            // first not-found result; later runs only resave the record.
            var firstTime = !string.Equals(record.LastError, notFound, StringComparison.InvariantCultureIgnoreCase);
            record.ShipmentStatus = CdonShipmentStatus.NotRequired;
            record.LastError = notFound;
            await _cdonOrderService.UpdateAsync(record);

            if (firstTime)
            {
                await AddOrderNoteAsync(record.OrderId, notFound + " Review the order manually.");
                await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Warning, notFound, response.FormatDetails(),
                    orderId: record.OrderId, cdonOrderId: record.CdonOrderId);
            }

            return false;
        }

        // Other failures keep the record as it is, log an error each time, and let the batch
        // continue.
        if (!response.IsSuccess || response.Data == null)
        {
            await _cdonOrderService.UpdateAsync(record);
            await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Error,
                $"Retrieving CDON order {record.CdonOrderId} failed: {response.Error}", response.FormatDetails(), orderId: record.OrderId, cdonOrderId: record.CdonOrderId);
            return false;
        }

        await UpdateImportedOrderAsync(account, record, response.Data, seenInList: false);
        return false;
    }

    /// <summary>
    /// Reconciles a small batch of open orders that were not present in the latest CDON list.
    /// </summary>
    protected virtual async Task<bool> ReconcileOrdersAsync(CdonAccount account, DateTime runStartUtc)
    {
        // The batch size is capped by ReconcilePerRun; which records qualify relative to
        // runStartUtc is decided by the order service.
        var records = await _cdonOrderService.GetOrdersToReconcileAsync(account.Id, runStartUtc, CdonDefaults.ReconcilePerRun);
        foreach (var record in records)
        {
            try
            {
                // On rate limiting the loop stops at once, and the remaining records wait for a
                // later run.
                if (await ReconcileOrderAsync(account, record))
                    return true;
            }
            catch (Exception exception)
            {
                // An exception for one record is saved and logged so the following records are
                // still processed.
                await _cdonOrderService.UpdateAsync(record);
                await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Error,
                    $"Reconciling CDON order {record.CdonOrderId} failed: {exception.Message}",
                    exception.ToString(), orderId: record.OrderId, cdonOrderId: record.CdonOrderId);
            }
        }

        return false;
    }
}
