/*
 * Cancels the linked CDON marketplace order when a nopCommerce order is cancelled, and erases
 * address data of old CDON-imported orders. CancelOrderOnCdonAsync reads the plugin's CdonOrder
 * row for the order and checks its stored CDON state, shipment status and account. Only the
 * remaining case calls the CDON HTTP client. Each outcome leaves a private order note, and most
 * also write a CDON log entry. DeletePersonalDataAsync is a batch job driven by the PII retention
 * setting. It clears billing and shipping address data and stamps each processed row with
 * PiiDeletedOnUtc.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Shipping;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    /// <summary>
    /// The checks run in a fixed order: already not fulfilled, then packed or shipped, then no
    /// usable account, then accepted, then license. CDON is called only when every check passes.
    /// </summary>
    public virtual async Task CancelOrderOnCdonAsync(Nop.Core.Domain.Orders.Order order)
    {
        // Orders that were not imported from CDON have no row, so cancelling them does nothing
        // here.
        var record = await _cdonOrderService.GetByOrderIdAsync(order.Id);
        if (record == null)
            return;

        // NotFulfilled is also the state this method stores after a successful or already-done
        // cancel. A repeated cancellation only makes sure the shipment status is NotRequired, and
        // it saves the row only when that value changes.
        if (string.Equals(record.CdonState, CdonDefaults.OrderStateNotFulfilled, StringComparison.InvariantCultureIgnoreCase))
        {
            if (record.ShipmentStatus != CdonShipmentStatus.NotRequired)
            {
                record.ShipmentStatus = CdonShipmentStatus.NotRequired;
                await _cdonOrderService.UpdateAsync(record);
            }

            return;
        }

        // The account is loaded before the shipped check because the log entries below take it. It
        // may be null, and LogAsync is then passed null.
        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        // A sent shipment or a fulfilled state means CDON can no longer cancel the order. The row
        // is left unchanged, and only a note and a warning are written.
        if (record.ShipmentStatus == CdonShipmentStatus.Sent
            || string.Equals(record.CdonState, CdonDefaults.OrderStateFulfilled, StringComparison.InvariantCultureIgnoreCase))
        {
            await AddOrderNoteAsync(order.Id, $"CDON order {record.CdonOrderId} is already packed or shipped, the cancellation must be handled through CDON support.");
            await _logService.LogAsync(account, CdonLogType.Cancellation, CdonLogLevel.Warning,
                $"Order {order.CustomOrderNumber} is linked to CDON order {record.CdonOrderId}, which has already been packed or shipped, CDON was not asked to cancel it.",
                orderId: order.Id, cdonOrderId: record.CdonOrderId);
            return;
        }

        // From here on the row is marked as needing no shipment before CDON is asked. It stays
        // NotRequired even when the account is unusable, the order was accepted, the license check
        // fails or the CDON call fails.
        record.ShipmentStatus = CdonShipmentStatus.NotRequired;
        await _cdonOrderService.UpdateAsync(record);

        // A missing account, the account's CancelOnCdon flag switched off, or missing credentials
        // all end with the manual-cancel note. CDON is not called in any of these cases.
        if (account == null || !account.CancelOnCdon || !CdonAccountService.HasCredentials(account))
        {
            await AddOrderNoteAsync(order.Id, $"CDON order {record.CdonOrderId} was cancelled in nopCommerce, the marketplace order still needs to be cancelled manually on CDON.");
            await _logService.LogAsync(account, CdonLogType.Cancellation, CdonLogLevel.Warning,
                $"Order {order.CustomOrderNumber} was cancelled, but the linked CDON order {record.CdonOrderId} could not be cancelled automatically because no matching CDON account is available.",
                orderId: order.Id, cdonOrderId: record.CdonOrderId);
            return;
        }

        if (string.Equals(record.CdonState, CdonDefaults.OrderStateAccepted, StringComparison.InvariantCultureIgnoreCase))
        {
            await AddOrderNoteAsync(order.Id, $"CDON order {record.CdonOrderId} has been accepted, the cancellation must be handled through CDON support, because CDON cannot cancel an order any more.");
            await _logService.LogAsync(account, CdonLogType.Cancellation, CdonLogLevel.Warning,
                $"Order {order.CustomOrderNumber} is linked to CDON order {record.CdonOrderId}, which has been accepted, CDON was not asked to cancel it.",
                orderId: order.Id, cdonOrderId: record.CdonOrderId);
            return;
        }

        // CheckLicenseAsync returns null or empty when the plugin may run. Any other text blocks
        // the CDON call and goes into the order note.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await AddOrderNoteAsync(order.Id, $"The CDON order was not cancelled automatically: {licenseError}. CDON order: {record.CdonOrderId}.");
            return;
        }

        var response = await _cdonHttpClient.CancelOrderAsync(account, record.CdonOrderId);

        if (response.IsSuccess)
        {
            // Storing NotFulfilled makes a repeated call take the first early return. LastError is
            // cleared because the cancel succeeded.
            record.CdonState = CdonDefaults.OrderStateNotFulfilled;
            record.CancelledByPlugin = true;
            record.LastError = null;
            await _cdonOrderService.UpdateAsync(record);

            await AddOrderNoteAsync(order.Id, "The CDON order has been cancelled on CDON.");
            await _logService.LogAsync(account, CdonLogType.Cancellation, CdonLogLevel.Information,
                $"The CDON order {record.CdonOrderId} has been cancelled on CDON, because order {order.CustomOrderNumber} was cancelled in nopCommerce.",
                response.FormatDetails(), order.Id, cdonOrderId: record.CdonOrderId);
            return;
        }

        // A 403 whose error text contains AlreadyCancelledText is treated as done. The state is
        // synced, LastError is not touched, and no log entry is written.
        if (IsStateConflict(response.StatusCode, response.Error, CdonDefaults.AlreadyCancelledText))
        {
            record.CdonState = CdonDefaults.OrderStateNotFulfilled;
            await _cdonOrderService.UpdateAsync(record);

            await AddOrderNoteAsync(order.Id, "The CDON order had already been cancelled on CDON.");
            return;
        }

        // For an already accepted or already fulfilled conflict the message only reports the CDON
        // error. Every other failure adds that the order must be cancelled manually on CDON.
        var errorMessage = IsStateConflict(response.StatusCode, response.Error, CdonDefaults.AlreadyAcceptedText)
            || IsStateConflict(response.StatusCode, response.Error, CdonDefaults.AlreadyFulfilledText)
            ? $"It was not possible to cancel the CDON order: {response.Error}"
            : $"Cancelling the CDON order failed: {response.Error}. It has to be cancelled manually on CDON.";

        // LastError is capped at 4000 characters, the same limit SaveOrderRecordAsync uses.
        record.LastError = CommonHelper.EnsureMaximumLength(errorMessage, 4000);
        await _cdonOrderService.UpdateAsync(record);

        await AddOrderNoteAsync(order.Id, errorMessage);
        await _logService.LogAsync(account, CdonLogType.Cancellation, CdonLogLevel.Error,
            $"The CDON order {record.CdonOrderId} could not be cancelled: {errorMessage}",
            response.FormatDetails(), order.Id, cdonOrderId: record.CdonOrderId);
    }

    public virtual async Task DeletePersonalDataAsync()
    {
        var settings = await LoadSettingsAsync();
        // A retention of zero or less turns the cleanup off.
        if (settings.PiiRetentionDays <= 0)
            return;

        // The cutoff is now minus the retention days. For example, 30 days selects rows older than
        // 30 days from now, and at most PiiCleanupBatchSize rows are handled per call.
        var records = await _cdonOrderService.GetOrdersForPiiCleanupAsync(DateTime.UtcNow.AddDays(-settings.PiiRetentionDays), CdonDefaults.PiiCleanupBatchSize);
        if (!records.Any())
            return;

        foreach (var record in records)
        {
            // The nopCommerce order may no longer exist. Its addresses are then skipped, but the
            // row is still stamped below.
            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order != null)
            {
                await RemoveAddressPersonalDataAsync(order.BillingAddressId);
                await RemoveAddressPersonalDataAsync(order.ShippingAddressId);
            }

            // Each row is stamped whether or not its order was found.
            record.PiiDeletedOnUtc = DateTime.UtcNow;
            await _cdonOrderService.UpdateAsync(record);
        }

        // The count covers every processed row, including those without an order. The entry has no
        // account because the batch can span accounts.
        await _logService.LogAsync(null, CdonLogType.PiiAnonymization, CdonLogLevel.Information,
            $"Deleted the addresses of {records.Count} orders imported from CDON because the PII retention time of {settings.PiiRetentionDays} days has been reached.");
    }
}
