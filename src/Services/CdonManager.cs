/*
 * Queues store products as CDON articles and records what happens to them. EnqueueAutomaticAsync
 * takes a batch of product ids and passes each product to EnqueueProductAsync. That method checks
 * the product is eligible, builds and validates one SKU for the product or one per attribute
 * combination, and stores the rows through SaveArticleRowAsync. A product that yields no article
 * gets a skipped-product marker: an article row with no ArticleId and a SKU made of a fixed prefix
 * and the product id. A later enqueue that passes the eligibility and SKU checks deletes that
 * marker. FailArticleAsync and SkipArticleAsync change the status of an existing article and write
 * a log entry.
 */
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Logger;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Models.Catalog;
using Newtonsoft.Json;
using System.Collections;

namespace MelveVo.Plugin.Marketplace.Cdon.Services
{
    /// <summary>
    /// Represents the CDON manager
    /// </summary>
    public partial class CdonManager
    {
        #region Fields

        protected readonly AddressSettings _addressSettings;
        protected readonly CurrencySettings _currencySettings;
        protected readonly CustomerSettings _customerSettings;
        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly IAddressService _addressService;
        protected readonly ICountryService _countryService;
        protected readonly ICurrencyService _currencyService;
        protected readonly ICustomerService _customerService;
        protected readonly ICustomNumberFormatter _customNumberFormatter;
        protected readonly IEncryptionService _encryptionService;
        protected readonly IEventPublisher _eventPublisher;
        protected readonly ILanguageService _languageService;
        protected readonly ILogger _logger;
        protected readonly IOrderProcessingService _orderProcessingService;
        protected readonly IOrderService _orderService;
        protected readonly IProductAttributeFormatter _productAttributeFormatter;
        protected readonly IProductAttributeService _productAttributeService;
        protected readonly IProductService _productService;
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
        protected readonly ISettingService _settingService;
        protected readonly IShipmentService _shipmentService;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly IStoreMappingService _storeMappingService;
        protected readonly IStoreService _storeService;
        protected readonly ITaxService _taxService;
        protected readonly TaxSettings _taxSettings;
        protected readonly CdonAccountService _accountService;
        protected readonly CdonArticleBuilder _articleBuilder;
        protected readonly CdonArticleService _articleService;
        protected readonly CdonHttpClient _cdonHttpClient;
        protected readonly CdonLogService _logService;
        protected readonly CdonOrderService _cdonOrderService;
        protected readonly TestDataPlugin _vsn;

        #endregion

        #region Utilities

        /// <summary>
        /// Returns null when the product can be listed, otherwise the reason from the first check
        /// that fails, in the order shown. The null check comes first so the later checks never
        /// dereference a null product, and the store-mapping lookup runs only when the cheaper
        /// checks pass.
        /// </summary>
        protected virtual async Task<string> GetIneligibilityReasonAsync(CdonAccount account, Product product)
        {
            if (product == null || product.Deleted)
                return "Product is missing or deleted";
            if (product.ProductType != ProductType.SimpleProduct)
                return "Not a simple product";
            if (!product.Published)
                return "Product is not published";
            if (!product.VisibleIndividually)
                return "Not visible individually";
            if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                return "Not mapped to current store";

            return null;
        }

        /// <summary>
        /// A row counts as a marker only when it has no CDON ArticleId and its SKU starts with the
        /// marker prefix, compared without regard to case. A null article or a null SKU gives
        /// false.
        /// </summary>
        protected static bool IsSkippedProductMarker(CdonArticle article)
        {
            return article != null && string.IsNullOrEmpty(article.ArticleId) &&
                   (article.Sku?.StartsWith(CdonDefaults.SkippedProductMarkerPrefix,
                       StringComparison.InvariantCultureIgnoreCase) ?? false);
        }

        /// <summary>
        /// Joins messages with " | " and appends any field names in parentheses. For example,
        /// message "Invalid" with fields price and vat becomes "Invalid (price, vat)". A null error
        /// list gives an empty string.
        /// </summary>
        protected static string FormatBulkErrors(IEnumerable<BulkError> errors)
        {
            return string.Join(" | ", (errors ?? Enumerable.Empty<BulkError>()).Select(error => error.Field?.Any() == true
                ? $"{error.Message} ({string.Join(", ", error.Field)})"
                : error.Message));
        }

        /// <summary>
        /// Gives null for a null reason or an empty collection, so nothing is stored in that case.
        /// Any other value is written as indented JSON that leaves out null properties.
        /// </summary>
        protected static string SerializeReasons(object reasons)
        {
            return reasons is ICollection { Count: 0 } or null
                ? null
                : JsonConvert.SerializeObject(reasons,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented });
        }

