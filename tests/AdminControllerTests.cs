/*
 * Drives the admin controllers and the two admin panels directly, seeding rows through the shared
 * host and then inspecting the action results they return. Controllers are created from the host's
 * service provider, so they get the registered services without being registered themselves.
 * Helpers read JsonResult payloads by property name, unwrap grid rows, and check ViewResult names
 * and models. Every test shares one fixture and its tables, so names, SKUs and order numbers carry
 * a counter suffix, and lookups filter by the ids a test created. Tests that check notifications
 * first drain the pending list, so notifications left by earlier tests are not counted.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Components;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Controllers;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Models;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Cdon.Tests;

/// <summary>
/// The admin screens' controller actions and panels, called through the controllers over the stand-in host and the CDON stand-in
/// </summary>
public class AdminControllerTests(CdonJobsFixture fixture) : IClassFixture<CdonJobsFixture>
{
    /// <summary>
    /// One timestamp for the whole class, so offsets such as Now.AddMinutes(-1) compare
    /// consistently across every seeded row.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;
    /// <summary>
    /// Static because xUnit creates a new instance for each test; a per-instance counter would
    /// restart and repeat suffixes across tests that share the same tables.
    /// </summary>
    private static int _number;

    private TestHost Host => fixture.Host;

    #region Utilities

    /// <summary>
    /// ActivatorUtilities fills each constructor parameter from the host's provider, so the
    /// controller or view component runs against the same services and data the test seeds.
    /// </summary>
    private T New<T>() => ActivatorUtilities.CreateInstance<T>(Host.Get<IServiceProvider>());

    /// <summary>
    /// Interlocked keeps increments distinct even when tests run in parallel, so "Account-3" and
    /// "Account-4" never collide.
    /// </summary>
    private static string Unique(string name) => $"{name}-{Interlocked.Increment(ref _number)}";

    /// <summary>
    /// JsonResult payloads are anonymous objects, so the property is found by reflection; a
    /// misspelled name makes GetProperty return null and the following GetValue call throw
    /// NullReferenceException.
    /// </summary>
    private static object Value(IActionResult result, string name)
    {
        var value = Assert.IsType<JsonResult>(result).Value;
        return value.GetType().GetProperty(name).GetValue(value);
    }

    /// <summary>
    /// The cast throws if the payload's success property is missing or is not a bool, which fails
    /// the test instead of passing silently.
    /// </summary>
    private static bool Success(IActionResult result) => (bool)Value(result, "success");

    private static string Message(IActionResult result) => (string)Value(result, "message");

    /// <summary>
    /// Grid endpoints answer a paged list model as JSON; the assertion checks its type and the rows
    /// are copied out of Data.
    /// </summary>
    private static List<TModel> Rows<TModel>(IActionResult result) where TModel : BaseNopModel =>
        Assert.IsAssignableFrom<BasePagedListModel<TModel>>(Assert.IsType<JsonResult>(result).Value).Data.ToList();

    /// <summary>
    /// The view name must match exactly, so an action that falls back to its default view (null
    /// ViewName) fails here.
    /// </summary>
    private static TModel Model<TModel>(IActionResult result, string viewName)
    {
        var view = Assert.IsType<ViewResult>(result);
        Assert.Equal(viewName, view.ViewName);
        return Assert.IsType<TModel>(view.Model);
    }

    private static void RedirectsTo(IActionResult result, string action) => Assert.Equal(action, Assert.IsType<RedirectToActionResult>(result).ActionName);

    /// <summary>
    /// Tests look for this text inside the answers rather than matching fixed wording, so they
    /// follow whatever message the plug-in produces.
    /// </summary>
    private Task<string> LicenceMessageAsync() => Host.Get<TestDataPlugin>().GetMessageAboutLicenceAsync();

    /// <summary>Notifications the controllers gave outside a request, taken</summary>
    private List<NotifyData> Notifications()
    {
        // Notifications raised outside a request collect in Pending on the concrete service;
        // copying and then clearing makes each call consume them, so the next call sees only new
        // ones.
        var pending = ((NotificationService)Host.Get<INotificationService>()).Pending;
        var list = pending.ToList();
        pending.Clear();
        return list;
    }

    /// <summary>
    /// Builds an active sandbox account with every required field filled; the optional callback
    /// runs before the insert, so its overrides are what gets stored.
    /// </summary>
    private async Task<CdonAccount> AccountAsync(Action<CdonAccount> set = null)
    {
        var account = new CdonAccount
        {
            Name = Unique("Account"), Active = true, StoreId = fixture.Store.Id, MerchantId = Unique("merchant"), ApiToken = "token", UseSandbox = true,
            SellInSweden = true, ProductKey = ProductKey.Sku, ArticleMode = ArticleMode.Manual, ShippingTimeMin = 1, ShippingTimeMax = 3,
            ShippedFrom = CdonDefaults.ShippedFromEu, ImportOrders = true, UploadShipments = true, CreatedOnUtc = Now, UpdatedOnUtc = Now
        };
        set?.Invoke(account);
        // InsertAsync returns the stored entities, and element 0 carries the id the database
        // assigned.
        return (await Host.InsertAsync(account))[0];
    }

    /// <summary>
    /// A categoryId of 0 means no category link is written.
    /// </summary>
    private async Task<Product> ProductAsync(int categoryId = 0)
    {
        var sku = Unique("SKU");
        var product = (await Host.InsertAsync(new Product
        {
            ProductType = ProductType.SimpleProduct, VisibleIndividually = true, Published = true, Name = "Product " + sku, Sku = sku, Price = 100,
            StockQuantity = 10, OrderMinimumQuantity = 1, OrderMaximumQuantity = 100, CreatedOnUtc = Now, UpdatedOnUtc = Now
        }))[0];
        if (categoryId > 0)
            await Host.InsertAsync(new ProductCategory { ProductId = product.Id, CategoryId = categoryId });
        return product;
    }

    private async Task<CdonArticle> ArticleAsync(CdonAccount account, Product product, CdonArticleStatus status = CdonArticleStatus.Pending) =>
        (await Host.InsertAsync(new CdonArticle
        {
            AccountId = account.Id, ProductId = product.Id, Sku = product.Sku, Status = status, CreatedOnUtc = Now, UpdatedOnUtc = Now
        }))[0];

    /// <summary>
    /// Inserts a real order first so that OrderId refers to an existing order. The record starts
    /// imported, in the created state and waiting for shipment, with AcceptedOnUtc left unset; the
    /// order-list filter test counts on that to treat it as not yet accepted.
    /// </summary>
    private async Task<CdonOrder> OrderAsync(CdonAccount account, Action<CdonOrder> set = null)
    {
        var order = (await Host.InsertAsync(new Order { OrderGuid = Guid.NewGuid(), CustomOrderNumber = Unique("N"), StoreId = fixture.Store.Id, CreatedOnUtc = Now }))[0];
        var record = new CdonOrder
        {
            AccountId = account.Id, StoreId = fixture.Store.Id, CdonOrderId = Unique("cdon"), OrderId = order.Id, CdonState = CdonDefaults.OrderStateCreated,
            ImportStatus = CdonOrderImportStatus.Imported, ShipmentStatus = CdonShipmentStatus.WaitingForShipment, OrderPlacedUtc = Now, CreatedOnUtc = Now, UpdatedOnUtc = Now
        };
        set?.Invoke(record);
        return (await Host.InsertAsync(record))[0];
    }

    /// <summary>
    /// The form holds one key, the name of the submit button that was pressed, with an empty value;
    /// Create and Edit read the pressed button from it.
    /// </summary>
    private static IFormCollection Form(string button) => new FormCollection(new Dictionary<string, StringValues> { [button] = string.Empty });

    /// <summary>
    /// A model that passes validation; the caller's name goes straight through, so passing
    /// string.Empty yields the invalid case.
    /// </summary>
    private AccountModel NewAccountModel(string name) => new()
    {
        Name = name, Active = true, StoreId = fixture.Store.Id, MerchantId = Unique("merchant"), ApiToken = "token", UseSandbox = true, SellInSweden = true,
        ArticleModeId = (int)ArticleMode.Manual, ProductKeyId = (int)ProductKey.Sku, ShippingTimeMin = 1, ShippingTimeMax = 3,
        ShippedFrom = CdonDefaults.ShippedFromEu, VirtualCustomerEmail = "orders@shop.example"
    };

    #endregion

    #region Accounts

    [Fact]
    public void AccountList_ShowsTheListView()
    {
        // A positive page size shows that the search model was prepared, not merely constructed.
        Assert.True(Model<AccountSearchModel>(New<CdonAccountController>().List(), CdonDefaults.AccountListView).PageSize > 0);
    }

    [Fact]
    public async Task AccountList_AnswersRowsWithArticleCounts()
    {
        var account = await AccountAsync();
        await ArticleAsync(account, await ProductAsync());

        // A page length of 1000 keeps this account on the first page even when other tests have
        // already added accounts.
        var row = Rows<AccountModel>(await New<CdonAccountController>().AccountList(new AccountSearchModel { Length = 1000 })).Single(r => r.Id == account.Id);

        Assert.Equal(account.Name, row.Name);
        // One article was seeded, so the formatted counts text must contain a 1.
        Assert.Contains("1", row.ArticleCounts);
    }

    [Fact]
    public async Task Create_ShowsTheFormWithDefaults()
    {
        var model = Model<AccountModel>(await New<CdonAccountController>().Create(), CdonDefaults.AccountView);

        Assert.True(model.SellInSweden);
        Assert.NotEmpty(model.AvailableStores);
    }

    [Fact]
    public async Task Create_SavesAndTestsTheConnection()
    {
        var name = Unique("New");
        // Drains earlier notifications so that only those from this Create are asserted below.
        Notifications();

        // The save-test button saves the account and then tests the connection; the redirect
        // carries the new account's id, and each of the two steps adds one Success notification.
        var result = await New<CdonAccountController>().Create(NewAccountModel(name), false, Form("save-test"));

        var account = Host.Get<IRepository<CdonAccount>>().Table.Single(a => a.Name == name);
        Assert.Equal(account.Id, Assert.IsType<RedirectToActionResult>(result).RouteValues["id"]);
        Assert.Equal([NotifyType.Success, NotifyType.Success], Notifications().Select(n => n.Type));
    }

    [Fact]
    public async Task Create_WithAnEmptyRequiredField_ShowsTheValidatorMessage()
    {
        var model = NewAccountModel(string.Empty);
        var controller = New<CdonAccountController>();
        // The action is called directly, so no model binding or validation runs; the validator's
        // errors are copied into ModelState by hand, which is how the action learns that the model
        // is invalid.
        foreach (var error in (await Host.Get<IValidator<AccountModel>>().ValidateAsync(model)).Errors)
            controller.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);

        // An invalid model makes the action render the form again instead of redirecting.
        Model<AccountModel>(await controller.Create(model, false, Form("save")), CdonDefaults.AccountView);

        Assert.NotEmpty(controller.ModelState[nameof(AccountModel.Name)].Errors);
    }

    [Fact]
    public async Task Edit_ShowsTheAccount()
    {
        var account = await AccountAsync();

        Assert.Equal(account.Name, Model<AccountModel>(await New<CdonAccountController>().Edit(account.Id), CdonDefaults.AccountView).Name);
    }

    [Fact]
    public async Task Edit_SavesTheAccount()
    {
        var account = await AccountAsync();
        var model = NewAccountModel("Renamed " + account.Id);
        model.Id = account.Id;

        // save-continue with continueEditing true returns to Edit rather than to the list.
        RedirectsTo(await New<CdonAccountController>().Edit(model, true, Form("save-continue")), "Edit");

        Assert.Equal(model.Name, (await Host.Get<CdonAccountService>().GetAccountByIdAsync(account.Id)).Name);
    }

    [Fact]
    public async Task Delete_RemovesTheAccount()
    {
        var account = await AccountAsync();

        RedirectsTo(await New<CdonAccountController>().Delete(account.Id), "List");

        Assert.Null(await Host.Get<CdonAccountService>().GetAccountByIdAsync(account.Id));
    }

    #endregion

    #region Articles

    [Fact]
    public async Task ArticleList_ShowsTheListWithTheSandboxAccounts()
    {
        var account = await AccountAsync();

        var model = Model<ArticleSearchModel>(await New<CdonArticleController>().List(account.Id), "~/Plugins/Marketplace.Cdon/Areas/Admin/Views/Operations/List.cshtml");

        Assert.Equal(account.Id, model.AccountId);
        // The account is created with UseSandbox = true, so its id must appear in the sandbox list
        // the view uses.
        Assert.Contains(account.Id, model.SandboxAccountIds);
    }

    [Fact]
    public async Task ArticleList_AnswersTheAccountsArticles()
    {
        var account = await AccountAsync();
        var article = await ArticleAsync(account, await ProductAsync());

        var rows = Rows<ArticleModel>(await New<CdonArticleController>().ArticleList(new ArticleSearchModel { AccountId = account.Id }));

        Assert.Equal([article.Sku], rows.Select(row => row.Sku));
    }

    [Theory]
    [InlineData(nameof(CdonArticleController.UploadSelected))]
    [InlineData(nameof(CdonArticleController.RefreshSelected))]
    [InlineData(nameof(CdonArticleController.SyncSelected))]
    [InlineData(nameof(CdonArticleController.RemoveSelected))]
    [InlineData(nameof(CdonArticleController.TestOrderSelected))]
    public async Task BulkActions_NeedASelection_ThenAnswerTheLicenceMessage(string action)
    {
        var article = await ArticleAsync(await AccountAsync(), await ProductAsync());
        var controller = New<CdonArticleController>();
        // Each action is looked up by name and takes a single List<int> of article ids; the
        // returned object is cast back to the action's task type.
        Task<IActionResult> Call(List<int> ids) => (Task<IActionResult>)typeof(CdonArticleController).GetMethod(action).Invoke(controller, [ids]);

        // With an empty selection the action answers failure without reaching the licence check.
        Assert.False(Success(await Call([])));
        var result = await Call([article.Id]);

        // A real selection also fails, and the message must carry the licence text.
        Assert.False(Success(result));
        Assert.Contains(await LicenceMessageAsync(), Message(result));
    }

    [Theory]
    [InlineData(nameof(CdonArticleController.UploadProduct))]
    [InlineData(nameof(CdonArticleController.RefreshProduct))]
    [InlineData(nameof(CdonArticleController.SyncProduct))]
    [InlineData(nameof(CdonArticleController.RemoveProduct))]
    public async Task RowActions_AnswerTheLicenceMessage(string action)
    {
        var account = await AccountAsync();
        var product = await ProductAsync();
        await ArticleAsync(account, product);

        // Row actions take the account id and the product id, not the article id.
        var result = await (Task<IActionResult>)typeof(CdonArticleController).GetMethod(action).Invoke(New<CdonArticleController>(), [account.Id, product.Id]);

        Assert.False(Success(result));
        Assert.Contains(await LicenceMessageAsync(), Message(result));
    }

    [Fact]
    public async Task RetryFailed_QueuesTheFailedArticlesAgain()
    {
        var account = await AccountAsync();
        var article = await ArticleAsync(account, await ProductAsync(), CdonArticleStatus.Error);

        Assert.True(Success(await New<CdonArticleController>().RetryFailed(account.Id)));

        // An article in Error goes back to Pending so that the next upload run picks it up.
        Assert.Equal(CdonArticleStatus.Pending, (await Host.Get<CdonArticleService>().GetArticlesByIdsAsync([article.Id]))[0].Status);
    }

    [Fact]
    public async Task LinkExisting_AnswersTheLicenceMessage()
    {
        var result = await New<CdonArticleController>().LinkExisting((await AccountAsync()).Id);

        Assert.False(Success(result));
        Assert.Contains(await LicenceMessageAsync(), Message(result));
    }

    [Fact]
    public async Task ProductAddPopup_ShowsThePopup()
    {
        // Seven is an arbitrary account id; the popup only echoes it back, so no account with that
        // id has to exist.
        var model = Model<AddProductSearchModel>(await New<CdonArticleController>().ProductAddPopup(7), "~/Plugins/Marketplace.Cdon/Areas/Admin/Views/Operations/AddProduct.cshtml");

        Assert.Equal(7, model.AccountId);
    }

    [Fact]
    public async Task ProductAddPopupList_MarksTheListedProducts()
    {
        var account = await AccountAsync();
        var product = await ProductAsync();
        await ArticleAsync(account, product);

        // The SKU is unique and part of the product name, so the search narrows the rows to this
        // product among all the shared data.
        var rows = Rows<AddProductModel>(await New<CdonArticleController>().ProductAddPopupList(new AddProductSearchModel { AccountId = account.Id, SearchProductName = product.Sku }));

        Assert.True(rows.Single(row => row.Id == product.Id).IsListed);
    }

    [Fact]
    public async Task ProductAddPopup_QueuesTheSelectedProducts()
    {
        var account = await AccountAsync();
        var product = await ProductAsync();
        var controller = New<CdonArticleController>();

        await controller.ProductAddPopup(new AddProductToArticleModel { AccountId = account.Id, SelectedProductIds = [product.Id] });

        // RefreshPage in the ViewBag tells the popup view to reload the page that opened it.
        Assert.True((bool)controller.ViewBag.RefreshPage);
        Assert.Single(await Host.Get<CdonArticleService>().GetArticlesByProductAsync(product.Id, account.Id));
    }

    [Fact]
    public async Task AddProduct_QueuesOneProduct()
    {
        var account = await AccountAsync();
        var product = await ProductAsync();

        Assert.True(Success(await New<CdonArticleController>().AddProduct(account.Id, product.Id)));

        Assert.Single(await Host.Get<CdonArticleService>().GetArticlesByProductAsync(product.Id, account.Id));
    }

    [Fact]
    public async Task SetCategory_SavesANumericOverride()
    {
        var account = await AccountAsync();
        var product = await ProductAsync();
        await ArticleAsync(account, product);
        var controller = New<CdonArticleController>();

        // A non-numeric CDON category id is refused; a numeric one is stored and marks the article
        // as overridden.
        Assert.False(Success(await controller.SetCategory(account.Id, product.Id, "abc")));
        Assert.True(Success(await controller.SetCategory(account.Id, product.Id, "1234")));

        var article = (await Host.Get<CdonArticleService>().GetArticlesByProductAsync(product.Id, account.Id)).Single();
        Assert.True(article.CategoryOverride);
        Assert.Equal("1234", article.CdonCategoryId);
    }

    #endregion

    #region Category map

    [Fact]
    public async Task CategoryMapList_ShowsTheList()
    {
        var account = await AccountAsync();

        Assert.Equal(account.Id, Model<CategoryMapSearchModel>(await New<CdonCategoryMapController>().List(account.Id), CdonDefaults.AdminViewPath + "/CdonCategoryMap/List.cshtml").AccountId);
    }

    [Fact]
    public async Task CategoryMapSaveAndMapList_ShowTheSavedMapping()
    {
        var account = await AccountAsync();
        var category = (await Host.InsertAsync(new Category { Name = Unique("Category"), Published = true }))[0];
        var controller = New<CdonCategoryMapController>();

        // Arguments are the account, the shop category, the CDON category id and its display path.
        Assert.True(Success(await controller.Save(account.Id, category.Id, "123", "A > B")));
        var rows = Rows<CategoryMapModel>(await controller.MapList(new CategoryMapSearchModel { AccountId = account.Id, MappedOnly = true }));

        // MappedOnly returns only categories with a mapping, so exactly the saved triple comes
        // back.
        Assert.Equal([(category.Id, "123", "A > B")], rows.Select(row => (row.CategoryId, row.CdonCategoryId, row.CdonCategoryPath)));
    }

    [Fact]
    public async Task SearchCategories_AnswersCdonCategories()
    {
        // A one-letter search is expected to match at least one category in the CDON category
        // data.
        var result = await New<CdonCategoryMapController>().SearchCategories((await AccountAsync()).Id, "e");

        Assert.True(Success(result));
        Assert.NotEmpty((IEnumerable<object>)Value(result, "categories"));
    }

    [Fact]
    public async Task RefreshTree_ClearsTheTreeCache()
    {
        Assert.True(Success(await New<CdonCategoryMapController>().RefreshTree((await AccountAsync()).Id)));
    }

    #endregion

    #region Configuration

    [Fact]
    public async Task Configure_ShowsSettingsLicenceAccountsAndTasks()
    {
        // Installing creates the plug-in's scheduled tasks; the model must report four of them as
        // existing.
        await Host.Get<CdonPlugin>().InstallAsync();
        // An inactive account makes the total exceed the active count no matter which accounts
        // other tests left behind.
        await AccountAsync(a => a.Active = false);

        var model = Model<ConfigurationModel>(await New<CdonConfigurationController>().Configure(), CdonDefaults.AdminViewPath + "/CdonConfiguration/Configure.cshtml");

        Assert.Equal(LicenseStatus.TrialExpired, model.LicenseStatus);
        Assert.True(model.AccountCount > model.ActiveAccountCount);
        Assert.Equal(4, model.ScheduleTasks.Count(task => task.Exists));
    }

    [Fact]
    public async Task Configure_SavesTheSettings()
    {
        var controller = New<CdonConfigurationController>();
        // ConfigurationModel is a record, so the with expression copies the prepared model and
        // changes only the two values to be saved.
        var model = Model<ConfigurationModel>(await controller.Configure(), CdonDefaults.AdminViewPath + "/CdonConfiguration/Configure.cshtml") with { LogRetentionDays = 12, MaxAttempts = 4 };

        RedirectsTo(await controller.Configure(model), "Configure");

        var settings = await Host.Get<ISettingService>().LoadSettingAsync<CdonMarketplaceSettings>();
        // Both values are read back from the stored settings, proving they were persisted and not
        // only held in the model.
        Assert.Equal((12, 4), (settings.LogRetentionDays, settings.MaxAttempts));
    }

    [Fact]
    public async Task ClearCache_MakesTheCategoryTreeBeReadFromCdonAgain()
    {
        var account = await AccountAsync();
        // Counts the categories that a search for "puzzles" finds for this account.
        async Task<int> FoundAsync() => ((IEnumerable<object>)Value(await New<CdonCategoryMapController>().SearchCategories(account.Id, "puzzles"), "categories")).Count();
        Assert.Equal(0, await FoundAsync());
        // The new category is added to the data the CDON API answers from, but the category tree
        // is cached, so the next search still finds nothing.
        fixture.Data.Categories.Add(new CdonCategory { Id = 31, Name = "Puzzles", Path = "3.31", SearchFriendlyName = "puzzles" });
        try
        {
            Assert.Equal(0, await FoundAsync());
            // Clearing the cache forces the tree to be fetched again, and the third search then
            // finds the new category.
            RedirectsTo(await New<CdonConfigurationController>().ClearCache(), "Configure");
            Assert.Equal(1, await FoundAsync());
        }
        finally
        {
            // Removed in finally so that other tests sharing the fixture never see this category,
            // even when an assertion fails.
            fixture.Data.Categories.RemoveAll(category => category.Id == 31);
        }
    }

    [Fact]
    public async Task Dashboard_ShowsTheLicenceWarning()
    {
        // Exactly one system warning is expected, and it must carry the licence text.
        var warning = Assert.Single(await Host.Get<ICommonModelFactory>().PrepareSystemWarningModelsAsync());

        Assert.Contains(await LicenceMessageAsync(), warning.Text);
    }

    [Theory]
    [InlineData(nameof(CdonConfigurationController.RunUploadArticles))]
    [InlineData(nameof(CdonConfigurationController.RunImportOrders))]
    [InlineData(nameof(CdonConfigurationController.RunSendShipments))]
    [InlineData(nameof(CdonConfigurationController.RunSyncPriceStock))]
    public async Task RunNow_ShowsTheRunResult(string action)
    {
        Notifications();

        // Each run-now action takes no arguments, runs its job at once and redirects back to
        // Configure.
        RedirectsTo(await (Task<IActionResult>)typeof(CdonConfigurationController).GetMethod(action).Invoke(New<CdonConfigurationController>(), []), "Configure");

        // Single() also checks that the run left exactly one notification: an error carrying the
        // licence text.
        var notification = Notifications().Single();
        Assert.Equal(NotifyType.Error, notification.Type);
        Assert.Contains(await LicenceMessageAsync(), notification.Message);
    }

    #endregion

    #region Orders and log

    [Fact]
    public async Task OrderList_ShowsTheFilters()
    {
        var model = Model<CdonOrderSearchModel>(await New<CdonOrderController>().List(), CdonDefaults.AdminViewPath + "/CdonOrder/List.cshtml");

        // The account filter starts with the entry whose value is 0, ahead of the real accounts.
        Assert.Equal("0", model.AvailableAccounts[0].Value);
        Assert.NotEmpty(model.AvailableShipmentStatuses);
    }

    [Fact]
    public async Task OrderList_AnswersTheFilteredOrders()
    {
        var account = await AccountAsync();
        var open = await OrderAsync(account);
        // This order has an accepted time, so the NotAcceptedOnly filter must leave it out.
        await OrderAsync(account, r => r.AcceptedOnUtc = Now);

        var rows = Rows<CdonOrderModel>(await New<CdonOrderController>().OrderList(new CdonOrderSearchModel { AccountId = account.Id, NotAcceptedOnly = true }));

        Assert.Equal([(open.CdonOrderId, account.Name)], rows.Select(row => (row.CdonOrderId, row.AccountName)));
        // The custom order number comes from the linked shop order, so a non-null value shows that
        // the join worked.
        Assert.NotNull(rows[0].CustomOrderNumber);
    }

    [Theory]
    [InlineData(nameof(CdonOrderController.AcceptNow))]
    [InlineData(nameof(CdonOrderController.SendShipmentNow))]
    public async Task OrderActions_AnswerTheLicenceMessage(string action)
    {
        var record = await OrderAsync(await AccountAsync());

        // Order actions take a list of CdonOrder record ids, not shop order ids.
        var result = await (Task<IActionResult>)typeof(CdonOrderController).GetMethod(action).Invoke(New<CdonOrderController>(), [new List<int> { record.Id }]);

        Assert.False(Success(result));
        Assert.Contains(await LicenceMessageAsync(), Message(result));
    }

    [Fact]
    public async Task RetryImport_DiscardsTheFailedRecord()
    {
        // OrderId 0 together with Failed describes an import that never created a shop order.
        var failed = await OrderAsync(await AccountAsync(), r => { r.OrderId = 0; r.ImportStatus = CdonOrderImportStatus.Failed; });

        Assert.True(Success(await New<CdonOrderController>().RetryImport([failed.Id])));

        // Retrying an import deletes the failed record instead of resetting its status.
        Assert.Empty(await Host.Get<CdonOrderService>().GetByIdsAsync([failed.Id]));
    }

    [Fact]
    public async Task LogList_ShowsTheListFilteredByTheOrder()
    {
        // Order id 5 is arbitrary and is echoed back as the log filter; the level list must be
        // filled for the dropdown.
        var model = Model<LogSearchModel>(await New<CdonLogController>().List(orderId: 5), CdonDefaults.AdminViewPath + "/CdonLog/List.cshtml");

        Assert.Equal(5, model.OrderId);
        Assert.NotEmpty(model.AvailableLogLevels);
    }

    [Fact]
    public async Task LogList_AnswersTheFilteredEntries()
    {
        var account = await AccountAsync();
        await Host.InsertAsync(new CdonLog { AccountId = account.Id, LogLevel = CdonLogLevel.Error, Message = "failed", CreatedOnUtc = Now },
            new CdonLog { AccountId = account.Id, LogLevel = CdonLogLevel.Information, Message = "done", CreatedOnUtc = Now });

        // Filtering by the Error level must drop the Information entry of the same account.
        var rows = Rows<LogModel>(await New<CdonLogController>().LogList(new LogSearchModel { AccountId = account.Id, LogLevelId = (int)CdonLogLevel.Error }));

        Assert.Equal([("failed", account.Name)], rows.Select(row => (row.Message, row.AccountName)));
    }

    #endregion

    #region Panels

    [Fact]
    public async Task CategoryPanel_ShowsTheMappingPerAccount()
    {
        var account = await AccountAsync();
        var category = (await Host.InsertAsync(new Category { Name = Unique("Category"), Published = true }))[0];
        // The mapping is saved through the service, so the panel reads it the same way the jobs
        // do.
        await Host.Get<CdonArticleService>().SaveCategoryMapAsync(account.Id, category.Id, "55", "X");

        var view = Assert.IsType<ViewViewComponentResult>(await New<CdonCategoryPanelViewComponent>()
            .InvokeAsync(AdminWidgetZones.CategoryDetailsBlock, new CategoryModel { Id = category.Id }));

        Assert.Equal("55", Assert.IsType<CategoryPanelModel>(view.ViewData.Model).Accounts.Single(map => map.AccountId == account.Id).CdonCategoryId);
    }

    [Fact]
    public async Task OrderPanel_OffersTheOrderActions()
    {
        var record = await OrderAsync(await AccountAsync());

        var view = Assert.IsType<ViewViewComponentResult>(await New<CdonOrderPanelViewComponent>()
            .InvokeAsync(AdminWidgetZones.OrderDetailsBlock, new OrderModel { Id = record.OrderId }));

        var model = Assert.IsType<OrderPanelModel>(view.ViewData.Model);
        // A record that is created, waiting for shipment and not accepted allows both accepting
        // and fulfilling.
        Assert.True(model.CanAccept && model.CanFulfil);
    }

    #endregion
}
