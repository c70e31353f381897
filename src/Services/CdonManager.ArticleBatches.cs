/*
 * Turns catalog products into CDON article payloads and sends them to CDON in create and update
 * batches, then records each article's outcome. PrepareArticleAsync builds the content body, its
 * hash and, if asked, prices and stock. The two batch methods send those prepared articles, match
 * CDON's per-SKU replies, and save successes through SaveSubmittedArticleAsync. Both batch methods
 * add to the caller's CdonRunResult counters and errors. Both return a stop flag that is true only
 * when CDON rate-limits a call, in which case the remaining articles are left unprocessed.
 */
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core.Domain.Catalog;
using System.Text.Json;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

/// <summary>
/// Represents CDON manager
/// </summary>
public partial class CdonManager
{
    #region Methods

    /// <summary>
    /// Prepare one article in CDON's updateArticle shape
    /// </summary>
    /// <param name="account">account</param>
    /// <param name="store">store</param>
    /// <param name="article">Article</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination</param>
    /// <param name="customer">Customer</param>
    /// <param name="includePrices">Include prices</param>
    /// <param name="includeStock">Include stock</param>
    /// <returns> A task that represents the asynchronous operation</returns>
    protected virtual async Task<(PreparedArticle prepared, string error)> PrepareArticleAsync(CdonAccount account, Nop.Core.Domain.Stores.Store store,
        CdonArticle article, Product product, ProductAttributeCombination combination, Nop.Core.Domain.Customers.Customer customer,
        bool includePrices, bool includeStock)
    {
        // The effective category is resolved before the build, so the builder sees the category
        // chosen for this account and article.
        var context = new CdonArticleContext
        {
            Account = account,
            Store = store,
            Article = article,
            Product = product,
            Combination = combination,
            CategoryId = await _articleService.GetEffectiveCategoryAsync(account, product.Id, article)
        };

        // A null body means the content could not be built; the error is returned at once and no
        // prices or stock are fetched.
        var (body, error, warnings) = await _articleBuilder.BuildContentAsync(context);
        if (body == null)
            return (null, error);

        // The hash covers only the body, so price or stock changes alone do not alter the DataHash
        // saved later.
        var prepared = new PreparedArticle
        {
            Article = article,
            Body = body,
            Hash = CdonArticleBuilder.ComputeDataHash(body),
            Warnings = warnings
        };

        if (includePrices)
        {
            // Missing prices fail the whole article even though its body was built.
            var (prices, priceError) = await _articleBuilder.GetPricesAsync(account, product, combination, customer);
            if (prices == null)
                return (null, priceError);

            prepared.Prices = prices;
        }

        // Stock stays null when not requested; the create request then sends 0 and the update
        // request sends no quantity action. The last argument is true when the article maps to an
        // attribute combination.
        if (includeStock)
            prepared.Stock = await _articleBuilder.GetStockAsync(account, product, combination, article.CombinationId > 0);

        return (prepared, null);
    }

