/*
 * Turns a list of queue rows into CDON create and update requests for a single account. It loads
 * the products and combinations for all rows up front, then walks the rows in Id order. Ineligible
 * rows are skipped, rows that cannot be prepared are failed, and the rest are sorted into new
 * articles or updates of rows already linked to a CDON ArticleId. New articles go out in
 * BulkBatchSize chunks, and the rows that each create call reports as linked are added to the
 * update list, which is sent last. The method returns true when a create batch or the update step
 * signals a stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Cdon.Services
{
    /// <summary>
    /// Represents the CDON manager
    /// </summary>
    public partial class CdonManager
    {
        #region Methods

        /// <summary>
        /// Submits pending articles to CDON
        /// </summary>
        /// <param name="articles">Articles</param>
        /// <param name="account">Account</param>
        /// <param name="result">Run result</param>
        /// <param name="force">Force run</param>
        /// <returns>True if batch was sent successfully</returns>
        public async Task<bool> CreateArticleBatchAsync(IList<CdonArticle> articles, CdonAccount account, CdonRunResult result, bool force = false)
        {
            // An empty list returns false, so callers carry on with their next step.
            if (!articles.Any())
                return false;

            var store = await _storeService.GetStoreByIdAsync(account.StoreId);
            
            // _warnedAboutInsecureUrlAccounts.Add returns false once the account id is already in
            // the set, so the warning is logged at most once per account while that set lives.
            if (store?.Url?.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) == true && _warnedAboutInsecureUrlAccounts.Add(account.Id))
                await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Warning,
                    $"Store URL '{store?.Url}' is insecure (http). CDON may reject images and webservice callbacks.");
            
            // The customer is created or fetched once and passed to PrepareArticleAsync for every
            // row.
            var virtualCustomer = await GetOrCreateCustomerAsync(account.VirtualCustomerEmail, account.StoreId);

            var productIds = articles.Select(article => article.ProductId).Distinct().ToArray();
            var products = (await _productService.GetProductsByIdsAsync(productIds)).ToDictionary(product => product.Id);
            // A CombinationId of 0 marks a product-level row, so only positive ids are loaded.
            var combinationIds = articles.Where(article => article.CombinationId > 0).Select(article => article.CombinationId).Distinct().ToArray();
            // An empty id list skips the database query and uses an empty list instead.
            var combinations = combinationIds.Any()
                ? await _productAttributeCombinationRepository.Table
                    .Where(combination => combinationIds.Contains(combination.Id))
                    .ToListAsync()
                : new();
            var combinationsById = combinations.ToDictionary(combination => combination.Id);
            var preparedArticles = new List<PreparedArticle>();
            var updates = new List<PreparedArticle>();

            foreach (var article in articles.OrderBy(article => article.Id))
            {
                result.Processed++;

                try
                {
                    // The product can be null when its id was not returned. Rows whose combination
                    // was not loaded get null here and are skipped just below.
                    var product = products.GetValueOrDefault(article.ProductId);
                    var combination = combinationsById.GetValueOrDefault(article.CombinationId);
                    // A row that already holds a CDON ArticleId exists on CDON and is treated as a
                    // resend or update, not a create.
                    var isResend = !string.IsNullOrEmpty(article.ArticleId);

                    //an ineligible product is skipped before its combinations are checked
                    var skipReason = await GetIneligibilityReasonAsync(account, product);

                    //a product with attribute combinations cannot be uploaded as a single article
                    if (string.IsNullOrEmpty(skipReason) && article.CombinationId > 0 && combination == null)
                        skipReason = "Skipped: write the product as one article per combination instead";
                    
                    // A product-level row of a product that has combinations is skipped. Marker
                    // rows are left out of this check and handled further down.
                    if (string.IsNullOrEmpty(skipReason) && article.CombinationId == 0 && !IsSkippedProductMarker(article) && (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id)).Any())
                        skipReason = "Skipped: write the product as one article per combination instead";

                    if (!string.IsNullOrEmpty(skipReason))
                    {
                        // A linked row is not failed or retried when it becomes ineligible.
                        // Retrying states return to Submitted and the next attempt is cleared,
                        // while the log entry is written only on forced runs.
                        if (isResend)
                        {
                            //resend withdrawn: revert to submitted
                            if (article.Status is CdonArticleStatus.Pending or CdonArticleStatus.Error or CdonArticleStatus.Abandoned)
                                article.Status = CdonArticleStatus.Submitted;
                            
                            article.NextAttemptOnUtc = null;
                            article.SubmittedOnUtc = DateTime.UtcNow;
                            article.LastError = CommonHelper.EnsureMaximumLength(skipReason, 4000);
                            await _articleService.UpdateArticleAsync(article);

                            if (force)
                                await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Information,
                                    $"Skipped sku '{article.Sku}': {skipReason}", null, 0, article.ProductId, article.Sku);
                        }
                        else
                            await SkipArticleAsync(account, article, skipReason);

                        result.Skipped++;
                        continue;
                    }

                    // Marker rows keep their stored reason, and the default text is used only when
                    // none is stored.
                    if (IsSkippedProductMarker(article))
                    {
                        await SkipArticleAsync(account, article, article.LastError ?? "Skipped: write the product as one article per combination instead");
                        result.Skipped++;
                        continue;
                    }
                    
                    // New articles always carry prices and stock. On a resend, each is included
                    // only when the account's UploadPrices or UploadStock setting is on.
                    var (preparedArticle, reason) = await PrepareArticleAsync(account, store, article, product, combination, virtualCustomer,
                        !isResend || account.UploadPrices, !isResend || account.UploadStock);

                    if (preparedArticle == null)
                    {
                        result.Failed++;
                        await FailArticleAsync(account, article, reason);
                        continue;
                    }

                    // On a forced run, unchanged data is sent again. Otherwise a resend is queued
                    // only when the stored DataHash differs from the newly prepared hash, ignoring
                    // case.
                    if (!isResend)
                        preparedArticles.Add(preparedArticle);
                    else if (force || !string.Equals(article.DataHash, preparedArticle.Hash, StringComparison.InvariantCultureIgnoreCase))
                        updates.Add(preparedArticle);
                    else
                    {
                        //unchanged data of an existing CDON article: nothing to update
                        article.SubmittedOnUtc = DateTime.UtcNow;
                        // Only SubmittedOnUtc is refreshed, so the unchanged row is stamped as
                        // checked without a request.
                        await _articleService.UpdateArticleAsync(article);
                        result.Skipped++;
                    }
                }
                catch (Exception ex)
                {
                    // An exception fails only the current row, and the loop continues with the
                    // next one.
                    result.Failed++;
                    await FailArticleAsync(account, article, ex.Message, exception: ex.ToString());
                }
            }

            foreach (var batch in preparedArticles.Chunk(CdonDefaults.BulkBatchSize))
            {
                // Rows the create call reports as linked are added to the updates that are sent
                // below.
                var (stop, linked) = await CreateArticleBatchAsync(account, batch, result);
                updates.AddRange(linked);
                
                if (stop)
                    return true;
            }

            // Updates run only after every create batch has finished without a stop, and their
            // stop flag becomes the result.
            return await UpdateArticleBatchesAsync(account, updates, result);
        }
        #endregion
    }
}