        protected virtual async Task SaveSkippedProductMarkerAsync(CdonAccount account, Product product,
            IList<string> errors)
        {
            // For example, product 42 gets the marker SKU made of the prefix followed by 42.
            var marker = $"{CdonDefaults.SkippedProductMarkerPrefix}{product.Id}";
            // Does nothing when the product already has an article or a marker with this SKU
            // exists, so repeated runs don't insert duplicate markers.
            if (await _articleService.GetArticleAsync(account.Id, product.Id) != null ||
                await _articleService.GetArticleBySkuAsync(account.Id, marker) != null)
                return;

            var now = DateTime.UtcNow;

            await _articleService.InsertArticleAsync(new CdonArticle
            {
                AccountId = account.Id,
                ProductId = product.Id,
                CombinationId = 0,
                Sku = marker,
                Status = CdonArticleStatus.Skipped,
                LastError = CommonHelper.EnsureMaximumLength(string.Join(" | ", errors), 4000),
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            });
        }

        /// <summary>
        /// Deletes only a marker row; a real article found for the product is left untouched.
        /// </summary>
        protected virtual async Task DeleteSkippedProductMarkerAsync(CdonAccount account, int productId)
        {
            var article = await _articleService.GetArticleAsync(account.Id, productId);
            if (IsSkippedProductMarker(article))
                await _articleService.DeleteArticleAsync(article);
        }

        /// <summary>
        /// Returns either the article or a conflict message, never both. Rows are looked up by
        /// product and combination, and a SKU must be unique within the account.
        /// </summary>
        protected virtual async Task<(CdonArticle Article, string Conflict)> SaveArticleRowAsync(CdonAccount account,
            int productId, int combinationId, string sku, bool requeue)
        {
            var now = DateTime.UtcNow;
            var article = await _articleService.GetArticleAsync(account.Id, productId, combinationId);
            if (article == null)
            {
                // A new row is refused when another row in the account already uses the SKU.
                var other = await _articleService.GetArticleBySkuAsync(account.Id, sku);
                if (other != null)
                    return (null, $"CDON SKU {sku} is already used by article #{GetArticleDescription(other)}");

                article = new CdonArticle
                {
                    AccountId = account.Id,
                    ProductId = productId,
                    CombinationId = combinationId,
                    Sku = sku,
                    Status = CdonArticleStatus.Pending,
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                };
                await _articleService.InsertArticleAsync(article);

                return (article, null);
            }

            var updated = false;

            // The SKU of an existing row changes only while it has no CDON ArticleId; after that
            // the stored SKU is kept. A change in letter case alone is not treated as a new SKU.
            if (string.IsNullOrEmpty(article.ArticleId) &&
                !string.Equals(article.Sku, sku, StringComparison.InvariantCultureIgnoreCase))
            {
                var other = await _articleService.GetArticleBySkuAsync(account.Id, sku);
                if (other != null && other.Id != article.Id)
                    return (null, $"CDON SKU {sku} is already used by article #{GetArticleDescription(other)}");

                article.Sku = sku;
                updated = true;
            }

            // Requeueing resets the row to Pending with no attempts, retry time or error, so it is
            // processed again from the start.
            if (requeue)
            {
                article.Status = CdonArticleStatus.Pending;
                article.Attempts = 0;
                article.NextAttemptOnUtc = null;
                article.LastError = null;
                updated = true;
            }

            // The row is written back only when its SKU or status changed.
            if (updated)
                await _articleService.UpdateArticleAsync(article);

            return (article, null);
        }

        protected virtual async Task<(IList<CdonArticle> Articles, IList<string> Errors)> EnqueueProductAsync(CdonAccount account, Product product, bool requeue)
        {
            var articles = new List<CdonArticle>();
            var errors = new List<string>();

            var ineligibilityReason = await GetIneligibilityReasonAsync(account, product);
            if (!string.IsNullOrEmpty(ineligibilityReason))
            {
                // The product may be null here, so null-conditional access keeps the message from
                // throwing.
                errors.Add($"{product?.Name} (#{product?.Id}): {ineligibilityReason}");

                return (articles, errors);
            }

            var productName = $"{product.Name} (#{product.Id})";
            var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);

