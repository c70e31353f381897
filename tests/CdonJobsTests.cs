/*
 * Integration tests for the CDON marketplace jobs run a real CdonManager against a CDON merchant
 * API app started in the same process and a test host with its own data store. One class fixture
 * starts both once for the whole class and seeds a store, currencies, customer roles, a language
 * and settings. Each test creates its own accounts with unique merchant ids, so the shops kept in
 * the API app's data do not collide between tests. TestCdonManager exposes the protected methods,
 * and uses reflection for the private ones, so tests can run the work that sits behind the licence
 * check. The public gated methods are asserted to return only the licence message. A typical test
 * inserts products, enqueues and uploads them, creates orders through the API client, imports
 * them, and then checks both the store rows and the API-side data.
 */
using System.Reflection;
using CdonApi;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Logger;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Cdon.Tests;

/// <summary>
/// The CDON merchant API stand-in started on a free loopback port, and the stand-in host (its CDON and licence server settings point there)
/// with a store, currencies for all markets but the last one, customer roles and a language
/// </summary>
public sealed class CdonJobsFixture : IAsyncLifetime
{
    /// <summary>
    /// Kept so DisposeAsync can stop and dispose the app after the last test in the class.
    /// </summary>
    public WebApplication Api { get; private set; }
    /// <summary>
    /// Tests read and change this object directly (shops, categories, quotas), and the changes show
    /// up on the next HTTP call to the app.
    /// </summary>
    public CdonData Data { get; private set; }
    public TestHost Host { get; private set; }
    public Store Store { get; private set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free loopback port. The log level keeps the app's output down
        // to warnings.
        Api = CdonApiApp.Build(["--urls", "http://127.0.0.1:0", "--ProcessingSeconds", "0", "--Logging:LogLevel:Default", "Warning"]);
        // The app must be started before its address is read, because with port 0 the real port is
        // only bound on start.
        await Api.StartAsync();
        Data = Api.Services.GetRequiredService<CdonData>();
        var address = CdonApiApp.GetAddress(Api);
        // Both base addresses point at the same app, so licence checks also go to it. Only the
        // CDON address gets a trailing slash.
        Host = new TestHost(new Dictionary<string, string> { ["CdonApi:BaseAddress"] = address + "/", ["LicenseServer:BaseAddress"] = address });

        // InsertAsync returns the inserted entities as a list. Element 0 is the stored store with
        // its Id set.
        Store = (await Host.InsertAsync(new Store { Name = "Shop", Url = "https://shop.example/" }))[0];
        // This currency becomes the primary store currency when the settings are saved below.
        var primary = (await Host.InsertAsync(new Currency { Name = "Primary", CurrencyCode = "PRI", Rate = 1, Published = true }))[0];
        // SkipLast(1) leaves out the last market's currency. The connection test depends on that
        // gap to get a warning. For example, with three markets only two currencies are inserted
        // here.
        foreach (var market in CdonDefaults.Markets.SkipLast(1))
            await Host.InsertAsync(new Currency { Name = market.CountryName, CurrencyCode = market.CurrencyCode, Rate = 1, Published = true });
        // Registered and Guests are inserted as active system roles under their
        // NopCustomerDefaults system names.
        await Host.InsertAsync(new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName, Active = true, IsSystemRole = true },
            new CustomerRole { Name = "Guests", SystemName = NopCustomerDefaults.GuestsRoleName, Active = true, IsSystemRole = true });
        await Host.InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", Published = true });

        var settingService = Host.Get<ISettingService>();
        // The primary currency's Id is only known after the insert above, so this setting must be
        // saved after it.
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = primary.Id });
        // MaxAttempts 2 is what makes the status-refresh test abandon a failing row on its second
        // refresh. ArticlesPerRun and PriceStockPerRun are set high enough for every batch these
        // tests create.
        await settingService.SaveSettingAsync(new CdonMarketplaceSettings { MaxAttempts = 2, ArticlesPerRun = 100, PriceStockPerRun = 100 });
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the API app is stopped and disposed.
        Host.Dispose();
        await Api.StopAsync();
        await Api.DisposeAsync();
    }
}