    /// <summary>
    /// Create a batch of articles
    /// </summary>
    /// <param name="account">account</param>
    /// <param name="batch">Articles</param>
    /// <param name="result">Run result</param>
    /// <returns> A task that represents the asynchronous operation</returns>
    protected virtual async Task<(bool stop, IList<PreparedArticle> linked)> CreateArticleBatchAsync(CdonAccount account, IList<PreparedArticle> batch, CdonRunResult result)
    {
        // Collects articles CDON reported as already existing that were then linked to the
        // existing CDON id; returned to the caller.
        var linked = new List<PreparedArticle>();

        // One create entry per article, in batch order; a null stock is sent as 0.
        var request = new Api.CreateArticleRequest
        {
            Articles = batch.Select(item => CdonArticleBuilder.BuildCreateArticle(item.Body, item.Article.Sku, item.Prices, item.Stock ?? 0)).ToList()
        };

        var response = await _cdonHttpClient.CreateArticlesAsync(account, request);
        var details = response.FormatDetails();
        // Whole-request failure: a rate limit stops the run without counting failures, while any
        // other error fails every article in the batch with the same details.
        if (!response.IsSuccess || response.Data == null)
        {
            if (response.IsRateLimited)
            {
                result.Errors.Add(await LogRateLimitAsync(account, CdonLogType.Article, response.RateLimitPolicy, details));
                return (true, linked);
            }

            foreach (var item in batch)
            {
                result.Failed++;
                await FailArticleAsync(account, item.Article, response.Error ?? "CDON create error", null, details);
            }

            return (false, linked);
        }

        // Missing lists count as empty, so an article found in neither list fails with the generic
        // rejection text.
        var success = response.Data.Success ?? new List<Api.BulkSuccessItem>();
        var failed = response.Data.Failed ?? new List<Api.BulkFailedItem>();
        foreach (var item in batch)
        {
            var sku = item.Article.Sku;
            // Matching trims and case-folds CDON's SKU but only case-folds ours; if several
            // entries match, the first wins.
            var created = success.FirstOrDefault(entry => string.Equals(entry.Sku?.Trim(), sku, StringComparison.InvariantCultureIgnoreCase));
            if (created != null)
            {
                await SaveSubmittedArticleAsync(item, response.Data.BatchId, created.Id);
                result.Succeeded++;
                // The log names the article type sent, or says "blank" when no category was set.
                var createText = $"CDON article {sku} submitted with batch {response.Data.BatchId}; article type {(string.IsNullOrEmpty(item.Body.Category) ? "blank" : "ID " + item.Body.Category)}";
                if (item.Warnings.Any())
                    createText += $"; warning: CDON validates against the article type; category {string.Join(" ", item.Warnings)}";

                await _logService.LogAsync(account, CdonLogType.Article, item.Warnings.Any() ? CdonLogLevel.Warning : CdonLogLevel.Info, createText, details, 0, item.Article.ProductId, sku);

                continue;
            }

            var rejected = failed.FirstOrDefault(entry => string.Equals(entry.Sku?.Trim(), sku, StringComparison.InvariantCultureIgnoreCase));
            var errors = rejected?.Errors ?? new List<Api.BulkError>();
            // On an already-exists error the article is looked up by SKU. If an id comes back, the
            // record is linked to it. A rate limit on the lookup stops mid-batch: articles already
            // handled keep their outcome, later ones are not counted. Any other lookup result
            // falls through to failure.
            if (errors.Any(error => error.Message?.Contains(CdonDefaults.AlreadyExistsText, StringComparison.InvariantCultureIgnoreCase) ?? false))
            {
                var existing = await _cdonHttpClient.GetArticleBySkuAsync(account, sku);
                var existingId = existing.Data?.Content?.Article?.Id;
                if (existing.IsSuccess && !string.IsNullOrWhiteSpace(existingId))
                {
                    // Only the id is stored here; status, hash and last values are left as they
                    // were.
                    item.Article.ArticleId = existingId.Trim();
                    await _articleService.UpdateArticleAsync(item.Article);
                    await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Warning,
                        $"CDON article {sku} already exists; linked to {existingId}", existing.FormatDetails(), 0, item.Article.ProductId, sku);
                    linked.Add(item);
                    continue;
                }

                if (existing.IsRateLimited)
                {
                    result.Errors.Add(await LogRateLimitAsync(account, CdonLogType.Article, existing.RateLimitPolicy, existing.FormatDetails()));
                    return (true, linked);
                }
            }

            // Without a matching failed entry the message is generic and the reasons come from an
            // empty list.
            result.Failed++;
            await FailArticleAsync(account, item.Article, rejected == null ? "CDON rejected article" : FormatBulkErrors(errors), SerializeReasons(errors), details);
        }