            // A product with no attribute combinations becomes a single article with combination
            // id 0.
            if (!combinations.Any())
            {
                var pSku = _articleBuilder.GetSku(account, product);
                var skuError = ValidateSku(pSku, account);
                if (!string.IsNullOrEmpty(skuError))
                {
                    errors.Add(productName + ": " + skuError);

                    return (articles, errors);
                }

                // Removed before saving because the marker carries the same product id and
                // combination id 0, which the lookup in SaveArticleRowAsync uses. If the SKU is
                // invalid the method returns early and the marker stays.
                await DeleteSkippedProductMarkerAsync(account, product.Id);

                var (productArticle, productConflict) = await SaveArticleRowAsync(account, product.Id, 0, pSku, requeue);
                if (productArticle == null)
                    errors.Add(productName + ": " + productConflict);
                else
                    articles.Add(productArticle);

                return (articles, errors);
            }

            // With combinations, the marker is removed before any combination is checked, even if
            // every combination later fails.
            await DeleteSkippedProductMarkerAsync(account, product.Id);

            // A failing combination is recorded and skipped, so the result can hold both articles
            // and errors.
            foreach (var combination in combinations)
            {
                var sku = _articleBuilder.GetSku(account, product, combination);
                var skuError = ValidateSku(sku, account);
                if (!string.IsNullOrEmpty(skuError))
                {
                    errors.Add($"{productName} / combination #{combination.Id}: {skuError}");

                    continue;
                }

                var (article, conflict) = await SaveArticleRowAsync(account, product.Id, combination.Id, sku, requeue);
                if (article == null)
                {
                    errors.Add($"{productName} / combination #{combination.Id}: {conflict}");

                    continue;
                }

                articles.Add(article);
            }

            return (articles, errors);
        }

        protected virtual async Task EnqueueAutomaticAsync(CdonAccount account)
        {
            // Takes at most CdonDefaults.AutoEnqueuePerRun product ids per run; an empty batch
            // ends the run without logging.
            var productIds = await _articleService.GetProductIdsToListAsync(account, CdonDefaults.AutoEnqueuePerRun);
            if (!productIds.Any())
                return;

            var queued = 0;
            var errors = new List<string>();

            foreach (var product in await _productService.GetProductsByIdsAsync(productIds.ToArray()))
            {
                // Called with requeue false, so existing rows keep their status and attempt count.
                var (articles, productErrors) = await EnqueueProductAsync(account, product, false);
                // Counts products, not articles: a product with three queued combinations adds 1.
                queued += articles.Any() ? 1 : 0;
                errors.AddRange(productErrors);

                // The reasons of a product that produced no article are stored on its marker row.
                if (!articles.Any())
                    await SaveSkippedProductMarkerAsync(account, product, productErrors);
            }

            // The skipped figure counts error lines, not products. For example, one product with
            // two invalid combinations plus one unpublished product gives "skipped 3".
            await _logService.LogAsync(account, CdonLogType.Sync,
                errors.Any() ? CdonLogLevel.Warning : CdonLogLevel.Info,
                $"Queued {queued} products for listing{(errors.Any() ? $", skipped {errors.Count}" : string.Empty)}",
                errors.Any() ? string.Join(Environment.NewLine, errors) : null);
        }

        protected virtual async Task FailArticleAsync(CdonAccount account, CdonArticle article, string error, string reasons = null, string exception = null)
        {
            // Math.Max keeps the limit at one or more, so a setting of 0 or below abandons an
            // article on its first failure.
            var maxAttempts = Math.Max(1, (await LoadSettingsAsync()).MaxAttempts);
            // Attempts is increased before the comparison. With MaxAttempts 3, attempts 1 and 2
            // set Error with a retry time from GetRetryDelay, and attempt 3 sets Abandoned.
            article.Attempts++;
            article.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            // Replaces the earlier reasons, so passing null clears them.
            article.LastReasons = reasons;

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

            await _logService.LogAsync(account, CdonLogType.Sync, CdonLogLevel.Error,
                $"{article.Sku} failed on attempt {article.Attempts}/{maxAttempts}: {error}", exception,
                productId: article.ProductId, sku: article.Sku);
        }

        /// <summary>
        /// Leaves Attempts as it is and clears the retry time, so the article is not picked up for
        /// retry; the reason is kept, cut to 4000 characters.
        /// </summary>
        protected virtual async Task SkipArticleAsync(CdonAccount account, CdonArticle article, string reason)
        {
            article.Status = CdonArticleStatus.Skipped;
            article.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
            article.NextAttemptOnUtc = null;

            await _articleService.UpdateArticleAsync(article);
            await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Warning,
                $"Skipped {article.Sku}: {reason}", productId: article.ProductId, sku: article.Sku);
        }

        #endregion
    }
}