/// <summary>
/// Test-only manager: exposes the code that runs behind the licence check of the gated jobs
/// </summary>
public class TestCdonManager(AddressSettings addressSettings, CurrencySettings currencySettings, CustomerSettings customerSettings,
    ZENDATRALogger zendatraLogger, IAddressService addressService, ICountryService countryService, ICurrencyService currencyService,
    ICustomerService customerService, ICustomNumberFormatter customNumberFormatter, IEncryptionService encryptionService,
    IEventPublisher eventPublisher, ILanguageService languageService, ILogger logger, IOrderProcessingService orderProcessingService,
    IOrderService orderService, IProductAttributeFormatter productAttributeFormatter, IProductAttributeService productAttributeService,
    IProductService productService, IRepository<Product> productRepository, IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
    ISettingService settingService, IShipmentService shipmentService, IStaticCacheManager staticCacheManager, IStoreMappingService storeMappingService,
    IStoreService storeService, ITaxService taxService, TaxSettings taxSettings, CdonAccountService accountService, CdonArticleBuilder articleBuilder,
    CdonArticleService articleService, CdonHttpClient cdonHttpClient, CdonLogService logService, CdonOrderService cdonOrderService, TestDataPlugin vsn)
    : CdonManager(addressSettings, currencySettings, customerSettings, zendatraLogger, addressService, countryService, currencyService, customerService,
        customNumberFormatter, encryptionService, eventPublisher, languageService, logger, orderProcessingService, orderService, productAttributeFormatter,
        productAttributeService, productService, productRepository, productAttributeCombinationRepository, settingService, shipmentService, staticCacheManager,
        storeMappingService, storeService, taxService, taxSettings, accountService, articleBuilder, articleService, cdonHttpClient, logService, cdonOrderService, vsn)
{
    // Forwards to the protected refresh method and returns its bool unchanged.
    public Task<bool> RefreshRowsAsync(CdonAccount account, IList<CdonArticle> articles, CdonRunResult result) => RefreshArticleRowsAsync(account, articles, result);

    // Runs the order import for one account without going through the public gated entry point.
    public Task ImportAsync(CdonAccount account, CdonRunResult result) => ImportAccountOrdersAsync(account, result);

    // Always passes false as the third argument to FulfilOrderAsync.
    public Task<(bool? Success, string Error, bool RateLimited)> FulfilAsync(CdonAccount account, CdonOrder record) => FulfilOrderAsync(account, record, false);

    // Static pass-through, so tests can link a row to an API article without a manager instance.
    public static void Link(CdonArticle row, V1Article cdonArticle) => LinkArticleRow(row, cdonArticle);

    /// <summary>Calls a private method of the manager (the ones the gated jobs call after their licence check)</summary>
    public Task<T> CallAsync<T>(string name, params object[] args) =>
        (Task<T>)typeof(CdonManager).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, args);
}

/// <summary>
/// xUnit creates a new instance of this class for each test but shares the single fixture. Static
/// fields and the fixture's data therefore persist across tests, and isolation comes from unique
/// names and merchant ids.
/// </summary>
public class CdonJobsTests(CdonJobsFixture fixture) : IClassFixture<CdonJobsFixture>
{
    /// <summary>
    /// Captured once when the class is first used. It serves as the created, updated and shipped
    /// timestamp in these tests.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;
    /// <summary>
    /// A shared counter behind Unique and the generated GTINs. It is incremented with Interlocked
    /// so values stay distinct even if tests run concurrently.
    /// </summary>
    private static int _number;

    private TestHost Host => fixture.Host;
    /// <summary>
    /// Resolved from the host on each access rather than cached in a field.
    /// </summary>
    private CdonHttpClient Client => Host.Get<CdonHttpClient>();
    /// <summary>
    /// ActivatorUtilities fills the constructor from the host's container, and each call returns a
    /// separate manager instance.
    /// </summary>
    private TestCdonManager NewManager() => ActivatorUtilities.CreateInstance<TestCdonManager>(Host.Get<IServiceProvider>());
    /// <summary>
    /// For example, with the counter at 6, Unique("SKU") returns "SKU-7".
    /// </summary>
    private static string Unique(string name) => $"{name}-{Interlocked.Increment(ref _number)}";

    #region Utilities

    /// <summary>
    /// Builds a sandbox account with every sync option on, Manual article mode and SKU as the
    /// product key. The merchantId parameter lets two accounts share one shop in the API app.
    /// </summary>
    private async Task<CdonAccount> AccountAsync(Action<CdonAccount> set = null, string merchantId = null)
    {
        var account = new CdonAccount
        {
            Name = Unique("Account"), Active = true, StoreId = fixture.Store.Id, MerchantId = merchantId ?? Unique("merchant"), ApiToken = "token",
            UseSandbox = true, SellInSweden = true, SellInDenmark = true, ProductKey = ProductKey.Sku, ArticleMode = ArticleMode.Manual,
            ShippingTimeMin = 1, ShippingTimeMax = 3, UploadPrices = true, UploadStock = true, ImportOrders = true, UploadShipments = true,
            CancelOnCdon = true, UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct, CreatedOnUtc = Now, UpdatedOnUtc = Now
        };
        // Runs after the defaults are set, so the caller's changes win, and before the insert, so
        // they are stored.
        set?.Invoke(account);
        // Returns the stored entity from the insert, which carries the new Id.
        return (await Host.InsertAsync(account))[0];
    }

    private async Task<Product> ProductAsync(Action<Product> set = null)
    {
        // The unique SKU lets tests find the matching row and the matching article in the API
        // app's data.
        var sku = Unique("SKU");
        var product = new Product
        {
            ProductType = ProductType.SimpleProduct, VisibleIndividually = true, Published = true, Name = "Product " + sku,
            FullDescription = $"<p>The full description of {sku}.</p>", Sku = sku, Price = 100, ManageInventoryMethod = ManageInventoryMethod.ManageStock,
            StockQuantity = 10, OrderMinimumQuantity = 1, OrderMaximumQuantity = 100, CreatedOnUtc = Now, UpdatedOnUtc = Now
        };
        // Applied before the insert, so overrides such as a GTIN are saved with the product.
        set?.Invoke(product);
        await Host.InsertAsync(product);
        // Each product gets one picture record with a JPEG MIME type, linked to it through a
        // ProductPicture row.
        var picture = (await Host.InsertAsync(new Picture { MimeType = "image/jpeg", SeoFilename = sku.ToLowerInvariant() }))[0];
        await Host.InsertAsync(new ProductPicture { ProductId = product.Id, PictureId = picture.Id });
        return product;
    }

