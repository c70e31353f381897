/*
 * Runs the CDON order import. For each active importing account, it pages through created CDON
 * orders, and accepted ones too when the account accepts orders, importing or refreshing each one.
 * It then accepts pending orders and reconciles earlier imports, and moves the account's sync
 * cursor only after an error-free run. ImportOrdersAsync serialises runs with the order sync lock
 * and checks the license. Order and account failures are counted in the shared CdonRunResult
 * instead of ending the run. RetryImportAsync and AcceptOrdersNowAsync serve manual actions on
 * selected records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Logging;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Infrastructure;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

/// <summary>
/// CDON marketplace service
/// </summary>
public partial class CdonManager
{
    #region Methods

    /// <summary>
    /// Import one listed CDON order
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <param name="apiOrder">Order list item</param>
    /// <param name="record">Existing CDON order record</param>
    /// <param name="result">Run outcome counters</param>
    /// <returns>True when the account failed this run</returns>
    protected virtual async Task<bool> ImportOrderAsync(
        CdonAccount account,
        CdonApiOrder apiOrder,
        CdonOrder record,
        CdonRunResult result)
    {
        // The trimmed id is kept outside the try so the catch block can reload the record by it.
        var cdonOrderId = apiOrder.Id.Trim();

        // Processed is counted before any branch, and each path below then adds exactly one of
        // Succeeded, Skipped or Failed.
        result.Processed++;

        try
        {
            // An order already imported and linked is only refreshed, so listing it again creates
            // no second store order.
            if (record is not null && record.ImportStatus == CdonOrderImportStatus.Imported && record.OrderId > 0)
            {
                await UpdateImportedOrderAsync(account, record, apiOrder, true);

                result.Succeeded++;
                return false;
            }

            // A skipped record only gets its last-seen time updated; it stays skipped unless
            // RetryImportAsync deletes it.
            if (record is not null && record.ImportStatus == CdonOrderImportStatus.Skipped)
            {
                record.LastSeenOnUtc = DateTime.UtcNow;
                await _cdonOrderService.UpdateAsync(record);

                result.Skipped++;
                return false;
            }

            // Orders whose CreatedAt cannot be parsed are not filtered by the account's start
            // date.
            var orderDate = ParseDate(apiOrder.CreatedAt);
            if (account.ImportOrdersFromUtc.HasValue
                && orderDate.HasValue
                && orderDate.Value < account.ImportOrdersFromUtc.Value)
            {
                // The order is stored as skipped with shipment not required, so later runs take
                // the skipped branch above.
                await SaveOrderRecordAsync(account, record, apiOrder, CdonOrderImportStatus.Skipped, 0,
                    CdonShipmentStatus.NotRequired,
                    $"Skipped: CDON order was created before the account import start date {account.ImportOrdersFromUtc.Value.ToString("u", CultureInfo.InvariantCulture)}.");

                result.Skipped++;
                return false;
            }

            //create the order from data embedded in the list response
            record = await ImportCdonOrderAsync(account, record, apiOrder);
            if (record.ImportStatus == CdonOrderImportStatus.Skipped)
            {
                await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Warning,
                    $"CDON order {record.CdonOrderId} could not be imported: {record.LastError}",
                    cdonOrderId: record.CdonOrderId);

                result.Skipped++;
                return false;
            }

            result.Succeeded++;

            return false;
        }
        catch (Exception exception)
        {
            result.Failed++;

            //a failure left over from an attempt that did create an order must keep pointing at that order
            var current = await _cdonOrderService.GetByCdonOrderIdAsync(cdonOrderId);
            // When an order exists, only the error text changes; the import status and order link
            // stay as they are.
            if (current?.OrderId > 0)
            {
                current.LastError = CommonHelper.EnsureMaximumLength($"Import failed: {exception.Message}", 4000);
                await _cdonOrderService.UpdateAsync(current);

                await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Error,
                    $"CDON order {cdonOrderId} failed: {exception.Message}", exception.ToString(),
                    current.OrderId, cdonOrderId: cdonOrderId);

                return true;
            }

            // With no order created, the record is saved as failed with order id 0, which
            // RetryImportAsync can later delete.
            await SaveOrderRecordAsync(account, current, apiOrder, CdonOrderImportStatus.Failed,
                0, CdonShipmentStatus.NotRequired, exception.Message);

            await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Error,
                $"CDON order {cdonOrderId} could not be imported: {exception.Message}", exception.ToString(),
                cdonOrderId: cdonOrderId);

            return true;
        }
    }

    /// <summary>
    /// Import all new orders for one account
    /// </summary>
    /// <param name="account">The account</param>
    /// <param name="result">Run outcome counters</param>
    protected virtual async Task ImportAccountOrdersAsync(CdonAccount account, CdonRunResult result)
    {
        // Captured before any request; it is the reference time for reconciliation and the value
        // stored as the new cursor.
        var runStartUtc = DateTime.UtcNow;
        var listFailed = false;
        var hadErrors = false;

        //accepted orders are fetched as well when the account accepts orders
        var states = account.AcceptOrders
            ? new[] { CdonDefaults.OrderStateCreated, CdonDefaults.OrderStateAccepted }
            : new[] { CdonDefaults.OrderStateCreated };

        foreach (var state in states)
        {
            // Each state is read for at most MaxOrderPagesPerRun pages.
            for (var page = 1; page <= CdonDefaults.MaxOrderPagesPerRun; page++)
            {
                var response = await _cdonHttpClient.GetOrdersAsync(account, state, page, CdonDefaults.OrdersPageSize);
                if (!response.IsSuccess)
                {
                    // A rate limit returns at once: no further states, accepts, reconciliation or
                    // cursor update.
                    if (response.IsRateLimited)
                    {
                        result.Errors.Add(await LogRateLimitAsync(account, CdonLogType.OrderImport,
                            response.RateLimitPolicy, response.FormatDetails()));

                        return;
                    }

                    // Any other list error ends paging for this state only, but it blocks both
                    // reconciliation and the cursor update.
                    listFailed = true;
                    hadErrors = true;
                    result.Errors.Add($"{account.Name}: {response.Error}");
                    await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Error,
                        $"Could not fetch {state} CDON orders: {response.Error}", response.FormatDetails());

                    break;
                }

                // Null data counts as an empty page and orders without an id are dropped; if
                // nothing is left, paging for this state stops.
                var apiOrders = (response.Data ?? []).Where(order => !string.IsNullOrWhiteSpace(order.Id)).ToList();
                if (!apiOrders.Any())
                    break;

                // Records for the whole page are loaded in one call and matched by trimmed id.
                var records = await _cdonOrderService.GetByCdonOrderIdsAsync(apiOrders.Select(order => order.Id).ToList());
                foreach (var apiOrder in apiOrders)
                {
                    records.TryGetValue(apiOrder.Id.Trim(), out var record);
                    // A record owned by another account is passed over without being counted.
                    if (record is not null && record.AccountId != account.Id)
                        continue;

                    if (await ImportOrderAsync(account, apiOrder, record, result))
                        hadErrors = true;
                }

                // The raw page size decides whether more pages follow: with a page size of 100,
                // 100 entries lead to the next page and 37 end paging.
                if ((response.Data?.Count ?? 0) < CdonDefaults.OrdersPageSize)
                    break;
            }
        }

        if (account.AcceptOrders)
        {
            var settings = await LoadSettingsAsync();

            // The repository gets the attempt ceiling, at least one, and the page size.
            foreach (var record in await _cdonOrderService.GetOrdersToAcceptAsync(account.Id,
                         Math.Max(1, settings.MaxAttempts), CdonDefaults.OrdersPageSize))
            {
                var (_, rateLimited) = await AcceptOrderAsync(account, record);

                // A true second value from AcceptOrderAsync ends the run here, so reconciliation
                // and the cursor update are skipped.
                if (rateLimited)
                    return;
            }
        }

        //re-checking already imported orders is wasted traffic when the import already failed
        if (!listFailed && await ReconcileOrdersAsync(account, runStartUtc))
            return;

        //only move the cursor forward when the whole period was collected without errors
        if (!hadErrors)
        {
            // For example, one failed order import sets hadErrors, so the cursor stays put and the
            // next run covers the same period again.
            account.LastOrdersSyncUtc = runStartUtc;
            await _accountService.UpdateAccountAsync(account);
        }
    }

    /// <summary>
    /// Import orders for all active CDON accounts
    /// </summary>
    /// <param name="accountId">Restrict the run to one account</param>
    /// <param name="waitForRun">Wait for a concurrent or scheduled run to finish instead of skipping</param>
    /// <returns>Operation result</returns>
    public virtual async Task<CdonRunResult> ImportOrdersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new CdonRunResult();

        // Scheduled runs do not wait and return busy at once if the lock is held; manual runs wait
        // up to ManualRunWait.
        if (!await _orderSyncLock.WaitAsync(waitForRun ? CdonDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;

            return result;
        }

        try
        {
            // The license is checked while the lock is held; a failure still releases it through
            // finally.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);

                return result;
            }

            // Only accounts that import orders are taken, narrowed to accountId when one is given.
            var accounts = await GetActiveAccountsAsync(accountId, account => account.ImportOrders);
            foreach (var account in accounts)
            {
                // An exception in one account is logged and recorded, and the next account is
                // still processed.
                try
                {
                    await ImportAccountOrdersAsync(account, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, CdonLogType.OrderImport, CdonLogLevel.Error,
                        $"CDON order import failed for account {account.Name}: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _orderSyncLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Discard failed records so that the next run imports those CDON orders again
    /// </summary>
    /// <param name="recordIds">CDON order record IDs</param>
    /// <returns>Discarded record count</returns>
    public virtual async Task<int> RetryImportAsync(IList<int> recordIds)
    {
        var queued = 0;

        foreach (var record in await _cdonOrderService.GetByIdsAsync(recordIds))
        {
            // Records linked to an order or marked imported are kept, so orders already created
            // are not imported again.
            if (record.OrderId > 0 || record.ImportStatus == CdonOrderImportStatus.Imported)
                continue;

            // Deleting the record means the next import finds no record for this CDON order and
            // imports it as new.
            await _cdonOrderService.DeleteAsync(record);
            queued++;
        }

        return queued;
    }

    /// <summary>
    /// Accept CDON orders now
    /// </summary>
    /// <param name="recordIds">CDON order record IDs</param>
    /// <returns>Operation result</returns>
    public virtual async Task<CdonRunResult> AcceptOrdersNowAsync(IList<int> recordIds)
    {
        var result = new CdonRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);

            return result;
        }

        // Only records linked to a store order whose CDON state is created, in any letter case,
        // are taken, capped at MaxRowsPerAdminRequest.
        var records = (await _cdonOrderService.GetByIdsAsync(recordIds))
            .Where(record => record.OrderId > 0 && string.Equals(record.CdonState, CdonDefaults.OrderStateCreated, StringComparison.InvariantCultureIgnoreCase))
            .Take(CdonDefaults.MaxRowsPerAdminRequest)
            .ToList();

        // Ids filtered out or beyond the cap count as skipped; more are added for records of
        // inactive accounts.
        result.Skipped = recordIds.Count - records.Count;

        var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);

        foreach (var record in records)
        {
            if (!accounts.TryGetValue(record.AccountId, out var account))
            {
                result.Skipped++;
                continue;
            }

            result.Processed++;
            // Resetting the counter makes the failure count, and the note threshold in
            // AcceptOrderAsync, start over.
            record.AcceptAttempts = 0;

            var (error, rateLimited) = await AcceptOrderAsync(account, record);

            // An empty error means the order was accepted, including the already-accepted case.
            if (string.IsNullOrEmpty(error))
            {
                result.Succeeded++;
            }
            else
            {
                result.Failed++;
                result.Errors.Add($"{record.CdonOrderId} - {error}");
            }

            //stop explicitly requested work as well; more accepts would only be rejected by CDON
            if (rateLimited)
                break;
        }

        return result;
    }

    #endregion
}
