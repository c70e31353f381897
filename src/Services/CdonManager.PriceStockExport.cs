/*
 * Walks an account's articles and computes current prices and stock for each. Only values that
 * differ from what was last sent are queued. The queue is flushed to SendPriceStockBatchAsync
 * whenever the next article would exceed CdonDefaults.BulkBatchSize actions, and a rate-limited
 * flush ends the run. Articles come either from the supplied list in one pass or from the article
 * service in pages that start after the highest id seen so far. Counters and notes are local to
 * one call and are logged at the end.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    /// <summary>
    /// Uploads the changed prices and stock of the articles
    /// </summary>
    public async Task ExportDataAsync(CdonAccount account, CdonRunResult result,
        IList<CdonArticle> articles = null, int maxUpdates = int.MaxValue, bool force = false)
    {
        // The virtual customer is fetched only when prices are uploaded. If fetching fails,
        // payloadError turns off price generation for the rest of the call, while stock still
        // uploads.
        Customer virtualCustomer = null;
        string payloadError = null;

        if (account.UploadPrices)
        {
            try
            {
                virtualCustomer = await GetOrCreateCustomerAsync(account.VirtualCustomerEmail, account.StoreId);
            }
            catch (NopException ex)
            {
                payloadError = ex.Message + StringTable.Get("", 61956);
            }
        }

        // queued counts articles rather than actions, and it is what maxUpdates limits.
        var queued = 0;
        var prices = 0;
        var stock = 0;
        var toRetry = new List<string>();
        var batch = new List<PriceStockUpdate>();
        var actions = 0;
        var stop = false;

        // Sends the current batch and resets it. The batch is cleared even after a rate-limited
        // send, and stop then ends both loops.
        async Task FlushAsync()
        {
            if (!batch.Any())
                return;

            var sent = await SendPriceStockBatchAsync(account, batch, result);
            prices += sent.Prices;
            stock += sent.Stock;
            stop = sent.RateLimited;

            batch.Clear();
            actions = 0;
        }

        var lastId = 0;
        while (queued < maxUpdates && !stop)
        {
            // A supplied list is used as the only page; the break at the end of the loop body
            // keeps it from being processed twice.
            var page = articles ?? await _articleService.GetPriceStockArticlesAsync(account.Id, lastId, CdonDefaults.PriceStockPageSize);
            if (!page.Any())
                break;

            // The highest id on this page becomes the starting point passed for the next page
            // request.
            lastId = page.Max(article => article.Id);

            //preloaded products and combinations for this page, so we don't hit DB per each article
            var products = (await _productService.GetProductsByIdsAsync(page.Select(article => article.ProductId).Distinct().ToArray()))
                .ToDictionary(product => product.Id);
            // A CombinationId of 0 marks a plain product; such ids are not loaded, so the lookup
            // below returns null for them.
            var combinationIds = page.Where(article => article.CombinationId > 0).Select(article => article.CombinationId).Distinct().ToArray();
            var combinations = combinationIds.Any()
                ? (await _productAttributeCombinationRepository.Table.Where(combination => combinationIds.Contains(combination.Id)).ToListAsync())
                    .ToDictionary(combination => combination.Id)
                : new Dictionary<int, ProductAttributeCombination>();

            foreach (var article in page)
            {
                if (queued >= maxUpdates || stop)
                    break;

                try
                {
                    var product = products.GetValueOrDefault(article.ProductId);
                    var combination = combinations.GetValueOrDefault(article.CombinationId);

                    IList<ArticlePrice> articlePrices = null;
                    // Prices are skipped when the product was not loaded or a payload error is
                    // already recorded. A price error that starts with a particular prefix becomes
                    // payloadError and stops price generation for all later articles; any other
                    // price error only adds the article to the retry list.
                    if (account.UploadPrices && product != null && payloadError == null)
                    {
                        (articlePrices, var priceError) = await _articleBuilder.GetPricesAsync(account, product, combination, virtualCustomer);

                        //in case the payload failed because of missing mandatory data, stop the whole run
                        if (articlePrices == null && priceError?.StartsWith(StringTable.Get("", 61961), StringComparison.InvariantCultureIgnoreCase) == true)
                            payloadError = priceError + StringTable.Get("", 57523);
                        else if (articlePrices == null)
                            toRetry.Add(article.Sku + StringTable.Get("", 63488) + priceError);
                    }

                    // Stock is requested even when the product was not found; the result then
                    // depends on GetStockAsync.
                    int? articleStock = null;
                    if (account.UploadStock)
                        articleStock = await _articleBuilder.GetStockAsync(account, product, combination, article.CombinationId > 0);

                    var formattedPrices = CdonArticleBuilder.FormatPrices(articlePrices);
                    // A value counts as changed when it was generated and either force is set or
                    // it differs from the stored value. Prices are compared as formatted strings
                    // ignoring case, and a null LastStock differs from any stock.
                    var priceChanged = articlePrices != null && (force || !string.Equals(article.LastPrices, formattedPrices, StringComparison.InvariantCultureIgnoreCase));
                    var stockChanged = articleStock.HasValue && (force || article.LastStock != articleStock);

                    //push the data only when it was generated and has changed
                    if (priceChanged || stockChanged)
                    {
                        // Weight is the number of actions the article adds, 1 or 2. If
                        // BulkBatchSize were 100 with 99 actions queued, an article of weight 2
                        // would flush the batch first.
                        var weight = (priceChanged ? 1 : 0) + (stockChanged ? 1 : 0);

                        //flush not to exceed the batch size (2 actions per article at most)
                        if (actions + weight > CdonDefaults.BulkBatchSize)
                            await FlushAsync();

                        // After a rate-limited flush the article is not queued, and its stored
                        // values stay as they were.
                        if (stop)
                            break;

                        result.Processed++;
                        queued++;
                        batch.Add(new PriceStockUpdate
                        {
                            Article = article,
                            Prices = priceChanged ? articlePrices : null,
                            Stock = stockChanged ? articleStock : null
                        });
                        actions += weight;
                    }
                }
                catch (Exception exception)
                {
                    // An exception for one article is counted and logged, and the loop moves on to
                    // the next article.
                    result.Failed++;
                    await _logService.LogAsync(account, CdonLogType.PriceStock, CdonLogLevel.Error,
                        StringTable.Get("", 59252) + article.Sku + StringTable.Get("", 61400) + exception.Message,
                        exception.ToString(), 0, article.ProductId, article.Sku);
                }
            }

            if (articles != null)
                break;
        }

        //send what is left in the batch
        if (!stop)
            await FlushAsync();

        // When stop is set, the rate-limited flush has already emptied the batch. The payload
        // error and the retry list are each logged once per call; the retry details list at most
        // 500 entries, while the message carries the full count.
        if (!string.IsNullOrEmpty(payloadError))
            await _logService.LogAsync(account, CdonLogType.PriceStock, CdonLogLevel.Warning, payloadError);

        if (toRetry.Any())
            await _logService.LogAsync(account, CdonLogType.PriceStock, CdonLogLevel.Warning,
                toRetry.Count + StringTable.Get("", 62478), string.Join(Environment.NewLine, toRetry.Take(500)));

        // A success entry is written only when at least one price or stock action was accepted.
        if (prices > 0 || stock > 0)
            await _logService.LogAsync(account, CdonLogType.PriceStock, CdonLogLevel.Success,
                string.Format(CultureInfo.InvariantCulture, StringTable.Get("", 59368), prices, stock));
    }
}
