/*
 * Reports the store shipments of CDON-imported orders to CDON and records each outcome on the
 * CdonOrder record. QueueShipmentAsync reacts to a shipped store shipment by marking the record
 * Pending, or by noting a partial shipment. SendShipmentsAsync holds _shipmentLock, loads the due
 * records of each account and passes them one by one to FulfilOrderAsync. FulfilOrderAsync checks
 * whether a shipment is still needed, collects tracking numbers, calls the CDON fulfil endpoint
 * and maps the response to Sent, Abandoned, a failure or a reconciliation. Its tuple (true sent,
 * false failed, null skipped, plus a stop flag) drives the run counters.
 */
using System.Net;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using CdonShipmentStatus = MelveVo.Plugin.Marketplace.Cdon.Domain.CdonShipmentStatus;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    /// <summary>
    /// Success is null when nothing was sent, true when CDON holds the shipment and false on
    /// failure; force skips the shipped-status check and the wait-for-tracking rule. The third
    /// element is true on rate limiting and, in the already-cancelled branch, carries the
    /// ReconcileOrderAsync result.
    /// </summary>
    protected virtual async Task<(bool? Success, string Error, bool RateLimited)> FulfilOrderAsync(CdonAccount account, Domain.CdonOrder record, bool force)
    {
        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // NotRequired takes the record out of GetOrdersForShipmentAsync, which only selects
        // Pending, WaitingForShipment and Failed records.
        if (order is null ||
            order.Deleted ||
            order.OrderStatus == OrderStatus.Cancelled ||
            string.Equals(record.CdonState, CdonDefaults.OrderStateNotFulfilled, StringComparison.InvariantCultureIgnoreCase))
        {
            record.ShipmentStatus = CdonShipmentStatus.NotRequired;
            await _cdonOrderService.UpdateAsync(record);
            return (null, null, false);
        }
        // Unless forced, only Shipped or Delivered orders go out; any other status, such as
        // PartiallyShipped, leaves the record WaitingForShipment, so a later run selects it again.
        if (!force && order.ShippingStatus != ShippingStatus.Shipped && order.ShippingStatus != ShippingStatus.Delivered)
        {
            record.ShipmentStatus = CdonShipmentStatus.WaitingForShipment;
            await _cdonOrderService.UpdateAsync(record);
            return (null, null, false);
        }
        var carrier = ResolveCarrier(account, order, record);
        var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
        // Only shipped shipments with a non-blank number count, trimmed and de-duplicated
        // case-insensitively in shipment Id order: "AB1 ", "ab1" and "CD2" give AB1 and CD2, each
        // paired with the same resolved carrier.
        var tracking = shipments
            .Where(shipment => shipment.ShippedDateUtc.HasValue && !string.IsNullOrWhiteSpace(shipment.TrackingNumber))
            .OrderBy(shipment => shipment.Id)
            .Select(shipment => shipment.TrackingNumber.Trim())
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .Select(number => new TrackingInformation { CarrierName = carrier, TrackingNumber = number })
            .ToList();

        if (!tracking.Any() && account.WaitForTrackingNumber && !force)
        {
            var waiting = "Waiting for a tracking number before sending the shipment to CDON.";
            // The warning is written only when LastError does not already hold the waiting text,
            // so repeated runs log it once per waiting spell.
            if (!string.Equals(record.LastError, waiting, StringComparison.InvariantCultureIgnoreCase))
                await _logService.LogAsync(account, CdonLogType.Shipment, CdonLogLevel.Warning, "Order " + order.CustomOrderNumber + " has no tracking number yet; waiting before sending the shipment to CDON.", orderId: order.Id, cdonOrderId: record.CdonOrderId);
            record.ShipmentStatus = CdonShipmentStatus.WaitingForShipment;
            record.LastError = waiting;
            await _cdonOrderService.UpdateAsync(record);
            return (null, null, false);
        }

        // An empty list becomes null, so a shipment without tracking is sent with no
        // TrackingInformation.
        var request = new FulfillRequest { TrackingInformation = tracking.Any() ? tracking : null };
        var response = await _cdonHttpClient.FulfillOrderAsync(account, record.CdonOrderId, request);
        var details = response.FormatDetails();
        // The record is left unchanged and stays due; the true flag makes SendShipmentsAsync stop
        // this account's batch.
        if (response.IsRateLimited)
        {
            var error = await LogRateLimitAsync(account, CdonLogType.Shipment, response.RateLimitPolicy, details);
            return (false, error, true);
        }

        // Each entry reads "carrier: number", or just the number when the carrier name is empty.
        var trackingText = string.Join(", ", tracking.Select(item => string.IsNullOrEmpty(item.CarrierName) ? item.TrackingNumber : item.CarrierName + ": " + item.TrackingNumber));

        // A conflict saying the order is already fulfilled counts as success, so a repeated send
        // still ends in Sent with attempts and errors reset.
        if (response.IsSuccess || IsStateConflict(response.StatusCode, response.Error, CdonDefaults.AlreadyFulfilledText))
        {
            record.ShipmentStatus = CdonShipmentStatus.Sent;
            record.CdonState = CdonDefaults.OrderStateFulfilled;
            record.FulfilledOnUtc = DateTime.UtcNow;
            // Only the numbers are stored, capped at 400 characters.
            record.TrackingSent = CommonHelper.EnsureMaximumLength(string.Join(", ", tracking.Select(item => item.TrackingNumber)), 400);
            record.ShipmentAttempts = 0;
            record.NextShipmentAttemptOnUtc = null;
            record.LastError = null;
            await _cdonOrderService.UpdateAsync(record);

            var message = response.IsSuccess
                ? "Shipment sent to CDON" + (tracking.Any() ? " (tracking: " + trackingText + ")" : " without tracking") + "."
                : "The shipment was already recorded at CDON.";
            await AddOrderNoteAsync(order.Id, message);
            await _logService.LogAsync(account, CdonLogType.Shipment, CdonLogLevel.Information,
                $"{record.CdonOrderId} {order.CustomOrderNumber} shipment sent to CDON{(tracking.Any() ? ", tracking: " + trackingText : string.Empty)}",
                details: details,
                orderId: order.Id,
                cdonOrderId: record.CdonOrderId);
            return (true, null, false);
        }

        // A cancelled order is logged and reconciled with CDON; a true reconcile result halts the
        // caller's batch just like a rate limit.
        if (IsStateConflict(response.StatusCode, response.Error, CdonDefaults.AlreadyCancelledText))
        {
            await _logService.LogAsync(account, CdonLogType.Shipment, CdonLogLevel.Warning, $"{record.CdonOrderId} {response.Error}", details, order.Id, cdonOrderId: record.CdonOrderId);
            var reconciled = await ReconcileOrderAsync(account, record);
            return (false, response.Error, reconciled);
        }

        // A passed deadline or a 404 is final: Abandoned with no next attempt, so the shipment
        // query never selects the record again.
        if (IsStateConflict(response.StatusCode, response.Error, CdonDefaults.PastDeadlineText) || response.StatusCode == (int)HttpStatusCode.NotFound)
        {
            var message = response.StatusCode == (int)HttpStatusCode.NotFound ? $"Order not found at CDON: {response.Error}" : "The fulfilment deadline at CDON has passed; the shipment can no longer be sent";
            record.ShipmentStatus = CdonShipmentStatus.Abandoned;
            record.NextShipmentAttemptOnUtc = null;
            record.LastError = CommonHelper.EnsureMaximumLength(message, 4000);
            await _cdonOrderService.UpdateAsync(record);
            await AddOrderNoteAsync(order.Id, message + ".");
            await _logService.LogAsync(account, CdonLogType.Shipment, CdonLogLevel.Error, $"{record.CdonOrderId} {message}", details, order.Id, cdonOrderId: record.CdonOrderId);
            return (false, message, false);
        }

        // Any other error goes to FailShipmentAsync with the API error text and is logged as a
        // warning.
        await FailShipmentAsync(record, response.Error);
        await _logService.LogAsync(account, CdonLogType.Shipment, CdonLogLevel.Warning, $"{record.CdonOrderId} {order.CustomOrderNumber}: {response.Error}", details, order.Id, cdonOrderId: record.CdonOrderId);
        return (false, response.Error, false);
    }

    /// <summary>
    /// Returns without change for unshipped shipments, orders with no CDON record, records in None
    /// or Sent, accounts without UploadShipments, and missing store orders.
    /// </summary>
    public virtual async Task QueueShipmentAsync(Shipment shipment)
    {
        if (shipment?.ShippedDateUtc is null) return;
        var record = await _cdonOrderService.GetByOrderIdAsync(shipment.OrderId);
        if (record is null || record.ShipmentStatus is CdonShipmentStatus.None or CdonShipmentStatus.Sent) return;
        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        if (account?.UploadShipments != true) return;
        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        if (order is null) return;

        // Attempts and the next attempt time are reset, so the next SendShipmentsAsync run picks
        // the record up at once.
        if (order.ShippingStatus == ShippingStatus.Shipped || order.ShippingStatus == ShippingStatus.Delivered)
        {
            record.ShipmentStatus = CdonShipmentStatus.Pending;
            record.ShipmentAttempts = 0;
            record.NextShipmentAttemptOnUtc = null;
            await _cdonOrderService.UpdateAsync(record);
        }
        else if (order.ShippingStatus == ShippingStatus.PartiallyShipped)
        {
            // The shipment status is left as it is; the LastError comparison adds the order note
            // only once, not on every further partial shipment.
            var partial = "The order is only partially shipped; waiting for all items before sending the shipment to CDON.";
            if (!string.Equals(record.LastError, partial, StringComparison.InvariantCultureIgnoreCase))
            {
                record.LastError = partial;
                await _cdonOrderService.UpdateAsync(record);
                await AddOrderNoteAsync(order.Id, partial + " The shipment tracking has been recorded.");
            }
        }
    }

    /// <summary>
    /// With waitForRun the lock is awaited up to ManualRunWait; otherwise a running shipment run
    /// makes this call return IsBusy at once. A license error returns before any account is
    /// touched.
    /// </summary>
    public virtual async Task<CdonRunResult> SendShipmentsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new CdonRunResult();
        if (!await _shipmentLock.WaitAsync(waitForRun ? CdonDefaults.ManualRunWait : TimeSpan.Zero)) { result.IsBusy = true; return result; }
        try
        {
            var license = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(license)) { result.Errors.Add(license); return result; }
            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadShipments);
            foreach (var account in accounts)
            {
                try
                {
                    // Each account handles at most ShipmentBatchSize due records per run.
                    var records = await _cdonOrderService.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow, CdonDefaults.ShipmentBatchSize);
                    foreach (var record in records)
                    {
                        result.Processed++;
                        try
                        {
                            // Scheduled runs never force, so the shipped-status and tracking rules
                            // apply.
                            var (success, error, rateLimited) = await FulfilOrderAsync(account, record, false);
                            if (success is true) result.Succeeded++;
                            else if (success is false) result.Failed++;
                            else result.Skipped++;
                            // break ends only this account's records; the next account is still
                            // processed.
                            if (rateLimited) { result.Errors.Add(error); break; }
                        }
                        catch (Exception ex)
                        {
                            // A thrown exception counts as a failure for this record only, and the
                            // batch carries on.
                            result.Failed++;
                            await FailShipmentAsync(record, ex.Message);
                            await _logService.LogAsync(account, CdonLogType.Shipment, CdonLogLevel.Error, "Sending the shipment for CDON order " + record.CdonOrderId + " failed: " + ex.Message, ex.ToString(), orderId: record.OrderId, cdonOrderId: record.CdonOrderId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An account-level error is collected and logged, and the loop moves on to the
                    // next account.
                    result.Errors.Add(account.Name + ": " + ex.Message);
                    await _logService.LogAsync(account, CdonLogType.Shipment, CdonLogLevel.Error, "Shipment run for account " + account.Name + " failed: " + ex.Message, ex.ToString());
                }
            }
        }
        finally { _shipmentLock.Release(); }
        return result;
    }
}
