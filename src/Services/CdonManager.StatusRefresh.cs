/*
 * Updates local CdonArticle rows from CDON's article status data. RefreshArticleRowsAsync requests
 * SKU statuses in chunks of StatusBatchSize and hands each reported status to
 * ApplyArticleStatusAsync. SKUs with no usable status are collected, and up to
 * MaxSkuReadsPerRefresh of them are looked up one by one through RefreshArticleBySkuAsync. Both
 * refresh methods tally outcomes in the shared CdonRunResult and return true only when CDON
 * rate-limits a call, telling the caller to stop. GroupByAccountAsync splits articles by account
 * and keeps only those whose account is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.Cdon.Services
{
    public partial class CdonManager
    {

        #region Status refresh

        /// <summary>
        /// Any market with a failed processing status counts as a rejection; otherwise the Article
        /// becomes Active only when every market of the Account reports OK, and in all other cases
        /// its Status is kept while the check time, reasons and ArticleId are updated.
        /// </summary>
        protected virtual async Task ApplyArticleStatusAsync(CdonAccount account, CdonArticle article, ArticleStatusDetail status, string details)
        {
            var previousStatus = article.Status;
            // Null markets count as empty: there are no failures then, and the Active check passes
            // only for an Account with no markets.
            var markets = status.Markets ?? [];

            article.LastStatusCheckUtc = DateTime.UtcNow;
            article.LastReasons = SerializeReasons(markets);

            // ArticleId is only filled when empty and is never overwritten here.
            if (string.IsNullOrEmpty(article.ArticleId) && !string.IsNullOrWhiteSpace(status.ArticleId))
                article.ArticleId = status.ArticleId.Trim();

            var failures = markets.Where(market =>
                market.ProcessingStatus?.Equals(CdonDefaults.ProcessingStatusFailed, StringComparison.InvariantCultureIgnoreCase) == true).ToList();

            if (failures.Any())
            {
                // Builds text such as "M1: E1; M2: unknown code" from the failed markets.
                var error = string.Join("; ", failures.Select(market => $"{market.Market}: {market.ErrorCode ?? "unknown code"}"));

                if (failures.Any(market =>
                    string.Equals(market.ErrorCode, CdonDefaults.ErrorArticleDoesNotExist, StringComparison.InvariantCultureIgnoreCase)))
                {
                    //this Article ID belongs to a deleted CDON article
                    article.ArticleId = null;
                }

                article.DataHash = null;

                var settings = await LoadSettingsAsync();
                // The setting is floored at 1, so 0 abandons on the first rejection.
                var maxAttempts = Math.Max(1, settings.MaxAttempts);

                article.Attempts++;
                article.LastError = CommonHelper.EnsureMaximumLength($"CDON: {error}", 4000);

                // With maxAttempts 3, attempts 1 and 2 give Error with a retry after
                // GetRetryDelay(1) and GetRetryDelay(2); the third gives Abandoned with no next
                // attempt.
                if (article.Attempts >= maxAttempts)
                {
                    article.Status = CdonArticleStatus.Abandoned;
                    article.NextAttemptOnUtc = null;
                }
                else
                {
                    article.Status = CdonArticleStatus.Error;
                    article.NextAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(article.Attempts));
                }

                await _articleService.UpdateArticleAsync(article);

                await _logService.LogAsync(account,
                    CdonLogType.Article,
                    CdonLogLevel.Warning,
                    $"The Article {article.Sku} was rejected by CDON (attempt {article.Attempts} of {maxAttempts}): {error}",
                    details,
                    productId: article.ProductId,
                    sku: article.Sku);

                return;
            }

            //the Article is globally active when it sells in every market the Account offers
            if (CdonAccountService.GetMarkets(account)
                .All(market => markets.Any(item => string.Equals(item.Market, market.Code, StringComparison.InvariantCultureIgnoreCase) &&
                    item.ProcessingStatus?.Equals(CdonDefaults.ProcessingStatusOk, StringComparison.InvariantCultureIgnoreCase) == true)))
            {
                article.Status = CdonArticleStatus.Active;
                article.CdonStatus = CdonDefaults.ArticleStatusForSale;
                article.LastError = null;
                article.Attempts = 0;
                article.NextAttemptOnUtc = null;
            }

            // Saved on every non-rejected path too, so the check time and reasons are kept even
            // when the status is unchanged.
            await _articleService.UpdateArticleAsync(article);

            // Only a changed status is logged, so unchanged refreshes stay quiet.
            if (previousStatus != article.Status)
                await _logService.LogAsync(account,
                    CdonLogType.Article,
                    CdonLogLevel.Information,
                    $"The Article {article.Sku} status changed to {article.Status}.",
                    details,
                    productId: article.ProductId,
                    sku: article.Sku);
        }

        /// <summary>
        /// Returns true only on rate limiting; all other outcomes are counted in result and return
        /// false. Processed is not incremented here because the caller already counted the Article.
        /// </summary>
        protected virtual async Task<bool> RefreshArticleBySkuAsync(CdonAccount account, CdonArticle article, CdonRunResult result)
        {
            var response = await _cdonHttpClient.GetArticleBySkuAsync(account, article.Sku);
            if (response.IsRateLimited)
            {
                result.Errors.Add(await LogRateLimitAsync(account, CdonLogType.Article, response.RateLimitPolicy, response.FormatDetails()));
                return true;
            }

            var previousStatus = article.Status;
            var cdonArticle = response.Data?.Content?.Article;
            article.LastStatusCheckUtc = DateTime.UtcNow;

            switch (response.StatusCode)
            {
                // A 403, a 404, or a successful response without an Article all mean CDON has no
                // such Article.
                case (int)System.Net.HttpStatusCode.Forbidden or (int)System.Net.HttpStatusCode.NotFound:
                case var _ when response.IsSuccess && cdonArticle == null:
                    //CDON has no matching Article.
                    //A pending Article must first be validated or rejected by the asynchronous
                    //queue, so the direct lookup is deferred until the validation window closes
                    if (article.Status == CdonArticleStatus.Submitted &&
                        article.SubmittedOnUtc is { } submittedOnUtc &&
                        submittedOnUtc > DateTime.UtcNow.Subtract(CdonDefaults.StatusRefreshInterval))
                    {
                        // Only the check time is saved; the Article stays Submitted and counts as
                        // skipped.
                        await _articleService.UpdateArticleAsync(article);
                        result.Skipped++;
                        return false;
                    }

                    // The cached hash, prices and stock are cleared with the Removed state; the
                    // lookup settled the state, so it counts as a success.
                    article.Status = CdonArticleStatus.Removed;
                    article.DataHash = null;
                    article.LastPrices = null;
                    article.LastStock = null;
                    article.LastError = "The Article no longer exists in CDON.";

                    await _articleService.UpdateArticleAsync(article);

                    result.Succeeded++;

                    await _logService.LogAsync(account,
                        CdonLogType.Article,
                        CdonLogLevel.Warning,
                        $"The Article {article.Sku} does not exist in CDON anymore.",
                        response.FormatDetails(),
                        productId: article.ProductId,
                        sku: article.Sku);

                    return false;

            }

            if (!response.IsSuccess)
            {
                // Other API errors keep the status and save only the check time, counting a
                // failure.
                await _articleService.UpdateArticleAsync(article);

                result.Failed++;

                await _logService.LogAsync(account,
                    CdonLogType.Article,
                    CdonLogLevel.Error,
                    $"The CDON API could not return Article {article.Sku}: {response.Error}",
                    response.FormatDetails(),
                    productId: article.ProductId,
                    sku: article.Sku);

                return false;
            }

            if (string.IsNullOrEmpty(article.ArticleId) && !string.IsNullOrWhiteSpace(cdonArticle.Id))
                article.ArticleId = cdonArticle.Id.Trim();

            // CdonStatus is cut to 20 characters; any status other than the for-sale text makes
            // the Article Inactive.
            article.CdonStatus = CommonHelper.EnsureMaximumLength(cdonArticle.Status, 20);
            article.Status = string.Equals(cdonArticle.Status, CdonDefaults.ArticleStatusForSale, StringComparison.InvariantCultureIgnoreCase)
                ? CdonArticleStatus.Active
                : CdonArticleStatus.Inactive;
            article.LastError = null;
            article.Attempts = 0;
            article.NextAttemptOnUtc = null;

            await _articleService.UpdateArticleAsync(article);

            result.Succeeded++;

            // A change to Inactive is logged as a warning and other changes as information.
            if (previousStatus != article.Status)
                await _logService.LogAsync(account,
                    CdonLogType.Article,
                    article.Status == CdonArticleStatus.Inactive ? CdonLogLevel.Warning : CdonLogLevel.Information,
                    $"The Article {article.Sku} status changed to {article.Status} (CDON: {cdonArticle.Status}).",
                    response.FormatDetails(),
                    productId: article.ProductId,
                    sku: article.Sku);

            return false;
        }

        /// <summary>
        /// Returns true when a rate limit stops the refresh, so the caller can end the run.
        /// </summary>
        protected virtual async Task<bool> RefreshArticleRowsAsync(CdonAccount account, IList<CdonArticle> articles, CdonRunResult result)
        {
            var unreported = new List<CdonArticle>();

            // A batch size of 100 would split 250 Articles into chunks of 100, 100 and 50, one
            // status call each.
            foreach (var chunk in articles.Chunk(CdonDefaults.StatusBatchSize))
            {
                var response = await _cdonHttpClient.GetSkuStatusesAsync(account, chunk.Select(article => article.Sku).ToList());
                if (!response.IsSuccess)
                {
                    // Returning here also skips the individual reads of Articles left unreported
                    // by earlier chunks.
                    if (response.IsRateLimited)
                    {
                        result.Errors.Add(await LogRateLimitAsync(account, CdonLogType.Article, response.RateLimitPolicy, response.FormatDetails()));
                        return true;
                    }

                    // A failed chunk counts all its Articles as failed but not as processed, and
                    // the next chunk is still tried.
                    result.Failed += chunk.Length;

                    await _logService.LogAsync(account,
                        CdonLogType.Article,
                        CdonLogLevel.Error,
                        $"The CDON API could not return the statuses of {chunk.Length} Articles: {response.Error}",
                        response.FormatDetails());

                    continue;
                }

                var statuses = response.Data?.Statuses ?? [];
                var details = response.FormatDetails();

                foreach (var article in chunk)
                {
                    result.Processed++;

                    //the last entry of a SKU is the current one
                    var status = statuses.LastOrDefault(item =>
                        string.Equals(item.Sku?.Trim(), article.Sku, StringComparison.InvariantCultureIgnoreCase));

                    // No status, or an Action containing NOT_REPORTED, defers the Article to an
                    // individual SKU read.
                    if (status == null || (status.Action?.Contains("NOT_REPORTED", StringComparison.InvariantCultureIgnoreCase) ?? false))
                    {
                        unreported.Add(article);
                        continue;
                    }

                    await ApplyArticleStatusAsync(account, article, status, details);
                    result.Succeeded++;
                }
            }

            //only a limited number of the unreported Articles is read individually
            foreach (var article in unreported.Take(CdonDefaults.MaxSkuReadsPerRefresh))
            {
                // Unreported Articles beyond the limit stay unchanged until a later refresh.
                if (await RefreshArticleBySkuAsync(account, article, result))
                    return true;
            }

            return false;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Articles whose account is missing from the active accounts are silently dropped; each
        /// group keeps its Articles in input order.
        /// </summary>
        protected virtual async Task<IList<(CdonAccount account, IList<CdonArticle> articles)>> GroupByAccountAsync(IList<CdonArticle> articles)
        {
            var groups = new List<(CdonAccount account, IList<CdonArticle> articles)>();

            var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);

            foreach (var group in articles.GroupBy(article => article.AccountId))
            {
                if (accounts.TryGetValue(group.Key, out var account))
                    groups.Add((account, group.ToList()));
            }

            return groups;
        }

        #endregion
    }
}
