/*
 * Builds the CdonManager with its services and adds shared helpers for debug logging, private
 * order notes and the license check. It also links CDON seller articles to local article rows and
 * creates sandbox test orders. LinkExistingArticlesAsync takes the shared _articleSyncLock and
 * pages through the account's CDON articles. It matches each article to a local row by SKU, or
 * else to a product by SKU or GTIN. It then updates or inserts rows and logs a summary.
 * CreateTestOrdersAsync groups the chosen article rows by account and orders one unit of each
 * article, but only on sandbox accounts.
 */
using System.Xml.XPath;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Shipping;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Models.Extensions;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Logger;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

/// <summary>
/// Cdon manager
/// </summary>
public partial class CdonManager
{
    #region Fields

    private readonly HashSet<int> _manualProductSyncInProgress = new();

    #endregion

    #region Ctor

    /// <summary>
    /// Only stores the injected services in fields. No work is done at construction.
    /// </summary>
    public CdonManager(AddressSettings addressSettings,
            CurrencySettings currencySettings,
            CustomerSettings customerSettings,
            ZENDATRALogger zendatraLogger,
            IAddressService addressService,
            ICountryService countryService,
            ICurrencyService currencyService,
            ICustomerService customerService,
            ICustomNumberFormatter customNumberFormatter,
            IEncryptionService encryptionService,
            IEventPublisher eventPublisher,
            ILanguageService languageService,
            ILogger logger,
            IOrderProcessingService orderProcessingService,
            IOrderService orderService,
            IProductAttributeFormatter productAttributeFormatter,
            IProductAttributeService productAttributeService,
            IProductService productService,
            IRepository<Product> productRepository,
            IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
            ISettingService settingService,
            IShipmentService shipmentService,
            IStaticCacheManager staticCacheManager,
            IStoreMappingService storeMappingService,
            IStoreService storeService,
            ITaxService taxService,
            TaxSettings taxSettings,
            CdonAccountService accountService,
            CdonArticleBuilder articleBuilder,
            CdonArticleService articleService,
            CdonHttpClient cdonHttpClient,
            CdonLogService logService,
            CdonOrderService cdonOrderService,
            TestDataPlugin vsn)
    {
        _addressSettings = addressSettings;
        _currencySettings = currencySettings;
        _customerSettings = customerSettings;
        _zendatraLogger = zendatraLogger;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _encryptionService = encryptionService;
        _eventPublisher = eventPublisher;
        _languageService = languageService;
        _logger = logger;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productRepository = productRepository;
        _productAttributeCombinationRepository = productAttributeCombinationRepository;
        _settingService = settingService;
        _shipmentService = shipmentService;
        _staticCacheManager = staticCacheManager;
        _storeMappingService = storeMappingService;
        _storeService = storeService;
        _taxService = taxService;
        _taxSettings = taxSettings;
        _accountService = accountService;
        _articleBuilder = articleBuilder;
        _articleService = articleService;
        _cdonHttpClient = cdonHttpClient;
        _logService = logService;
        _cdonOrderService = cdonOrderService;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    protected async Task LogMessageAsync(string message)
    {
        // Settings are loaded on every call. The message is written only when showDebugInfo is on.
        if ((await LoadSettingsAsync()).showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    protected async Task AddOrderNoteAsync(int orderId, string note)
    {
        // An id of zero or less is ignored, so callers can pass a missing order id without
        // checking.
        if (orderId <= 0)
            return;

        // Notes get a "CDON: " prefix and are never shown to the customer.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = orderId,
            Note = "CDON: " + note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>Returns a user-facing message when the plugin must not run; otherwise null.</summary>
    protected async Task<string?> CheckLicenseAsync()
    {
        // Any exception from the license check is returned as its message, so callers treat a
        // failing check as blocking, the same as an expired license.
        try
        {
            var licenseStatus = await _vsn.GetLicenseStatusAsync();
            // Only Expired and TrialExpired block. Every other status lets the caller continue.
            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
                return await _vsn.GetMessageAboutLicenceAsync();

            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    #endregion

    #region Links

    /// <summary>Look up articles in the CDON seller account by SKU + GTIN and link them by ArticleId.</summary>
    public virtual async Task<(int Linked, int Already, int Unknown, string Error)> LinkExistingArticlesAsync(int accountId)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account == null || !CdonAccountService.HasCredentials(account))
            return (0, 0, 0, "Choose an account with credentials.");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (0, 0, 0, licenseError);

        // Waits at most ManualRunWait for the lock. The finally block releases it only on the path
        // where it was acquired.
        if (!await _articleSyncLock.WaitAsync(CdonDefaults.ManualRunWait))
            return (0, 0, 0, "A sync is running in the background. Try again in a moment.");

        var linked = 0;
        var already = 0;
        var unknown = 0;
        var lines = new List<string>();
        string error = null;

        try
        {
            // Pages start at 1 and stop at MaxArticlePagesPerLink, on the first error, on an empty
            // page, or on a page shorter than the page size.
            var page = 1;
            while (page <= CdonDefaults.MaxArticlePagesPerLink)
            {
                var response = await _cdonHttpClient.GetArticlesAsync(account, page, CdonDefaults.ArticlesPageSize);
                if (!response.IsSuccess)
                {
                    error = response.Error;
                    await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Error,
                        "Failed to list CDON articles: " + response.Error,
                        response.FormatDetails());
                    break;
                }

                var cdonArticles = response.Data ?? [];
                if (cdonArticles.Count == 0)
                    break;

                // Loads all local rows for the page's SKUs in one call.
                var localRows = await _articleService.GetArticlesBySkusAsync(
                    account.Id,
                    cdonArticles.Select(item => item.Sku).ToList());

                // The SKU lookup ignores case, and duplicate SKUs keep the first row. It is
                // rebuilt for each page.
                var rowsBySku = localRows
                    .GroupBy(row => row.Sku, StringComparer.InvariantCultureIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

                foreach (var cdonArticle in cdonArticles)
                {
                    var sku = cdonArticle.Sku?.Trim();
                    // Articles without a SKU or an id cannot be matched and are counted as
                    // unknown.
                    if (string.IsNullOrEmpty(sku) || string.IsNullOrWhiteSpace(cdonArticle.Id))
                    {
                        unknown++;
                        lines.Add($"CDON {cdonArticle.Id}: SKU {cdonArticle.Sku} missing.");
                        continue;
                    }

                    CdonArticle row;
                    if (rowsBySku.TryGetValue(sku, out row))
                    {
                        // The same ArticleId on the row, ignoring case, counts as already linked.
                        // A different id is overwritten by the new CDON id.
                        if (string.Equals(row.ArticleId, cdonArticle.Id.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            already++;
                            continue;
                        }

                        LinkArticleRow(row, cdonArticle);
                        await _articleService.UpdateArticleAsync(row);
                        linked++;
                        continue;
                    }

                    // No local row has this SKU, so a product or combination is searched by SKU or
                    // GTIN.
                    var (product, combination) = await FindProductBySkuOrGtinRefAsync(account, cdonArticle);
                    if (product == null)
                    {
                        unknown++;
                        lines.Add($"CDON {cdonArticle.Id}: no product for SKU {sku} or GTIN {cdonArticle.Gtin}.");
                        continue;
                    }

                    row = await _articleService.GetArticleAsync(account.Id, product.Id, combination?.Id ?? 0);

                    // A skipped-product marker row is removed so the product can be linked as a
                    // normal article.
                    if (IsSkippedProductMarker(row))
                    {
                        await _articleService.DeleteArticleAsync(row);
                        row = null;
                    }

                    if (row != null)
                    {
                        // A row that already has an ArticleId under a different SKU is counted as
                        // already linked and left unchanged.
                        if (!string.IsNullOrEmpty(row.ArticleId))
                        {
                            already++;
                            lines.Add($"CDON {cdonArticle.Id}: SKU {sku} product #{product.Id} already has ArticleId {row.ArticleId} linked to row {row.Sku}.");
                            continue;
                        }

                        row.Sku = CommonHelper.EnsureMaximumLength(sku, CdonDefaults.MaxSkuLength);
                        LinkArticleRow(row, cdonArticle);
                        await _articleService.UpdateArticleAsync(row);
                        // The new SKU is added to the page lookup, so a later article on the same
                        // page with the same SKU updates this row.
                        rowsBySku[sku] = row;
                        linked++;
                        continue;
                    }

                    var now = DateTime.UtcNow;
                    row = new CdonArticle
                    {
                        AccountId = account.Id,
                        ProductId = product.Id,
                        CombinationId = combination?.Id ?? 0,
                        Sku = CommonHelper.EnsureMaximumLength(sku, CdonDefaults.MaxSkuLength),
                        CreatedOnUtc = now,
                        UpdatedOnUtc = now
                    };
                    LinkArticleRow(row, cdonArticle);
                    await _articleService.InsertArticleAsync(row);
                    rowsBySku[sku] = row;
                    linked++;
                }

                // A page shorter than ArticlesPageSize is the last page.
                if (cdonArticles.Count < CdonDefaults.ArticlesPageSize)
                    break;

                page++;
            }
        }
        catch (Exception ex)
        {
            // On an exception, the counts reached so far and rows already saved are kept. The
            // error is returned with them.
            error = ex.Message;
            await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Error,
                "Failed to link CDON articles: " + ex.Message,
                ex.ToString());
        }
        finally
        {
            _articleSyncLock.Release();
        }

        // The summary is always logged, even after an error. Unknown articles raise it to a
        // warning, and only the first 1000 detail lines are kept.
        await _logService.LogAsync(account, CdonLogType.Article,
            unknown > 0 ? CdonLogLevel.Warning : CdonLogLevel.Information,
            $"Linked {linked}, already linked {already}, unknown {unknown}.",
            lines.Any() ? string.Join(Environment.NewLine, lines.Take(1000)) : null);

        return (linked, already, unknown, error);
    }

    #endregion

    #region Test orders

    /// <summary>Create test orders in sandbox for chosen linked articles.</summary>
    public virtual async Task<(IList<string> OrderIds, IList<string> Errors)> CreateTestOrdersAsync(IList<int> articleIds)
    {
        var orderIds = new List<string>();
        var errors = new List<string>();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            errors.Add(licenseError);
            return (orderIds, errors);
        }

        // At most MaxRowsPerAdminRequest of the requested rows are processed.
        var articles = (await _articleService.GetArticlesByIdsAsync(articleIds))
            .Take(CdonDefaults.MaxRowsPerAdminRequest)
            .ToList();

        // Each account is checked once for credentials and sandbox mode, and a failure skips all
        // of that account's articles.
        foreach (var group in articles.GroupBy(article => article.AccountId))
        {
            var account = await _accountService.GetAccountByIdAsync(group.Key);
            if (account == null || !CdonAccountService.HasCredentials(account))
            {
                errors.Add("Account not found or missing credentials.");
                continue;
            }

            if (!account.UseSandbox)
            {
                errors.Add($"{account.Name}: test orders are only available in Sandbox.");
                continue;
            }

            foreach (var article in group)
            {
                if (string.IsNullOrEmpty(article.ArticleId))
                {
                    errors.Add($"{article.Sku}: missing ArticleId.");
                    continue;
                }

                // Orders one unit of each linked article.
                var response = await _cdonHttpClient.CreateTestOrderAsync(account, article.ArticleId, 1);
                if (!response.IsSuccess || string.IsNullOrWhiteSpace(response.Data?.Id))
                {
                    errors.Add($"{article.Sku}: {response.Error ?? "failed"}");
                    await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Error,
                        $"create test order {article.Sku} failed: {response.Error}",
                        response.FormatDetails(), productId: article.ProductId, sku: article.Sku);
                    // Rate limiting stops the remaining articles of this account, and the next
                    // account is still tried.
                    if (response.IsRateLimited)
                        break;

                    continue;
                }

                orderIds.Add(response.Data.Id.Trim());
                await _logService.LogAsync(account, CdonLogType.Article, CdonLogLevel.Information,
                    $"Test order {response.Data.Id} created for {article.Sku}.",
                    response.FormatDetails(), productId: article.ProductId, sku: article.Sku);
            }
        }

        return (orderIds, errors);
    }

    #endregion
}