        return (false, linked);
    }

    /// <summary>
    /// Save submitted article
    /// </summary>
    /// <param name="prepared">Prepared</param>
    /// <param name="batchId">Batch identifier</param>
    /// <param name="articleId">Article identifier</param>
    /// <returns> A task that represents the asynchronous operation</returns>
    protected virtual async Task SaveSubmittedArticleAsync(PreparedArticle prepared, string batchId, string articleId)
    {
        // Update batches pass a null id, so the stored ArticleId is kept.
        var article = prepared.Article;
        if (!string.IsNullOrWhiteSpace(articleId))
            article.ArticleId = articleId.Trim();

        // The batch id is cut to 50 characters before it is stored.
        article.BatchId = Nop.Core.CommonHelper.EnsureMaximumLength(batchId, 50);
        article.Status = CdonArticleStatus.Submitted;
        article.DataHash = prepared.Hash;
        // Prices and stock are overwritten only when they were sent, so LastPrices and LastStock
        // keep earlier values when they were not included.
        if (prepared.Prices != null)
            article.LastPrices = CdonArticleBuilder.FormatPrices(prepared.Prices);

        if (prepared.Stock.HasValue)
            article.LastStock = prepared.Stock;

        article.Gtin = prepared.Body.Gtin;
        article.ParentSku = prepared.Body.ParentSku;
        // A manual category override is kept; otherwise the category sent becomes the stored one.
        if (!article.CategoryOverride)
            article.CdonCategoryId = prepared.Body.Category;

        // Clearing the retry time, error and reasons marks the article as no longer failing.
        article.NextAttemptOnUtc = null;
        article.LastError = null;
        article.LastReasons = null;
        article.SubmittedOnUtc = DateTime.UtcNow;
        await _articleService.UpdateArticleAsync(article);
    }

    /// <summary>
    /// Update articles
    /// </summary>
    /// <param name="account">account</param>
    /// <param name="items">items</param>
    /// <param name="result">Run result</param>
    /// <returns> A task that represents the asynchronous operation</returns>
    protected virtual async Task<bool> UpdateArticleBatchesAsync(CdonAccount account, IList<PreparedArticle> items, CdonRunResult result)
    {
        // Each article can add up to three actions (content, price, quantity), so chunks hold a
        // third of the bulk size. With integer division, a bulk size of 100 gives chunks of 33
        // articles and at most 99 actions.
        foreach (var batch in items.Chunk(CdonDefaults.BulkBatchSize / 3))
        {
            var request = new Api.UpdateArticleRequest();
            foreach (var item in batch)
            {
                request.Actions.Add(new Api.ArticleAction
                {
                    Sku = item.Article.Sku,
                    Action = CdonDefaults.ActionUpdateArticle,
                    Body = item.Body
                });

                if (item.Prices != null)
                    request.Actions.Add(new Api.ArticleAction
                    {
                        Sku = item.Article.Sku,
                        Action = CdonDefaults.ActionUpdatePrice,
                        Body = new Api.UpdatePriceBody { Price = item.Prices.ToList() }
                    });

                if (item.Stock.HasValue)
                    request.Actions.Add(new Api.ArticleAction
                    {
                        Sku = item.Article.Sku,
                        Action = CdonDefaults.ActionUpdateQuantity,
                        Body = new Api.UpdateQuantityBody { Quantity = item.Stock.Value }
                    });
            }

            var response = await _cdonHttpClient.UpdateArticlesAsync(account, request);
            var details = response.FormatDetails();
            // A rate limit returns true and drops all later chunks. Any other error fails only
            // this chunk, and the loop moves on to the next one.
            if (!response.IsSuccess || response.Data == null)
            {
                if (response.IsRateLimited)
                {
                    result.Errors.Add(await LogRateLimitAsync(account, CdonLogType.Article, response.RateLimitPolicy, details));
                    return true;
                }

                foreach (var item in batch)
                {
                    result.Failed++;
                    await FailArticleAsync(account, item.Article, response.Error ?? "CDON update error", null, details);
                }

                continue;
            }

            var failed = response.Data.Failed ?? new List<Api.BulkFailedItem>();
            foreach (var item in batch)
            {
                var sku = item.Article.Sku;
                // All failed entries for the SKU are gathered, because each action can be rejected
                // separately. One rejection fails the article even if its other actions were
                // accepted.
                var rejected = failed.Where(entry => string.Equals(entry.Sku?.Trim(), sku, StringComparison.InvariantCultureIgnoreCase)).ToList();
                if (!rejected.Any())
                {
                    // A null id keeps the ArticleId already stored.
                    await SaveSubmittedArticleAsync(item, response.Data.BatchId, null);
                    result.Succeeded++;
                    var updateText = $"CDON update accepted for {sku} in batch {response.Data.BatchId}";
                    if (item.Warnings.Any())
                        updateText += $"; warning: CDON validates against the article type; category {string.Join(" | ", item.Warnings)}";

                    await _logService.LogAsync(account, CdonLogType.Article, item.Warnings.Any() ? CdonLogLevel.Warning : CdonLogLevel.Info, updateText, details, 0, item.Article.ProductId, sku);
                    continue;
                }

                result.Failed++;
                var errors = rejected
                    .SelectMany(entry => (entry.Errors ?? new List<Api.BulkError>()).Select(error => (action: entry.Action, error)))
                    .ToList();
                // Builds a message such as "action: errors | action: errors", one part per error
                // with its action name.
                var message = string.Join(" | ", errors.Select(error => error.action + ": " + FormatBulkErrors(new[] { error.error })));
                // If CDON no longer has the article, its id, hash and last values are cleared and
                // it goes back to Pending so a later run creates it again. It still counts as
                // failed above.
                if (errors.Any(error => error.error.Message?.Contains(CdonDefaults.ArticleNotFoundText, StringComparison.InvariantCultureIgnoreCase) ?? false))
                {
                    item.Article.ArticleId = null;
                    item.Article.Status = CdonArticleStatus.Pending;
                    item.Article.DataHash = null;
                    item.Article.LastPrices = null;
                    item.Article.LastStock = null;
                    // The stored error text is cut to 4000 characters.
                    item.Article.LastError = Nop.Core.CommonHelper.EnsureMaximumLength("CDON article missing; queued for create. " + message, 4000);
                    await _articleService.UpdateArticleAsync(item.Article);
                    await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Warning,
                        $"CDON article {sku} vanished; queued for a create retry", details, 0, item.Article.ProductId, sku);

                    continue;
                }

                // Reasons are serialized from the rejected entries themselves, not from the
                // flattened error list used in the create path.
                await FailArticleAsync(account, item.Article, message, SerializeReasons(rejected), details);
            }
        }

        // False tells the caller every chunk was sent without a rate limit.
        return false;
    }

    #endregion
}