    /// <summary>
    /// Re-reads the rows from the repository, so callers see what was persisted. Single throws
    /// unless exactly one row exists for each account and product pair. The results follow the
    /// order of the products argument.
    /// </summary>
    private List<CdonArticle> Rows(CdonAccount account, params Product[] products) => products
        .Select(product => Host.Get<IRepository<CdonArticle>>().Table.Single(row => row.AccountId == account.Id && row.ProductId == product.Id))
        .ToList();

    /// <summary>Adds the products to the account's queue ("add products"), then runs the upload behind the licence check</summary>
    private async Task<(List<CdonArticle> Rows, CdonRunResult Result)> UploadAsync(TestCdonManager manager, CdonAccount account, params Product[] products)
    {
        // Enqueueing creates the rows for the account. Any error here fails the test before the
        // upload starts.
        var (_, errors) = await manager.EnqueueProductsAsync(account.Id, products.Select(product => product.Id).ToList());
        Assert.Empty(errors);
        var result = new CdonRunResult();
        // The rows are read after enqueueing so they exist. They are read again after the batch to
        // pick up the status and article id it stored.
        await manager.CreateArticleBatchAsync(Rows(account, products), account, result);
        return (Rows(account, products), result);
    }

    /// <summary>
    /// Looks in the API app's shop for this merchant and sandbox flag. Returns null when no article
    /// has the SKU.
    /// </summary>
    private StoredArticle OnCdon(CdonAccount account, string sku) =>
        fixture.Data.GetShop(account.MerchantId, account.UseSandbox).Articles.SingleOrDefault(article => article.Sku == sku);

    private static CreateArticle CdonOnlyArticle(string sku, string gtin = null)
    {
        // The article is built for the first market only: one title, one description, one price
        // and one shipping time.
        var market = CdonDefaults.Markets[0];
        return new CreateArticle
        {
            Sku = sku, Gtin = gtin, Status = CdonDefaults.ArticleStatusForSale, Quantity = 3, MainImage = $"https://images.example/{sku}.jpg", Markets = [market.Code],
            Title = [new() { Language = market.Culture, Value = "Article " + sku }], Description = [new() { Language = market.Culture, Value = "The description of " + sku }],
            Price = [new() { Market = market.Code, Value = new() { AmountIncludingVat = 50, Currency = market.CurrencyCode } }],
            ShippingTime = [new() { Market = market.Code, Min = 1, Max = 3 }]
        };
    }

    /// <summary>A sandbox test order on CDON for the row's article</summary>
    private async Task<CdonApiOrder> CdonOrderAsync(CdonAccount account, string articleId, int quantity = 1)
    {
        // Creates a sandbox test order through the client. The response's error text becomes the
        // assertion message if the call fails.
        var response = await Client.CreateTestOrderAsync(account, articleId, quantity);
        Assert.True(response.IsSuccess, response.Error);
        // Reads the order back by the id returned from creation, to get its full data.
        return (await Client.GetOrderAsync(account, response.Data.Id)).Data;
    }

    /// <summary>An account with one uploaded product and one CDON order of it, imported as a store order</summary>
    private async Task<(TestCdonManager Manager, CdonAccount Account, CdonOrder Record, Order Order)> ImportedOrderAsync(Action<CdonAccount> set = null)
    {
        var manager = NewManager();
        var account = await AccountAsync(set);
        var (rows, _) = await UploadAsync(manager, account, await ProductAsync());
        var apiOrder = await CdonOrderAsync(account, rows[0].ArticleId);
        await manager.ImportAsync(account, new CdonRunResult());
        // The import record is looked up by the CDON order id, and its OrderId leads to the store
        // order.
        var record = await Host.Get<CdonOrderService>().GetByCdonOrderIdAsync(apiOrder.Id);
        return (manager, account, record, await Host.Get<IOrderService>().GetOrderByIdAsync(record.OrderId));
    }

    /// <summary>
    /// Returns the text of every note on the order, in no set order.
    /// </summary>
    private List<string> Notes(int orderId) =>
        Host.Get<IRepository<OrderNote>>().Table.Where(note => note.OrderId == orderId).Select(note => note.Note).ToList();

    /// <summary>
    /// This is the text the gated public methods return as their error in these tests. Several
    /// tests compare against it.
    /// </summary>
    private async Task<string> LicenceMessageAsync() => await Host.Get<TestDataPlugin>().GetMessageAboutLicenceAsync();

    #endregion

    [Fact]
    public async Task TestConnection_ReadsShippingConfigurationsAndCarriers_WarnsAboutMissingCurrencies()
    {
        // Turns on a third market in addition to the two enabled by default.
        var account = await AccountAsync(account => account.SellInNorway = true);

        // Calls the public method directly. The test expects it to return a count, an error and a
        // warning, and to fill the account's ConnectionInfo.
        var (count, error, warning) = await NewManager().TestConnectionAsync(account);

        Assert.Null(error);
        // The count is expected to match the number of defined markets.
        Assert.Equal(CdonDefaults.Markets.Count, count);
        Assert.Contains(CdonDefaults.CommonCarrierNames[0], account.ConnectionInfo);
        // The warning should name the last market's currency, which the fixture never inserted,
        // and not the first market's currency, which it did insert.
        Assert.Contains(CdonDefaults.Markets[^1].CurrencyCode, warning);
        Assert.DoesNotContain(CdonDefaults.Markets[0].CurrencyCode, warning);
    }

