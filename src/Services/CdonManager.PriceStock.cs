/*
 * Sends price and stock changes to CDON in bulk batches and records the outcome on each stored
 * article. It also retries or abandons failed shipment submissions. The scheduled and admin sync
 * entry points both check the license and acquire _priceStockLock before exporting, and report
 * IsBusy when the lock cannot be taken in time. They then hand each account to ExportDataAsync,
 * which builds the batches and calls SendPriceStockBatchAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    #region Methods

    /// <summary>
    /// Returns the number of accepted price and stock actions and whether CDON rate-limited the
    /// call; ExportDataAsync stops its run on that flag.
    /// </summary>
    protected virtual async Task<(int Prices, int Stock, bool RateLimited)> SendPriceStockBatchAsync(
        CdonAccount account,
        IList<PriceStockUpdate> updates,
        CdonRunResult result)
    {
        var request = new UpdateArticleRequest();
        foreach (var update in updates)
        {
            // Each update yields at most two actions, one per changed value, and both are keyed by
            // the article SKU.
            if (update.Prices != null)
                request.Actions.Add(new ArticleAction
                {
                    Sku = update.Article.Sku,
                    Action = CdonDefaults.ActionUpdatePrice,
                    Body = new UpdatePriceBody { Price = update.Prices.ToList() }
                });

            if (update.Stock.HasValue)
                request.Actions.Add(new ArticleAction
                {
                    Sku = update.Article.Sku,
                    Action = CdonDefaults.ActionUpdateQuantity,
                    Body = new UpdateQuantityBody { Quantity = update.Stock.Value }
                });
        }

        var response = await _cdonHttpClient.UpdateArticlesAsync(account, request);
        var details = response.FormatDetails();
        if (!response.IsSuccess || response.Data == null)
        {
            // A rate-limited batch is not counted as failed and no article is touched, so every
            // article keeps its stored last values.
            if (response.IsRateLimited)
            {
                result.Errors.Add(await LogRateLimitAsync(account, CdonLogType.PriceStock, response.RateLimitPolicy, details));
                return (0, 0, true);
            }

            // Any other failed or empty response marks every row in the batch as failed and leaves
            // the articles unchanged.
            result.Failed += updates.Count;
            await _logService.LogAsync(account, CdonLogType.PriceStock, CdonLogLevel.Error,
                $"CDON price/stock batch with {updates.Count} row(s) could not be updated. {response.Error}", details);
            return (0, 0, false);
        }

        var prices = 0;
        var stock = 0;
        // Failed items are matched to updates by SKU and then by action, so one article can have
        // its price accepted and its stock rejected.
        var failed = response.Data.Failed ?? new List<BulkFailedItem>();
        foreach (var update in updates)
        {
            var rejected = failed.Where(item => item.Sku == update.Article.Sku).ToList();
            // Storing the sent value as LastPrices or LastStock is what lets ExportDataAsync skip
            // unchanged values on the next run.
            if (update.Prices != null && !rejected.Any(item => item.Action == CdonDefaults.ActionUpdatePrice))
            {
                update.Article.LastPrices = CdonArticleBuilder.FormatPrices(update.Prices);
                prices++;
            }

            if (update.Stock.HasValue && !rejected.Any(item => item.Action == CdonDefaults.ActionUpdateQuantity))
            {
                update.Article.LastStock = update.Stock;
                stock++;
            }

            // Only articles with no rejected action are saved here and counted as succeeded.
            if (!rejected.Any())
            {
                await _articleService.UpdateArticleAsync(update.Article);
                result.Succeeded++;
                continue;
            }

            result.Failed++;
            // Each rejected action's errors are paired with that action's name, producing a
            // summary of the form "action: errors; action: errors".
            var errors = rejected.SelectMany(entry => (entry.Errors ?? new List<BulkError>()).Select(error => (entry.Action, error))).ToList();
            var summary = string.Join("; ", errors.Select(error => $"{error.Action}: {FormatBulkErrors([error.error])}"));
            // When any error message contains CdonDefaults.ArticleNotFoundText, the CDON article
            // id and data hash are cleared and the article returns to Pending.
            if (errors.Any(error => error.error.Message?.Contains(CdonDefaults.ArticleNotFoundText, StringComparison.InvariantCultureIgnoreCase) ?? false))
            {
                update.Article.ArticleId = null;
                update.Article.Status = CdonArticleStatus.Pending;
                update.Article.DataHash = null;
            }

            // After any rejection both stored values are cleared, even an accepted one, so the
            // next export sees both as changed. The price and stock counters were already
            // incremented above for the accepted action.
            update.Article.LastPrices = null;
            update.Article.LastStock = null;
            // The stored error text is capped at 4000 characters.
            update.Article.LastError = CommonHelper.EnsureMaximumLength($"Price/stock sync rejected by CDON: {summary}", 4000);
            update.Article.LastReasons = SerializeReasons(rejected);
            await _articleService.UpdateArticleAsync(update.Article);
            await _logService.LogAsync(account, CdonLogType.PriceStock, CdonLogLevel.Error,
                $"CDON rejected price or stock update for '{update.Article.Sku}'. {summary}", details, productId: update.Article.ProductId, sku: update.Article.Sku);
        }

        return (prices, stock, false);
    }

    /// <summary>
    /// accountId narrows the run to one account; only accounts from GetActiveAccountsAsync that
    /// upload prices or stock are processed.
    /// </summary>
    public virtual async Task<CdonRunResult> SyncPriceStockAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new CdonRunResult();
        // Without waitForRun a zero timeout is used, so a call that overlaps a running sync
        // returns at once with IsBusy set.
        if (!await _priceStockLock.WaitAsync(waitForRun ? CdonDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            // Settings are read once per run. PriceStockPerRun is clamped to at least 1, so a zero
            // setting still lets each account send one update.
            var settings = await LoadSettingsAsync();
            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadPrices || account.UploadStock);
            foreach (var account in accounts)
            {
                // A failure in one account is recorded and logged, and the loop continues with the
                // next account.
                try
                {
                    await ExportDataAsync(account, result, null, Math.Max(1, settings.PriceStockPerRun), false);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, CdonLogType.PriceStock, CdonLogLevel.Error,
                        $"Price/stock synchronization for '{account.Name}' failed. {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            // Released in finally, so neither an early return nor an exception leaves the lock
            // held.
            _priceStockLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Pushes the selected articles with force set, ignoring their stored last values.
    /// </summary>
    public virtual async Task<CdonRunResult> SyncPriceStockNowAsync(IList<int> articleIds)
    {
        var result = new CdonRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var recordsByIds = await _articleService.GetArticlesByIdsAsync(articleIds);
        // Only articles that already have a CDON article id and are not Removed are kept, up to
        // MaxRowsPerAdminRequest of them.
        var articles = recordsByIds
            .Where(article => !string.IsNullOrEmpty(article.ArticleId) && article.Status != CdonArticleStatus.Removed)
            .Take(CdonDefaults.MaxRowsPerAdminRequest)
            .ToList();
        // Skipped is requested ids minus kept articles: for 10 ids where 3 lack an article id,
        // Skipped is 3.
        result.Skipped = articleIds.Count - articles.Count;

        // The license check and the filtering run before the lock is taken, so a busy result still
        // carries the Skipped count.
        if (!await _priceStockLock.WaitAsync(CdonDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            foreach (var (account, groupedArticles) in await GroupByAccountAsync(articles))
            {
                if (!account.UploadPrices && !account.UploadStock)
                {
                    result.Errors.Add($"{account.Name}: Prices & Stock uploads are disabled for this CDON account.");
                    continue;
                }

                // The limit equals the group size, so every selected article is considered.
                // Exceptions are not caught per account here; they propagate once the lock is
                // released.
                await ExportDataAsync(account, result, groupedArticles, groupedArticles.Count, true);
            }
        }
        finally
        {
            _priceStockLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Increments the attempt count and then either schedules a retry or abandons the shipment once
    /// the limit is reached.
    /// </summary>
    protected virtual async Task FailShipmentAsync(CdonOrder record, string error)
    {
        var settings = await LoadSettingsAsync();
        record.ShipmentAttempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        // With MaxAttempts 3, attempts 1 and 2 become Failed with a delay from GetRetryDelay, and
        // attempt 3 becomes Abandoned with an order note asking for manual submission. A
        // MaxAttempts of 0 or less acts as 1.
        if (record.ShipmentAttempts >= Math.Max(1, settings.MaxAttempts))
        {
            record.ShipmentStatus = CdonShipmentStatus.Abandoned;
            record.NextShipmentAttemptOnUtc = null;
            await AddOrderNoteAsync(record.OrderId, $"CDON shipment could not be submitted after {record.ShipmentAttempts} attempt(s). Last error: {error}. " + "Please submit the shipment to CDON manually.");
        }
        else
        {
            record.ShipmentStatus = CdonShipmentStatus.Failed;
            record.NextShipmentAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(record.ShipmentAttempts));
        }

        // The record is saved in both branches.
        await _cdonOrderService.UpdateAsync(record);
    }

    #endregion
}
