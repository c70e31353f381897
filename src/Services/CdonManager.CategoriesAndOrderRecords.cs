/*
 * Provides per-account CDON category lookup and search, cache clearing, carrier resolution, log
 * retention and helpers used when importing CDON orders. GetCategoryTreeAsync fetches the category
 * list once per account, turns dotted id paths into readable breadcrumbs and caches the sorted
 * result. SearchCategoriesAsync only filters that cached list. The import helpers parse dates,
 * test states, pick an order language, build placeholder products and addresses, and upsert the
 * CdonOrder row. Text copied from CDON data is trimmed and cut to fixed maximum lengths.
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
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Localization;
using Nop.Services.Directory;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    #region Methods

    /// <summary>
    /// Discovers the account-scoped CDON category tree and reuses it until the cache is refreshed.
    /// </summary>
    /// <param name="account">CDON account.</param>
    /// <returns>A value indicating whether categories are available and any discovery error.</returns>
    public virtual async Task<(IList<CdonCategoryNode> Categories, string Error)> GetCategoryTreeAsync(CdonAccount account)
    {
        // A null account throws. The cache key is built from the account id, the same key
        // ClearCategoryCacheAsync removes.
        ArgumentNullException.ThrowIfNull(account);

        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(CdonDefaults.CategoryTreeCacheKey, account.Id);
        // The CacheTime set on the key overrides the default cache lifetime for this entry.
        cacheKey.CacheTime = CdonDefaults.CategoryTreeCacheTime;
        var cached = await _staticCacheManager.GetAsync<List<CdonCategoryNode>>(cacheKey);
        // Any cached list is returned as is, even an empty one. Errors are never cached because
        // only the success path stores a value.
        if (cached is not null)
            return (cached, null);

        // Credentials are checked only on a cache miss, so a cached tree is still returned after
        // credentials are removed.
        if (!CdonAccountService.HasCredentials(account))
            return ([], "CDON account credentials are missing.");

        // Uses the first market configured on the account, or the first entry of
        // CdonDefaults.Markets when none is set.
        var market = CdonAccountService.GetMarkets(account).FirstOrDefault()?.Code ?? CdonDefaults.Markets[0].Code;
        var response = await _cdonHttpClient.GetCategoriesAsync(account, market, CdonDefaults.CategoryTreeLanguage);
        if (!response.IsSuccess)
        {
            // The response details are cut to 20000 characters before logging.
            await _logService.LogAsync(account, CdonLogType.Categories, CdonLogLevel.Error,
                $"CDON {market} {CdonDefaults.CategoryTreeLanguage} categories could not be discovered: {response.Error}",
                details: CdonLogService.Truncate(response.FormatDetails(), 20000));

            return ([], response.Error);
        }

        // A successful response with null data becomes an empty list, and that empty tree is
        // cached too.
        var categories = response.Data ?? [];
        // Builds a lookup from category id to trimmed name. When ids repeat, the first name wins.
        var names = categories
            .GroupBy(category => category.Id)
            .ToDictionary(group => group.Key, group => group.First().Name?.Trim());
        var nodes = new List<CdonCategoryNode>();
        foreach (var category in categories)
        {
            // Path holds dot-separated category ids. For example, "12.34" with 12 named "Home" and
            // 34 named "Kitchen" gives the breadcrumb "Home > Kitchen". Parts that are not known
            // ids stay as raw text.
            var path = (category.Path ?? string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part => int.TryParse(part, out var id) && names.TryGetValue(id, out var name) ? name : part)
                .ToList();
            // An empty or missing path falls back to the category's own name as a one-part
            // breadcrumb.
            if (!path.Any())
                path.Add(category.Name?.Trim());

            nodes.Add(new()
            {
                Id = category.Id.ToString(CultureInfo.InvariantCulture),
                Breadcrumb = string.Join(" > ", path),
                SearchFriendlyName = category.SearchFriendlyName?.Trim()
            });
        }

        // The list is sorted by breadcrumb, ignoring case, before caching. Search results
        // therefore come out in this order.
        nodes = nodes.OrderBy(node => node.Breadcrumb, StringComparer.InvariantCultureIgnoreCase).ToList();
        await _staticCacheManager.SetAsync(cacheKey, nodes);
        await _logService.LogAsync(account, CdonLogType.Categories, CdonLogLevel.Information,
            $"CDON {market} {CdonDefaults.CategoryTreeLanguage} categories loaded: {nodes.Count} categories.");

        return (nodes, null);
    }

    /// <summary>
    /// Searches the cached CDON category tree by category identifier, breadcrumb, or friendly name.
    /// </summary>
    /// <param name="account">CDON account.</param>
    /// <param name="keywords">Search keywords.</param>
    /// <returns>A value indicating whether categories are available and any discovery error.</returns>
    public virtual async Task<(IList<CdonCategoryNode> Categories, string Error)> SearchCategoriesAsync(
        CdonAccount account, string keywords)
    {
        // Blank keywords return an empty list without loading the tree.
        if (string.IsNullOrWhiteSpace(keywords))
            return ([], null);

        var (categories, error) = await GetCategoryTreeAsync(account);
        if (!string.IsNullOrEmpty(error))
            return ([], error);

        var term = keywords.Trim();
        var words = term.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A node matches when its id equals the whole trimmed term, or when every word appears in
        // its breadcrumb or friendly name, ignoring case. For example, "garden hose" matches
        // "Garden > Hoses". Only the first 50 matches are returned.
        var results = categories
            .Where(node => node.Id == term ||
                           words.All(word => node.Breadcrumb.Contains(word, StringComparison.InvariantCultureIgnoreCase) ||
                                             (node.SearchFriendlyName?.Contains(word, StringComparison.InvariantCultureIgnoreCase) ?? false)))
            .Take(50)
            .ToList();

        return (results, null);
    }

    /// <summary>
    /// Clears a single CDON account category cache.
    /// </summary>
    /// <param name="accountId">CDON account identifier.</param>
    /// <returns>A task that completes when the cache has been cleared.</returns>
    public virtual async Task ClearCategoryCacheAsync(int accountId)
    {
        // Removes only this account's tree, so the next GetCategoryTreeAsync call for it fetches
        // from CDON again.
        await _staticCacheManager.RemoveAsync(CdonDefaults.CategoryTreeCacheKey, accountId);
    }

    /// <summary>
    /// Clears cached CDON API responses for the plugin scope.
    /// </summary>
    /// <returns>A task that completes when the cache has been cleared.</returns>
    public virtual async Task ClearCacheAsync()
    {
        // Removes every cache entry whose key starts with the plugin's prefix.
        await _staticCacheManager.RemoveByPrefixAsync(CdonDefaults.CacheKeyPrefix);
    }

    /// <summary>
    /// Resolves the CDON carrier from account mapping, order shipping method or account default.
    /// </summary>
    /// <param name="account">CDON account.</param>
    /// <param name="order">nopCommerce order.</param>
    /// <param name="record">Existing CDON order row.</param>
    /// <returns>The CDON carrier name if one can be resolved; otherwise, <see langword="null" />.</returns>
    public static string ResolveCarrier(CdonAccount account, Order order, CdonOrder record)
    {
        // CarrierMapping holds one "key=value" pair per line. Lines without '=' or starting with
        // '=' are dropped, as are pairs with an empty side. The first pair whose key occurs in the
        // order's shipping computation method system name or its shipping method name wins,
        // ignoring case. For example, "express=CarrierA" maps an "Express delivery" method to
        // CarrierA.
        var mapped = (account.CarrierMapping ?? string.Empty)
            .Split(CdonDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                var index = line.IndexOf('=');
                return index <= 0 ? (Key: null, Value: null) : (Key: line[..index].Trim(), Value: line[(index + 1)..].Trim());
            })
            .Where(line => !string.IsNullOrEmpty(line.Key) && !string.IsNullOrEmpty(line.Value))
            .FirstOrDefault(line =>
                (order?.ShippingRateComputationMethodSystemName ?? string.Empty).Contains(line.Key, StringComparison.InvariantCultureIgnoreCase) ||
                (order?.ShippingMethod ?? string.Empty).Contains(line.Key, StringComparison.InvariantCultureIgnoreCase))
            .Value;

        // The fallback order is the mapping, then the account default carrier, then the carrier
        // stored on the CDON row, then null.
        if (string.IsNullOrWhiteSpace(mapped))
            mapped = account.DefaultCarrierName;

        if (string.IsNullOrWhiteSpace(mapped))
            mapped = record?.Carrier;

        return string.IsNullOrWhiteSpace(mapped) ? null : mapped.Trim();
    }

    /// <summary>
    /// Deletes CDON log history outside the configured retention period.
    /// </summary>
    /// <returns>A task that completes when old log rows are deleted.</returns>
    public virtual async Task DeleteOldLogRecordsAsync()
    {
        var settings = await LoadSettingsAsync();
        // A retention of zero or less keeps logs forever.
        if (settings.LogRetentionDays <= 0)
            return;

        await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
    }

    protected static DateTime? ParseDate(string value)
    {
        // A value without an offset is taken as UTC. Null or unparseable text gives null, which
        // callers use to keep an earlier value.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
            out var result) ? result.UtcDateTime : null;
    }

    protected static bool IsOpenState(string state)
    {
        // The state is trimmed and upper-cased before lookup, so " accepted " and "ACCEPTED" match
        // the same entry.
        return CdonDefaults.OpenStates.Contains(state?.Trim().ToUpperInvariant());
    }

    protected static bool IsStateConflict(int statusCode, string error, string text)
    {
        // Only a 403 response whose error contains the given text counts as a state conflict. Any
        // other status, or a null error, returns false.
        return statusCode == (int)System.Net.HttpStatusCode.Forbidden && (error?.Contains(text, StringComparison.InvariantCultureIgnoreCase) ?? false);
    }

    protected virtual async Task<Language> GetOrderLanguageAsync(int storeId, string culture)
    {
        // Looks at languages published for the store first, then at all published languages. When
        // neither has any, it throws, which stops the import.
        var languages = await _languageService.GetAllLanguagesAsync(showHidden: false, storeId: storeId);
        if (!languages.Any())
            languages = await _languageService.GetAllLanguagesAsync(showHidden: false);

        if (!languages.Any())
            throw new NopException("CDON imports require at least one active language.");

        if (string.IsNullOrWhiteSpace(culture))
            return languages.First();

        // For the culture "sv-SE" the method tries an exact match, then a language whose culture
        // is "sv" or starts with "sv-", then the first language. A blank culture goes straight to
        // the first language.
        var prefix = culture.Split('-')[0];
        return languages.FirstOrDefault(language => string.Equals(language.LanguageCulture, culture, StringComparison.InvariantCultureIgnoreCase)) ??
               languages.FirstOrDefault(language =>
                   !string.IsNullOrEmpty(language.LanguageCulture) &&
                   (language.LanguageCulture.Equals(prefix, StringComparison.InvariantCultureIgnoreCase) ||
                    language.LanguageCulture.StartsWith($"{prefix}-", StringComparison.InvariantCultureIgnoreCase))) ??
               languages.First();
    }

    protected static bool IsValidOrderProduct(Product product)
    {
        // Only existing, non-deleted simple products can back an order line or article.
        return product is not null && !product.Deleted && product.ProductType == ProductType.SimpleProduct;
    }

    protected static Product CreateUnpublishedProduct(string sku, string name, decimal price)
    {
        var now = DateTime.UtcNow;

        // Builds a hidden placeholder product without stock management. Its SKU and name are
        // capped at 400 characters, and its order quantity is limited to 1 to 10000.
        return new()
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            Sku = CommonHelper.EnsureMaximumLength(sku, 400),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Published = false,
            Price = price,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            LowStockActivity = LowStockActivity.Nothing,
            ManageInventoryMethod = ManageInventoryMethod.DontManageStock,
            IsShipEnabled = true,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
    }

    protected virtual async Task<Address> PrepareAddressAsync(ShippingAddress shippingAddress, string email, CdonMarketInfo market)
    {
        // The country is looked up by the market's two-letter code. A null market or an unknown
        // code leaves CountryId empty.
        var country = market is null ? null : await _countryService.GetCountryByTwoLetterIsoCodeAsync(market.CountryCode);

        var firstName = shippingAddress?.FirstName?.Trim();
        var lastName = shippingAddress?.LastName?.Trim();
        string company = null;
        // When both first and last name are empty, the full name is used as the first name and the
        // company, and the last name becomes "-".
        if (string.IsNullOrEmpty(firstName) && string.IsNullOrEmpty(lastName))
        {
            firstName = shippingAddress?.FullName?.Trim();
            lastName = "-";
            company = shippingAddress?.FullName?.Trim();
        }

        return new()
        {
            FirstName = CommonHelper.EnsureMaximumLength(firstName, 400),
            LastName = CommonHelper.EnsureMaximumLength(lastName, 400),
            Email = email,
            Company = CommonHelper.EnsureMaximumLength(company, 400),
            CountryId = country?.Id,
            City = shippingAddress?.City?.Trim(),
            Address1 = shippingAddress?.StreetAddress?.Trim(),
            ZipPostalCode = shippingAddress?.PostalCode?.Trim(),
            PhoneNumber = shippingAddress?.PhoneNumber?.Trim(),
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    protected virtual async Task<CdonOrder> SaveOrderRecordAsync(CdonAccount account, CdonOrder record,
        CdonApiOrder apiOrder, CdonOrderImportStatus importStatus, int orderId, CdonShipmentStatus shipmentStatus,
        string error)
    {
        var now = DateTime.UtcNow;
        // A null record means a new row is inserted, keyed by account and trimmed CDON order id.
        // Otherwise the given row is updated in place.
        var create = record is null;
        record ??= new()
        {
            AccountId = account.Id,
            CdonOrderId = CommonHelper.EnsureMaximumLength(apiOrder.Id.Trim(), 50),
            CreatedOnUtc = now
        };

        // Price is preferred, and TotalPrice is used only when Price is null. With no price at
        // all, the currency stays null and both amounts are 0.
        var price = apiOrder.Price ?? apiOrder.TotalPrice;
        record.StoreId = account.StoreId;
        record.OrderId = orderId;
        record.CustomerOrderId = CommonHelper.EnsureMaximumLength(apiOrder.CustomerOrderId?.Trim(), 50);
        record.ArticleId = CommonHelper.EnsureMaximumLength(apiOrder.ArticleId?.Trim(), 50);
        record.ArticleSku = CommonHelper.EnsureMaximumLength(apiOrder.ArticleSku?.Trim(), 100);
        record.Title = CommonHelper.EnsureMaximumLength(apiOrder.Title?.Trim(), 400);
        record.Quantity = apiOrder.Quantity;
        // The market is upper-cased and cut to 2 characters, and the currency is cut to 3.
        record.Market = CommonHelper.EnsureMaximumLength(apiOrder.Market?.Trim().ToUpperInvariant(), 2);
        record.CurrencyCode = CommonHelper.EnsureMaximumLength(price?.Currency?.Trim().ToUpperInvariant(), 3);
        record.Amount = price?.Amount ?? 0;
        record.VatAmount = price?.VatAmount ?? 0;
        record.CdonState = CommonHelper.EnsureMaximumLength(apiOrder.State?.Trim().ToUpperInvariant(), 20);
        record.DeliveryName = CommonHelper.EnsureMaximumLength(apiOrder.Delivery?.Name?.Trim(), 200);
        record.CarrierServiceCode = CommonHelper.EnsureMaximumLength(apiOrder.Delivery?.CarrierServiceCode?.Trim(), 100);
        record.Carrier = CommonHelper.EnsureMaximumLength(apiOrder.Delivery?.Carrier?.Trim(), 100);
        // Dates that are missing or unparseable keep the value already on the row instead of
        // clearing it.
        record.OrderPlacedUtc = ParseDate(apiOrder.CreatedAt) ?? record.OrderPlacedUtc;
        record.CdonUpdatedUtc = ParseDate(apiOrder.UpdatedAt) ?? record.CdonUpdatedUtc;
        record.FulfillmentDeadlineUtc = ParseDate(apiOrder.FulfillmentDeadline) ?? record.FulfillmentDeadlineUtc;
        record.ImportStatus = importStatus;
        record.ShipmentStatus = shipmentStatus;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.LastSeenOnUtc = now;
        record.UpdatedOnUtc = now;
        // AcceptedOnUtc is set the first time the row is saved in the accepted state and is never
        // overwritten after that.
        if (string.Equals(record.CdonState, CdonDefaults.OrderStateAccepted, StringComparison.InvariantCultureIgnoreCase))
            record.AcceptedOnUtc ??= now;

        if (create)
            await _cdonOrderService.InsertAsync(record);
        else
            await _cdonOrderService.UpdateAsync(record);

        return record;
    }
    #endregion
}
