/*
 * Runs the CDON article pipeline: the scheduled export, the admin actions that enqueue, upload,
 * refresh and remove rows, and per-product category overrides. The scheduled and manual uploads
 * share _articleSyncLock, so only one of them sends at a time; refresh, removal and category
 * changes do not take the lock. The upload, refresh and remove entry points check the license
 * first and put its error in the run result. Admin actions group their rows by account before
 * calling the batch helpers. LinkArticleRow copies a CDON article's state onto a local row once
 * that article is known to exist on CDON.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Cdon.Services
{
    /// <summary>
    /// Orchestrates the export pipeline.
    /// Builds the Cdon import payload from the nopCommerce data and runs the upload queue.
    /// </summary>
    public partial class CdonManager
    {
        #region Utilities

        /// <summary>
        /// Copies the identity, status, stock, prices and GTIN of a CDON article onto a local row
        /// and clears its retry state. The for-sale status maps to Activated, and any other CDON
        /// status maps to OutOfStock.
        /// </summary>
        protected static void LinkArticleRow(CdonArticle row, V1Article cdonArticle)
        {
            var now = DateTime.UtcNow;

            row.ArticleId = cdonArticle.Id.Trim();
            // The raw CDON status is kept alongside the mapped local status, capped at 20
            // characters.
            row.CdonStatus = CommonHelper.EnsureMaximumLength(cdonArticle.Status, 20);
            row.Status = string.Equals(cdonArticle.Status, CdonDefaults.ArticleStatusForSale, StringComparison.InvariantCultureIgnoreCase)
                ? CdonArticleStatus.Activated
                : CdonArticleStatus.OutOfStock;

            row.LastStock = cdonArticle.Quantity;
            // Prices with a blank market or an amount that does not parse are dropped. For
            // example, SE "199.5" and DK "abc" give "SE:199.50" only. Entries are joined with ";"
            // and capped at 400 characters, and an empty result stores null.
            var lastPrices = (cdonArticle.Price ?? new List<V1Price>())
                .Where(price => !string.IsNullOrWhiteSpace(price.Market))
                .Select(price =>
                {
                    if (!decimal.TryParse(price.Value?.Amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                        return null;

                    return price.Market.Trim() + ":" + amount.ToString("0.00", CultureInfo.InvariantCulture);
                })
                .Where(price => price is not null)
                .ToList();
            row.LastPrices = lastPrices.Any()
                ? CommonHelper.EnsureMaximumLength(string.Join(";", lastPrices), 400)
                : null;

            // ParentSku is written only when CDON reports one that differs from the article's own
            // SKU; otherwise the existing value is kept.
            if (!string.IsNullOrWhiteSpace(cdonArticle.ParentSku) &&
                !string.Equals(cdonArticle.ParentSku.Trim(), cdonArticle.Sku?.Trim(), StringComparison.InvariantCultureIgnoreCase))
            {
                row.ParentSku = CommonHelper.EnsureMaximumLength(cdonArticle.ParentSku.Trim(), CdonDefaults.MaxSkuLength);
            }

            // When the CDON GTIN normalizes to null, the row keeps its current GTIN.
            row.Gtin = CdonArticleBuilder.NormalizeGtin(cdonArticle.Gtin) ?? row.Gtin;

            // Synced: clear the change state and the retry bookkeeping
            row.DataHash = null;
            row.LastError = null;
            row.LastReasons = null;
            row.Attempts = 0;
            row.NextAttemptOnUtc = null;
            // Both timestamps take the same instant, so the submit and status-check cooldowns both
            // restart from this sync.
            row.LastStatusCheckUtc = now;
            row.SubmittedOnUtc = now;
        }

        #endregion

        #region Upload

        /// <summary>
        /// Runs the export for the active accounts (or for the given account only).
        /// </summary>
        /// <param name="accountId">Account to export; null for all active accounts</param>
        /// <param name="waitForRun">Whether to wait briefly for a running export instead of skipping</param>
        public virtual async Task<CdonRunResult> UploadArticlesAsync(int? accountId = null, bool waitForRun = false)
        {
            var result = new CdonRunResult();

            // Without waitForRun the wait is zero, so a call made while an upload is already
            // running returns at once with IsBusy set.
            if (!await _articleSyncLock.WaitAsync(waitForRun ? CdonDefaults.ManualRunWait : TimeSpan.Zero))
            {
                result.IsBusy = true;
                return result;
            }

            // The finally block releases the lock on every path, including the early return on a
            // license error.
            try
            {
                // No upload without a valid license
                var licenseError = await CheckLicenseAsync();
                if (!string.IsNullOrEmpty(licenseError))
                {
                    result.Errors.Add(licenseError);
                    return result;
                }

                var settings = await LoadSettingsAsync();

                // Each account has its own try block, so a failure is logged for that account and
                // the remaining accounts still run.
                foreach (var cdonAccount in await GetActiveAccountsAsync(accountId, null))
                {
                    try
                    {
                        // Automatic mode queues the products itself
                        if (cdonAccount.ArticleMode == ArticleMode.Automatic)
                            await EnqueueAutomaticAsync(cdonAccount);

                        // Max(1, …) makes a setting of zero or below still process one row per
                        // run.
                        var articleLimit = Math.Max(1, settings.ArticlesPerRun);

                        // 1) Waiting rows
                        // 2) Changed rows: light updates, kept out of the same requests
                        // 3) Submitted rows older than a cooldown: Cdon status check, bounded per run
                        var articles = await _articleService.GetArticlesToUploadAsync(cdonAccount.Id, DateTime.UtcNow, articleLimit);
                        // Waiting rows are sent as forced. A true return means stop, which skips
                        // the changed rows and the refresh for this account.
                        if (await CreateArticleBatchAsync(articles, cdonAccount, result, true))
                            continue;

                        // Changed rows only fill the capacity left over; with a limit of 50 and 30
                        // waiting rows, at most 20 changed rows are taken. They are not forced, so
                        // rows with an unchanged hash are skipped.
                        if (articles.Count < articleLimit &&
                            await CreateArticleBatchAsync(await _articleService.GetChangedArticlesAsync(cdonAccount.Id, articleLimit - articles.Count), cdonAccount, result, false))
                        {
                            continue;
                        }

                        var refreshTime = DateTime.UtcNow;
                        // Both cutoffs come from the same timestamp, and at most
                        // StatusRefreshPerRun rows are fetched per account.
                        var articlesToRefresh = await _articleService
                            .GetArticlesToRefreshAsync(
                                cdonAccount.Id,
                                refreshTime.Add(-CdonDefaults.SubmittedRefreshDelay),
                                refreshTime.Add(-CdonDefaults.StatusRefreshInterval),
                                CdonDefaults.StatusRefreshPerRun);
                        if (articlesToRefresh.Any())
                            await RefreshArticleRowsAsync(cdonAccount, articlesToRefresh, new CdonRunResult());
                    }
                    catch (Exception exc)
                    {
                        result.Errors.Add(cdonAccount.Name + ": " + exc.Message);
                        await _logService.LogAsync(cdonAccount, CdonLogType.Article, CdonLogLevel.Error,
                            "Export of '" + cdonAccount.Name + "' failed: " + exc.Message, exc.ToString());
                    }
                }
            }
            finally
            {
                _articleSyncLock.Release();
            }

            return result;
        }

        /// <summary>
        /// Enqueues products manually (Export products widget).
        /// </summary>
        public virtual async Task<(int Queued, IList<string> Errors)> EnqueueProductsAsync(int accountId, IList<int> productIds)
        {
            var cdonAccount = await _accountService.GetAccountByIdAsync(accountId);
            if (cdonAccount is null)
                return (0, new List<string> { "Account not found." });

            var queued = 0;
            var errors = new List<string>();

            // Duplicate ids are removed first, and ids with no product are silently absent from
            // the results.
            foreach (var product in await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray()))
            {
                var (articles, productErrors) = await EnqueueProductAsync(cdonAccount, product, true);

                // The count is of products, not articles; a product that produced three
                // combination rows adds 1.
                queued += articles.Any() ? 1 : 0;
                errors.AddRange(productErrors);
            }

            // All pre-flight errors go into a single log entry, one per line in the details.
            if (errors.Any())
            {
                // Pre-flight problems - visible in the plugin log
                await _logService.LogAsync(cdonAccount, CdonLogType.Article, CdonLogLevel.Error,
                    $"{errors.Count} product(s) were not exported.", string.Join(Environment.NewLine, errors));
            }

            return (queued, errors);
        }

        /// <summary>
        /// Uploads the given queue rows immediately (up to a single request's limit).
        /// Used by the admin "Upload now" actions - returns the result for a notification.
        /// </summary>
        public virtual async Task<CdonRunResult> UploadArticlesNowAsync(IList<int> articleIds)
        {
            var result = new CdonRunResult();

            // Marker rows are dropped here, and ids that match no row also drop out; both are
            // counted as skipped below.
            var articles = (await _articleService.GetArticlesByIdsAsync(articleIds))
                .Where(article => !IsSkippedProductMarker(article))
                .ToList();
            // Rows are reset to Pending before the limit, license and lock checks, so they stay
            // queued for the scheduled export when any of those checks returns early.
            foreach (var article in articles)
            {
                article.Status = CdonArticleStatus.Pending;
                article.Attempts = 0;
                article.NextAttemptOnUtc = null;
                await _articleService.UpdateArticleAsync(article);
            }

            // For example, 10 ids with 2 marker rows give Skipped = 2.
            result.Skipped = articleIds.Count - articles.Count;
            if (!articles.Any())
                return result;

            // Above the limit nothing is sent and every requested id is reported as skipped,
            // although the rows have already been reset to Pending.
            if (articles.Count > CdonDefaults.MaxRowsPerAdminRequest)
            {
                result.Skipped = articleIds.Count;
                return result;
            }

            // No upload without a valid license - the rows stay in the queue and wait
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            // Waits up to ManualRunWait for a running upload to finish before reporting busy.
            if (!await _articleSyncLock.WaitAsync(CdonDefaults.ManualRunWait))
            {
                result.IsBusy = true;
                return result;
            }

            try
            {
                foreach (var (cdonAccount, rows) in await GroupByAccountAsync(articles))
                {
                    try
                    {
                        // Manual uploads are forced, so unchanged linked rows are sent again, and
                        // a stop result only ends that account's batch.
                        await CreateArticleBatchAsync(rows, cdonAccount, result, true);
                    }
                    catch (Exception exc)
                    {
                        result.Errors.Add($"{cdonAccount.Name}: {exc.Message}");
                        await _logService.LogAsync(cdonAccount, CdonLogType.Article, CdonLogLevel.Error,
                            $"Manual upload of '{cdonAccount.Name}' failed: {exc.Message}", exc.ToString());
                    }
                }
            }
            finally
            {
                _articleSyncLock.Release();
            }

            return result;
        }

        /// <summary>
        /// Uploads one product immediately (admin product upload button).
        /// </summary>
        public virtual async Task<CdonRunResult> UploadProductNowAsync(int accountId, int productId)
        {
            // Build the article row first; pre-flight problems report in the run result
            var (_, errors) = await EnqueueProductsAsync(accountId, new List<int> { productId });

            // Rows already removed are left out, so the button never re-sends an article that was
            // deleted from CDON.
            var articles = (await _articleService.GetArticlesByProductAsync(productId, accountId))
                .Where(article => article.Status != CdonArticleStatus.Removed)
                .ToList();

            // Enqueue errors are appended after the upload so they show in the same notification.
            var result = await UploadArticlesNowAsync(articles.Select(article => article.Id).ToList());
            foreach (var error in errors)
                result.Errors.Add(error);

            return result;
        }

        #endregion

        #region Refresh, remove, category

        /// <summary>
        /// Fetches fresh Cdon status, price and stock for rows that were already submitted or processed.
        /// </summary>
        public virtual async Task<CdonRunResult> RefreshArticlesNowAsync(IList<int> articleIds)
        {
            var result = new CdonRunResult();

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            // Only rows linked to a CDON ArticleId can be refreshed. The cap is applied after
            // filtering, so eligible ids beyond it are counted as skipped.
            var refreshableArticles = (await _articleService.GetArticlesByIdsAsync(articleIds))
                .Where(article => !string.IsNullOrEmpty(article.ArticleId) && article.Status != CdonArticleStatus.Removed)
                .Take(CdonDefaults.MaxRowsPerAdminRequest)
                .ToList();

            result.Skipped = articleIds.Count - refreshableArticles.Count;

            foreach (var (cdonAccount, articles) in await GroupByAccountAsync(refreshableArticles))
                await RefreshArticleRowsAsync(cdonAccount, articles, result);

            return result;
        }

        /// <summary>
        /// Removes articles from Cdon and marks them removed.
        /// </summary>
        public virtual async Task<CdonRunResult> RemoveArticlesAsync(IList<int> articleIds)
        {
            var result = new CdonRunResult();

            // No delete call without a valid license - the rows keep their state
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var removeableArticles = (await _articleService.GetArticlesByIdsAsync(articleIds))
                .Where(article => article.Status != CdonArticleStatus.Removed && !IsSkippedProductMarker(article))
                .Take(CdonDefaults.MaxRowsPerAdminRequest)
                .ToList();

            result.Skipped = articleIds.Count - removeableArticles.Count;

            foreach (var (cdonAccount, accountArticles) in await GroupByAccountAsync(removeableArticles))
            {
                // Rows that were never sent to CDON are marked removed locally without any API
                // call.
                foreach (var article in accountArticles.Where(article => string.IsNullOrEmpty(article.ArticleId)))
                {
                    // Never reached Cdon - locally already removed
                    result.Processed++;
                    result.Succeeded++;
                    article.Status = CdonArticleStatus.Removed;
                    article.NextAttemptOnUtc = null;
                    await _articleService.UpdateArticleAsync(article);
                }

                var submittedArticles = accountArticles.Where(article => !string.IsNullOrEmpty(article.ArticleId)).ToList();
                // Submitted rows are counted as processed before the call, and
                // TryRemoveArticlesAsync adds their successes and failures.
                result.Processed += submittedArticles.Count;

                // The rate-limit flag returned here is ignored, so the next account is still
                // attempted.
                await TryRemoveArticlesAsync(cdonAccount, submittedArticles, result);
            }

            return result;
        }

        /// <summary>
        /// Assigns a Cdon category and queues the product's articles for update.
        /// An empty ID reverts to automatic matching.
        /// </summary>
        public virtual async Task<int> SetCategoryAsync(int accountId, int productId, string cdonCategoryId)
        {
            // Trimming makes an all-whitespace id count as empty, which clears the override.
            cdonCategoryId = cdonCategoryId?.Trim();
            var articles = (await _articleService.GetArticlesByProductAsync(productId, accountId))
                .Where(article => !IsSkippedProductMarker(article))
                .ToList();
            foreach (var article in articles)
            {
                article.CategoryOverride = !string.IsNullOrEmpty(cdonCategoryId);
                // The override id is capped at 10 characters, and null is stored when there is no
                // override.
                article.CdonCategoryId = article.CategoryOverride ? CommonHelper.EnsureMaximumLength(cdonCategoryId, 10) : null;
                // Clearing DataHash makes a linked row's stored hash differ from a freshly
                // prepared one, so the next upload that reaches it sends an update.
                article.DataHash = null;

                await _articleService.UpdateArticleAsync(article);
            }

            // Returns the number of rows changed, not counting marker rows.
            return articles.Count;
        }

        #endregion
    }
}