    [Fact]
    public async Task CategoryTree_LoadsFromCdon_IsSearched_AndReloadedAfterClearingTheCache()
    {
        var manager = NewManager();
        var account = await AccountAsync();

        var (tree, error) = await manager.GetCategoryTreeAsync(account);
        Assert.Null(error);
        Assert.Equal(fixture.Data.Categories.Count, tree.Count);
        // The breadcrumb joins the category path's names with " > ".
        Assert.Equal("Electronics > Computers > Laptops", tree.Single(node => node.Id == "123").Breadcrumb);
        // A multi-word query is expected to match only the laptops category.
        Assert.Equal(["123"], (await manager.SearchCategoriesAsync(account, "computers laptops")).Categories.Select(node => node.Id));

        // Added straight to the API app's data. The finally block removes it again so other tests
        // see the original list.
        fixture.Data.Categories.Add(new CdonCategory { Id = 31, Name = "Puzzles", Path = "3.31", SearchFriendlyName = "puzzles" });
        try
        {
            // The tree is still served from the cache, so the new category is not found until the
            // cache is cleared.
            Assert.Empty((await manager.SearchCategoriesAsync(account, "puzzles")).Categories);
            await manager.ClearCategoryCacheAsync(account.Id);
            // After clearing, the tree is fetched again and the new category is found with its
            // full breadcrumb.
            Assert.Equal("Toys & Games > Puzzles", (await manager.SearchCategoriesAsync(account, "puzzles")).Categories.Single().Breadcrumb);
        }
        finally
        {
            fixture.Data.Categories.RemoveAll(category => category.Id == 31);
        }
    }

    [Fact]
    public async Task CreateArticles_SubmitsValidOnes_FailsRejectedOnes_LinksAlreadyExistingOnes()
    {
        var manager = NewManager();
        var account = await AccountAsync();
        var valid = await ProductAsync();
        // A GTIN that the API rejects, as the "gtin" error asserted below shows.
        var rejected = await ProductAsync(product => product.Gtin = "12345678901231");
        var existing = await ProductAsync();
        // A second account on the same merchant uploads this product first, so its SKU already
        // exists in that shop before the main upload.
        var (otherRows, _) = await UploadAsync(manager, await AccountAsync(merchantId: account.MerchantId), existing);

        // One upload carrying three products checks all three outcomes in a single batch.
        var (rows, result) = await UploadAsync(manager, account, valid, rejected, existing);

        Assert.Equal(CdonArticleStatus.Submitted, rows[0].Status);
        Assert.Equal(OnCdon(account, valid.Sku).Id, rows[0].ArticleId);
        // A rejected article leaves the row in Error with the API's message, and nothing is stored
        // for it on CDON.
        Assert.Equal(CdonArticleStatus.Error, rows[1].Status);
        Assert.Contains("gtin", rows[1].LastError);
        Assert.Null(OnCdon(account, rejected.Sku));
        // The existing article is linked, and the row takes its id rather than creating a new one.
        Assert.Equal(otherRows[0].ArticleId, rows[2].ArticleId);
        Assert.Equal(CdonArticleStatus.Submitted, rows[2].Status);
        // A non-null Action means the linked article also received an update call.
        Assert.NotNull(OnCdon(account, existing.Sku).Action);
        // Only the rejected product counts as failed.
        Assert.Equal(1, result.Failed);
    }

    [Fact]
    public async Task UpdateArticles_SkipsAnUnchangedHash_SendsChangedData()
    {
        var manager = NewManager();
        var account = await AccountAsync();
        var product = await ProductAsync();
        await UploadAsync(manager, account, product);

        var unchanged = new CdonRunResult();
        // Running the batch again with unchanged product data is skipped by the stored hash. No
        // action reaches CDON.
        await manager.CreateArticleBatchAsync(Rows(account, product), account, unchanged);
        Assert.Equal((1, 0), (unchanged.Skipped, unchanged.Succeeded));
        Assert.Null(OnCdon(account, product.Sku).Action);

        product.Name = "Renamed " + product.Sku;
        // The renamed product is saved straight through the repository, so the next batch sees a
        // different hash.
        await Host.Get<IRepository<Product>>().UpdateAsync(product, false);
        var changed = new CdonRunResult();
        await manager.CreateArticleBatchAsync(Rows(account, product), account, changed);

        Assert.Equal((0, 1), (changed.Skipped, changed.Succeeded));
        // The new name is read from the title stored for the article in the API app's data.
        Assert.Equal(product.Name, (string)OnCdon(account, product.Sku).Data["title"][0]["value"]);
        Assert.Equal(CdonArticleStatus.Submitted, Rows(account, product)[0].Status);
    }

