/*
 * Accepts one imported CDON order through the API and records the outcome on the CDON order record
 * and the store order. A rate limit tells the caller to stop, and a success or an already-accepted
 * conflict marks the record accepted. Fulfilled, cancelled or past-deadline conflicts start a
 * reconciliation. Any other error counts one attempt toward the configured ceiling.
 */
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    private async Task<(string Error, bool Stop)> AcceptOrderAsync(CdonAccount account, CdonOrder record)
    {
        var response = await _cdonHttpClient.AcceptOrderAsync(account, record.CdonOrderId);

        // When rate limited, the record is left as it is and the second value is true, so callers
        // stop sending.
        if (response.IsRateLimited)
            return (await LogRateLimitAsync(account, CdonLogType.Cancellation, response.RateLimitPolicy, response.FormatDetails()), true);

        // An already-accepted conflict is handled like a success, so a repeated accept leaves the
        // record in the same state.
        if (response.IsSuccess || IsStateConflict(response.StatusCode, response.Error, CdonDefaults.AlreadyAcceptedText))
        {
            record.AcceptedOnUtc = DateTime.UtcNow;
            record.CdonState = CdonDefaults.OrderStateAccepted;
            record.LastError = null;
            await _cdonOrderService.UpdateAsync(record);

            await AddOrderNoteAsync(record.OrderId, "Order accepted on CDON.");

            await _logService.LogAsync(account, CdonLogType.Cancellation, CdonLogLevel.Success,
                $"CDON order {record.CdonOrderId} accepted.",
                response.FormatDetails(), orderId: record.OrderId, cdonOrderId: record.CdonOrderId);

            return (null, false);
        }

        if (IsStateConflict(response.StatusCode, response.Error, CdonDefaults.AlreadyFulfilledText)
            || IsStateConflict(response.StatusCode, response.Error, CdonDefaults.AlreadyCancelledText)
            || IsStateConflict(response.StatusCode, response.Error, CdonDefaults.PastDeadlineText))
        {
            await _logService.LogAsync(account, CdonLogType.Cancellation, CdonLogLevel.Warning,
                $"CDON order {record.CdonOrderId} could not be accepted, its state has changed: {response.Error}",
                response.FormatDetails(), orderId: record.OrderId, cdonOrderId: record.CdonOrderId);

            // No attempt is counted here; the second value returned is the result of
            // ReconcileOrderAsync, and callers treat a true value as a reason to stop.
            var reconciled = await ReconcileOrderAsync(account, record);
            return (response.Error, reconciled);
        }

        var settings = await LoadSettingsAsync();
        // A ceiling of zero or below becomes one; with MaxAttempts 3, the third failure raises
        // AcceptAttempts to 3 and adds the order note below.
        var maxAttempts = Math.Max(1, settings.MaxAttempts);

        record.AcceptAttempts++;
        // The error text is cut to 4000 characters before it is stored.
        record.LastError = CommonHelper.EnsureMaximumLength($"Accept failed: {response.Error}", 4000);
        await _cdonOrderService.UpdateAsync(record);

        await _logService.LogAsync(account, CdonLogType.Cancellation, CdonLogLevel.Error,
            $"Failed to accept order {record.CdonOrderId} (attempt {record.AcceptAttempts} of {maxAttempts}): {response.Error}",
            response.FormatDetails(), orderId: record.OrderId, cdonOrderId: record.CdonOrderId);

        if (record.AcceptAttempts >= maxAttempts)
            await AddOrderNoteAsync(record.OrderId, $"CDON order could not be accepted automatically after {record.AcceptAttempts} attempts ({response.Error}). This may require action in the CDON Seller Portal.");

        return (response.Error, false);
    }
}
