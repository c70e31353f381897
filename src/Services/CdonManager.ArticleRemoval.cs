/*
 * Deletes already-submitted articles from CDON in bulk chunks and records the outcome on each
 * local row. Each chunk becomes one request of delete actions. A rate-limited response ends the
 * whole call with true, while any other failed response marks the rows of that chunk as failed and
 * moves on to the next chunk. Per-SKU failures whose messages say the article was not found are
 * counted as successful removals.
 */
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    private async Task<bool> TryRemoveArticlesAsync(CdonAccount account, IList<CdonArticle> articles, CdonRunResult result)
    {
        // Each chunk holds at most CdonDefaults.BulkBatchSize articles; with a size of 100, for
        // example, 250 articles go out as requests of 100, 100 and 50.
        foreach (var chunk in articles.Chunk(CdonDefaults.BulkBatchSize))
        {
            var request = new UpdateArticleRequest
            {
                Actions = chunk.Select(article => new ArticleAction
                {
                    Sku = article.Sku,
                    Action = CdonDefaults.ActionDeleteArticle
                }).ToList()
            };

            var response = await _cdonHttpClient.UpdateArticlesAsync(account, request);
            var details = response.FormatDetails();

            if (!response.IsSuccess || response.Data is null)
            {
                if (response.IsRateLimited)
                {
                    result.Errors.Add(await LogRateLimitAsync(account, CdonLogType.Article, response.RateLimitPolicy, details));
                    // Returning true tells the caller to stop. Rows in this chunk and in any later
                    // chunks keep their current state.
                    return true;
                }

                foreach (var article in chunk)
                {
                    result.Failed++;
                    // Every row of the chunk gets the same response error, capped at 4000
                    // characters.
                    article.LastError = CommonHelper.EnsureMaximumLength(response.Error, 4000);
                    await _articleService.UpdateArticleAsync(article);
                }

                await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Error,
                    $"{chunk.Length} articles: bulk delete returned no data. {response.Error}",
                    details);
                continue;
            }

            var failed = response.Data.Failed ?? [];

            foreach (var article in chunk)
            {
                // Rows are matched by exact SKU, so an article that does not appear in the Failed
                // list counts as removed.
                var failedItem = failed.FirstOrDefault(item => item.Sku == article.Sku);
                // The trailing == true turns a missing failed item, missing errors or a null
                // message into false instead of null.
                var notFound = failedItem?.Errors?.Any(error =>
                    error.Message?.Contains(CdonDefaults.ArticleNotFoundText, StringComparison.InvariantCultureIgnoreCase) == true ||
                    error.Message?.Contains(CdonDefaults.NotFoundMarketplaceArticle, StringComparison.InvariantCultureIgnoreCase) == true) == true;

                // A real per-SKU failure keeps the row's status and records the formatted errors
                // and serialized reasons for display and retry.
                if (failedItem is not null && !notFound)
                {
                    result.Failed++;
                    var errorText = FormatBulkErrors(failedItem.Errors);
                    article.LastError = CommonHelper.EnsureMaximumLength(errorText, 4000);
                    article.LastReasons = SerializeReasons(failedItem.Errors);
                    await _articleService.UpdateArticleAsync(article);
                    await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Error,
                        $"Article {article.Sku}{CdonDefaults.MessageSeparator}{errorText}", details, productId: article.ProductId, sku: article.Sku);
                    continue;
                }

                // A successful or not-found removal resets the price, stock, hash and retry
                // fields, so nothing from the old listing is carried into a later upload.
                article.Status = CdonArticleStatus.Removed;
                article.DataHash = null;
                article.LastPrices = null;
                article.LastStock = null;
                article.LastError = null;
                article.LastReasons = null;
                article.Attempts = 0;
                article.NextAttemptOnUtc = null;
                await _articleService.UpdateArticleAsync(article);

                result.Succeeded++;
                await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Success,
                    $"Article {article.Sku} removed{(notFound ? CdonDefaults.AlreadyNotFoundText : string.Empty)}",
                    details, productId: article.ProductId, sku: article.Sku);
            }
        }

        // False means every chunk was processed without hitting a rate limit.
        return false;
    }
}