    [Fact]
    public async Task StatusRefresh_OkIsActive_FailedRetriesThenAbandons_UnreportedIsReadBySku_AndRemovedOnCdon()
    {
        var manager = NewManager();
        var account = await AccountAsync();
        var (ok, failed, deleted) = (await ProductAsync(), await ProductAsync(), await ProductAsync());
        // The failed product is enqueued first, so SetCategoryAsync has a row to change.
        await manager.EnqueueProductsAsync(account.Id, [failed.Id]);
        // The category id is one the API reports as invalid, as the assert on InvalidCategoryCode
        // below shows. The call returns 1 for the single queued row.
        Assert.Equal(1, await manager.SetCategoryAsync(account.Id, failed.Id, "999"));
        var (rows, _) = await UploadAsync(manager, account, ok, failed, deleted);
        // The third article is deleted directly on CDON, and its row is then marked Active, so the
        // refresh has to notice that the article is gone.
        await Client.UpdateArticlesAsync(account, new UpdateArticleRequest { Actions = [new() { Sku = deleted.Sku, Action = CdonDefaults.ActionDeleteArticle }] });
        rows[2].Status = CdonArticleStatus.Active;
        await Host.Get<CdonArticleService>().UpdateArticleAsync(rows[2]);

        // The refresh result is not checked. Only the stored rows are asserted.
        await manager.RefreshRowsAsync(account, Rows(account, ok, failed, deleted), new CdonRunResult());

        rows = Rows(account, ok, failed, deleted);
        Assert.Equal((CdonArticleStatus.Active, CdonDefaults.ArticleStatusForSale), (rows[0].Status, rows[0].CdonStatus));
        Assert.Equal((CdonArticleStatus.Error, 1), (rows[1].Status, rows[1].Attempts));
        Assert.Contains(CdonHandler.InvalidCategoryCode, rows[1].LastError);
        // After the first failure, the next attempt is expected about five minutes later. The
        // window of 4 to 6 minutes allows for run time.
        Assert.InRange(rows[1].NextAttemptOnUtc.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
        Assert.Equal(CdonArticleStatus.Removed, rows[2].Status);

        // A second refresh reaches MaxAttempts 2, so the row is abandoned and its next attempt
        // time is cleared.
        await manager.RefreshRowsAsync(account, Rows(account, failed), new CdonRunResult());
        Assert.Equal((CdonArticleStatus.Abandoned, null), (Rows(account, failed)[0].Status, Rows(account, failed)[0].NextAttemptOnUtc));
    }

    [Fact]
    public async Task RemoveArticles_DeletesThemOnCdon_AnArticleCdonNoLongerHasCountsAsRemoved()
    {
        var manager = NewManager();
        var account = await AccountAsync();
        var products = new[] { await ProductAsync(), await ProductAsync() };
        var (rows, _) = await UploadAsync(manager, account, products);
        // The public entry point is blocked by the licence check, and the licence message is its
        // only error.
        Assert.Equal([await LicenceMessageAsync()], (await manager.RemoveArticlesAsync(rows.Select(row => row.Id).ToList())).Errors);
        // One of the two articles is deleted on CDON beforehand, to show that a missing article
        // still counts as removed.
        await Client.UpdateArticlesAsync(account, new UpdateArticleRequest { Actions = [new() { Sku = rows[1].Sku, Action = CdonDefaults.ActionDeleteArticle }] });

        var result = new CdonRunResult();
        // The private removal method is called by reflection with the same arguments the gated job
        // would pass.
        await manager.CallAsync<bool>("TryRemoveArticlesAsync", account, rows, result);

        // Both rows count as succeeded, including the one CDON no longer had.
        Assert.Equal(2, result.Succeeded);
        Assert.All(Rows(account, products), row => Assert.Equal(CdonArticleStatus.Removed, row.Status));
        // The shop belongs only to this account, so it must end up with no articles.
        Assert.Empty(fixture.Data.GetShop(account.MerchantId, true).Articles);
    }

    [Fact]
    public async Task LinkExistingArticles_FindsTheProductBySkuOrGtin_AndLinksTheRow()
    {
        var manager = NewManager();
        var account = await AccountAsync();
        var bySku = await ProductAsync();
        // A unique 13-digit GTIN: the fixed prefix followed by the counter padded to ten digits.
        var byGtin = await ProductAsync(product => product.Gtin = $"735{Interlocked.Increment(ref _number):D10}");
        // The first product reaches CDON with its own SKU, uploaded through another account on the
        // same merchant.
        await UploadAsync(manager, await AccountAsync(merchantId: account.MerchantId), bySku);
        // The second product's GTIN is attached to a CDON-only article that has a different,
        // unique SKU, so only the GTIN can match it.
        await Client.CreateArticlesAsync(account, new CreateArticleRequest { Articles = [CdonOnlyArticle(Unique("CDON"), byGtin.Gtin)] });
        // The public linking method stops at the licence check and returns its message.
        Assert.Equal(await LicenceMessageAsync(), (await manager.LinkExistingArticlesAsync(account.Id)).Error);

        var foundIds = new List<int>();
        // Reads the first page of the shop's articles. The test expects exactly the two articles
        // created above, in creation order.
        foreach (var cdonArticle in (await Client.GetArticlesAsync(account, 1, CdonDefaults.ArticlesPageSize)).Data)
        {
            // The private finder is called by reflection. Simple products have no attribute
            // combination, so the second value stays null.
            var (found, combination) = await manager.CallAsync<(Product, ProductAttributeCombination)>("FindProductBySkuOrGtinRefAsync", account, cdonArticle);
            Assert.Null(combination);
            foundIds.Add(found.Id);

            var row = new CdonArticle { AccountId = account.Id, ProductId = found.Id, Sku = cdonArticle.Sku };
            TestCdonManager.Link(row, cdonArticle);
            // Linking copies the article id and quantity to the row and marks it Active.
            Assert.Equal((cdonArticle.Id, CdonArticleStatus.Active, cdonArticle.Quantity), (row.ArticleId, row.Status, row.LastStock));
            // The stored prices start with the first market's code and a colon.
            Assert.StartsWith(CdonDefaults.Markets[0].Code + ":", row.LastPrices);
        }
        // Confirms one product was found by SKU and the other by GTIN, in creation order.
        Assert.Equal([bySku.Id, byGtin.Id], foundIds);
    }

    [Fact]
    public async Task PriceStockSync_ExportDataSendsOnlyWhatChanged()
    {
        var manager = NewManager();
        var account = await AccountAsync();
        var product = await ProductAsync();
        await UploadAsync(manager, account, product);
        // The assertions below keep reading this same stored object after each export, so they see
        // what each call changed.
        var onCdon = OnCdon(account, product.Sku);

        var nothing = new CdonRunResult();
        await manager.ExportDataAsync(account, nothing, Rows(account, product));
        // With nothing changed since the upload, nothing is processed and no action reaches CDON.
        Assert.Equal(0, nothing.Processed);
        Assert.Null(onCdon.Action);

        product.Price = 120;
        await Host.Get<IRepository<Product>>().UpdateAsync(product, false);
        await manager.ExportDataAsync(account, new CdonRunResult(), Rows(account, product));
        Assert.Equal(CdonDefaults.ActionUpdatePrice, onCdon.Action);
        // The new price is sent as the amount including VAT.
        Assert.Equal(120m, (decimal)onCdon.Data["price"][0]["value"]["amount_including_vat"]);
        // The row keeps the last sent price formatted with two decimals.
        Assert.Contains("120.00", Rows(account, product)[0].LastPrices);

        product.StockQuantity = 4;
        await Host.Get<IRepository<Product>>().UpdateAsync(product, false);
        await manager.ExportDataAsync(account, new CdonRunResult(), Rows(account, product));
        // A stock change is sent as a quantity update, separate from the price action.
        Assert.Equal((CdonDefaults.ActionUpdateQuantity, 4), (onCdon.Action, (int)onCdon.Data["quantity"]));
        Assert.Equal(4, Rows(account, product)[0].LastStock);
    }

    [Fact]
    public async Task OrderImport_CreatesTheStoreOrder_WithCustomerAddressesItemNotes_AndAdjustsInventory()
    {
        var manager = NewManager();
        var account = await AccountAsync();
        var product = await ProductAsync();
        var (rows, _) = await UploadAsync(manager, account, product);
        // The order is for two units of the uploaded product.
        var apiOrder = await CdonOrderAsync(account, rows[0].ArticleId, 2);
        // The public import stops at the licence check. The protected import below does the actual
        // work.
        Assert.Equal([await LicenceMessageAsync()], (await manager.ImportOrdersAsync(account.Id)).Errors);

        var result = new CdonRunResult();
        await manager.ImportAsync(account, result);

        var record = await Host.Get<CdonOrderService>().GetByCdonOrderIdAsync(apiOrder.Id);
        var order = await Host.Get<IOrderService>().GetOrderByIdAsync(record.OrderId);
        var item = Host.Get<IRepository<OrderItem>>().Table.Single(orderItem => orderItem.OrderId == order.Id);
        var address = await Host.Get<IAddressService>().GetAddressByIdAsync(order.ShippingAddressId.Value);
        // One order is imported, recorded as Imported and waiting for shipment.
        Assert.Equal((1, CdonOrderImportStatus.Imported, CdonShipmentStatus.WaitingForShipment), (result.Succeeded, record.ImportStatus, record.ShipmentStatus));
        // The total 200 is 2 units times the product price of 100.
        Assert.Equal((200m, product.Id, 2), (order.OrderTotal, item.ProductId, item.Quantity));
        Assert.Equal((apiOrder.ShippingAddress.LastName, apiOrder.ShippingAddress.City), (address.LastName, address.City));
        // Shipping and billing are stored as separate address records.
        Assert.NotEqual(order.ShippingAddressId, order.BillingAddressId);
        // The order belongs to the default virtual customer, identified by its email.
        Assert.Equal(CdonDefaults.DefaultVirtualCustomerEmail, (await Host.Get<IRepository<Customer>>().GetByIdAsync(order.CustomerId)).Email);
        Assert.Contains(Notes(order.Id), note => note.Contains(apiOrder.Id));
        // Stock drops from 10 to 8 by the two ordered units.
        Assert.Equal(8, (await Host.Get<IProductService>().GetProductByIdAsync(product.Id)).StockQuantity);
    }

    [Fact]
    public async Task OrderImport_SkipsOrdersBeforeTheStartDate_AndAppliesTheUnknownProductBehaviour()
    {
        // Each call uses a new account and an article created only on CDON under a new SKU, so no
        // store product matches the ordered article.
        async Task<(CdonOrder Record, Product Product)> ImportUnknownAsync(Action<CdonAccount> set)
        {
            var account = await AccountAsync(set);
            var sku = Unique("UNKNOWN");
            var created = await Client.CreateArticlesAsync(account, new CreateArticleRequest { Articles = [CdonOnlyArticle(sku)] });
            var apiOrder = await CdonOrderAsync(account, created.Data.Success.Single().Id);
            await NewManager().ImportAsync(account, new CdonRunResult());
            var record = await Host.Get<CdonOrderService>().GetByCdonOrderIdAsync(apiOrder.Id);
            var item = Host.Get<IRepository<OrderItem>>().Table.SingleOrDefault(orderItem => orderItem.OrderId == record.OrderId);
            // The product is null when no order item was created.
            return (record, item is null ? null : await Host.Get<IProductService>().GetProductByIdAsync(item.ProductId));
        }

        // A start date one day ahead makes the order older than the start, so it is skipped and no
        // store order is made (OrderId stays 0).
        var early = await ImportUnknownAsync(account => account.ImportOrdersFromUtc = DateTime.UtcNow.AddDays(1));
        Assert.Equal((CdonOrderImportStatus.Skipped, 0), (early.Record.ImportStatus, early.Record.OrderId));
        Assert.Contains("start date", early.Record.LastError);

        var created = await ImportUnknownAsync(account => account.UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct);
        // The created product's SKU is the prefix plus the article SKU, and the product is left
        // unpublished.
        Assert.Equal((CdonDefaults.UnknownProductSkuPrefix + created.Record.ArticleSku, false), (created.Product.Sku, created.Product.Published));

        var virtualProduct = await ImportUnknownAsync(account => account.UnknownProductBehaviour = UnknownProductBehaviour.UseOneVirtualProduct);
        // All unknown articles map to the one product with the virtual SKU.
        Assert.Equal(CdonDefaults.VirtualProductSku, virtualProduct.Product.Sku);

        var skipped = await ImportUnknownAsync(account => account.UnknownProductBehaviour = UnknownProductBehaviour.SkipOrder);
        // With SkipOrder, the record is marked NoProductOnStore, and no order or product is
        // created.
        Assert.Equal((CdonOrderImportStatus.NoProductOnStore, 0, null), (skipped.Record.ImportStatus, skipped.Record.OrderId, skipped.Product));
    }

    [Fact]
    public async Task AcceptOrders_AcceptsImportedOrdersOnCdon_AnAlreadyAcceptedOrderCountsAsAccepted()
    {
        // With AcceptOrders on, the import also accepts the order on CDON and stamps the time of
        // acceptance.
        var (_, account, record, _) = await ImportedOrderAsync(account => account.AcceptOrders = true);
        Assert.Equal(CdonDefaults.OrderStateAccepted, record.CdonState);
        Assert.NotNull(record.AcceptedOnUtc);
        Assert.Equal(CdonDefaults.OrderStateAccepted, (await Client.GetOrderAsync(account, record.CdonOrderId)).Data.State);

        var (manager, other, created, _) = await ImportedOrderAsync();
        // With AcceptOrders off, the order stays in the Created state after import.
        Assert.Equal(CdonDefaults.OrderStateCreated, created.CdonState);
        // The order is accepted directly on CDON, so the manager's accept call finds it already
        // accepted.
        await Client.AcceptOrderAsync(other, created.CdonOrderId);

        // The private accept method is called by reflection. It returns an error string and a stop
        // flag.
        var (error, stop) = await manager.CallAsync<(string, bool)>("AcceptOrderAsync", other, created);

        // An already accepted order gives no error and no stop, and the record's state is updated
        // to Accepted.
        Assert.Equal((null, false), (error, stop));
        Assert.Equal(CdonDefaults.OrderStateAccepted, (await Host.Get<CdonOrderService>().GetByCdonOrderIdAsync(created.CdonOrderId)).CdonState);
    }

    [Fact]
    public async Task Reconcile_NotFulfilledCancelsTheStoreOrder_FulfilledMarksItShipped()
    {
        // The first imported order will be cancelled on CDON. A second product and order are then
        // imported on the same account to be fulfilled.
        var (manager, account, cancelled, _) = await ImportedOrderAsync();
        var product = await ProductAsync();
        var (rows, _) = await UploadAsync(manager, account, product);
        var fulfilledOrder = await CdonOrderAsync(account, rows[0].ArticleId);
        await manager.ImportAsync(account, new CdonRunResult());
        Assert.True((await Client.CancelOrderAsync(account, cancelled.CdonOrderId)).IsSuccess);
        Assert.True((await Client.FulfillOrderAsync(account, fulfilledOrder.Id,
            new FulfillRequest { TrackingInformation = [new() { CarrierName = "Carrier", TrackingNumber = "T-9" }] })).IsSuccess);

        // A second import run picks up the state changes made on CDON and reconciles the store
        // orders.
        await manager.ImportAsync(account, new CdonRunResult());

        var orderService = Host.Get<IOrderService>();
        var recordService = Host.Get<CdonOrderService>();
        cancelled = await recordService.GetByCdonOrderIdAsync(cancelled.CdonOrderId);
        // A not-fulfilled CDON order cancels its store order.
        Assert.Equal((CdonDefaults.OrderStateNotFulfilled, OrderStatus.Cancelled), (cancelled.CdonState, (await orderService.GetOrderByIdAsync(cancelled.OrderId)).OrderStatus));
        var fulfilled = await recordService.GetByCdonOrderIdAsync(fulfilledOrder.Id);
        var shipped = await orderService.GetOrderByIdAsync(fulfilled.OrderId);
        // A fulfilled CDON order marks the store order shipped and complete, and records the
        // tracking number.
        Assert.Equal((ShippingStatus.Shipped, OrderStatus.Complete, "T-9"), (shipped.ShippingStatus, shipped.OrderStatus, fulfilled.TrackingSent));
    }

    [Fact]
    public async Task SendShipments_WaitsForTracking_SendsTrackingNumbers_AlreadyFulfilledAndPastDeadlineAreHandled()
    {
        // Builds an order that is marked Shipped in the store while the account waits for a
        // tracking number.
        async Task<(TestCdonManager Manager, CdonAccount Account, CdonOrder Record, Order Order)> ShippedAsync()
        {
            var imported = await ImportedOrderAsync(account => account.WaitForTrackingNumber = true);
            imported.Order.ShippingStatus = ShippingStatus.Shipped;
            await Host.Get<IOrderService>().UpdateOrderAsync(imported.Order);
            return imported;
        }

        var (manager, account, record, order) = await ShippedAsync();
        // Without a shipment carrying a tracking number, nothing is sent: the result is null with
        // no error, and the record keeps waiting.
        Assert.Equal((null, null, false), await manager.FulfilAsync(account, record));
        Assert.Equal(CdonShipmentStatus.WaitingForShipment, record.ShipmentStatus);
        // Adding a shipment with a tracking number lets the next fulfil call send it.
        await Host.Get<IShipmentService>().InsertShipmentAsync(new Shipment { OrderId = order.Id, TrackingNumber = "TRACK-1", ShippedDateUtc = Now, CreatedOnUtc = Now });
        Assert.Equal((true, null, false), await manager.FulfilAsync(account, record));
        Assert.Equal((CdonShipmentStatus.Sent, "TRACK-1"), (record.ShipmentStatus, record.TrackingSent));
        var onCdon = (await Client.GetOrderAsync(account, record.CdonOrderId)).Data;
        // CDON ends up with the order fulfilled and exactly one tracking entry.
        Assert.Equal((CdonDefaults.OrderStateFulfilled, "TRACK-1"), (onCdon.State, onCdon.TrackingInformation.Single().TrackingNumber));

        (manager, account, record, _) = await ShippedAsync();
        // The order is fulfilled directly on CDON with no tracking, before the manager tries to
        // fulfil it.
        await Client.FulfillOrderAsync(account, record.CdonOrderId, null);
        account.WaitForTrackingNumber = false;
        var alreadyFulfilled = await manager.FulfilAsync(account, record);
        // An order that is already fulfilled still counts as success and is marked Sent.
        Assert.Equal((true, CdonShipmentStatus.Sent), (alreadyFulfilled.Success, record.ShipmentStatus));

        (manager, account, record, _) = await ShippedAsync();
        account.WaitForTrackingNumber = false;
        // The fulfilment deadline is set in the past directly on the stored order.
        fixture.Data.GetShop(account.MerchantId, true).Orders.Single(item => item.Id == record.CdonOrderId).FulfillmentDeadline = "2000-01-01T00:00:00";
        var late = await manager.FulfilAsync(account, record);
        // A missed deadline fails the send, abandons the shipment and records an error that
        // mentions the deadline.
        Assert.Equal((false, CdonShipmentStatus.Abandoned), (late.Success, record.ShipmentStatus));
        Assert.Contains("deadline", record.LastError);
    }

    [Fact]
    public async Task Http429_IsHandledAsARateLimit()
    {
        var account = await AccountAsync();
        // A quota of 0 for this merchant makes the API app answer with HTTP 429.
        fixture.Data.Quotas[account.MerchantId] = 0;

        var result = new CdonRunResult();
        // The import is run once, then the client is called directly, so both the import result
        // and the raw response can be checked.
        await NewManager().ImportAsync(account, result);
        var response = await Client.GetOrdersAsync(account, CdonDefaults.OrderStateCreated, 1, 1);

        // The import records exactly one error, and it mentions 429.
        Assert.Contains("429", Assert.Single(result.Errors));
        // The client exposes the 429 as a rate limit, together with the policy name the API
        // returned.
        Assert.Equal((429, true, "quota"), (response.StatusCode, response.IsRateLimited, response.RateLimitPolicy));
        // A log entry mentioning 429 is written for the account.
        Assert.Contains(Host.Get<IRepository<CdonLog>>().Table.Where(log => log.AccountId == account.Id).ToList(), log => log.Message.Contains("429"));
        // The failed run must not set the account's last order sync time.
        Assert.Null((await Host.Get<CdonAccountService>().GetAccountByIdAsync(account.Id)).LastOrdersSyncUtc);
    }
}
