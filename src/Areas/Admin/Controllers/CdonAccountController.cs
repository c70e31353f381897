/*
 * An admin MVC controller that lists, creates, edits and deletes CDON marketplace accounts, and
 * every public action requires the plugin-management permission. GET actions turn an account into
 * an AccountModel through PrepareModelAsync, which also fills the dropdown lists. POST actions
 * check that the chosen store exists, copy the form onto the entity through
 * MapModelToAccountAsync, save it and can then run a connection test. The grid endpoint joins
 * accounts, store names and per-account article status counts into JSON rows. Edit compares a
 * connection key before and after mapping and clears the account's cached categories when the key
 * changes; Delete always clears them.
 */
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Data;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Controllers;

public class CdonAccountController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    protected readonly CdonAccountService _accountService;
    protected readonly CdonArticleService _articleService;
    /// <summary>
    /// Used for connection tests and for clearing the category cache kept per account id.
    /// </summary>
    protected readonly CdonManager _cdonManager;

    #endregion

    #region Ctor

    public CdonAccountController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        CdonAccountService accountService,
        CdonArticleService articleService,
        CdonManager cdonManager)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _accountService = accountService;
        _articleService = articleService;
        _cdonManager = cdonManager;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Posted models come back without their option lists, so this runs on the prepare path and
    /// again on every invalid POST before the view is rendered.
    /// </summary>
    protected async Task PrepareListsAsync(AccountModel model)
    {
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        // The enum value only fixes which enum type is listed; passing false keeps that value from
        // being marked selected, so the model's bound id decides the selection.
        model.AvailableArticleModes = (await ArticleMode.Manual.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        model.AvailableProductKeys = (await ProductKey.Sku.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        model.AvailableUnknownProductBehaviours = (await UnknownProductBehaviour.CreateUnpublishedProduct.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        // Only these two values are offered, and MapModelToAccountAsync turns any other posted
        // value into the EU constant.
        model.AvailableShippedFrom = new List<SelectListItem>
        {
            new(await _localizationService.GetResourceAsync("Plugins.MelveVo.Cdon.Account.Fields.ShippedFrom.Eu"), CdonDefaults.ShippedFromEu),
            new(await _localizationService.GetResourceAsync("Plugins.MelveVo.Cdon.Account.Fields.ShippedFrom.NonEu"), CdonDefaults.ShippedFromNonEu)
        };
    }

    /// <summary>
    /// The stored API token is never copied into the model; the form only gets HasApiToken, so an
    /// existing token is not sent to the page. Both UTC dates are shown in the current user's time
    /// zone, and a null date stays null.
    /// </summary>
    protected async Task<AccountModel> PrepareModelAsync(CdonAccount account)
    {
        var model = new AccountModel
        {
            Id = account.Id,
            Name = account.Name,
            Active = account.Active,
            StoreId = account.StoreId,
            DisplayOrder = account.DisplayOrder,
            MerchantId = account.MerchantId,
            HasApiToken = !string.IsNullOrEmpty(account.ApiToken),
            UseSandbox = account.UseSandbox,
            ConnectionInfo = account.ConnectionInfo,
            SellInSweden = account.SellInSweden,
            SellInDenmark = account.SellInDenmark,
            SellInFinland = account.SellInFinland,
            SellInNorway = account.SellInNorway,
            ArticleModeId = account.ArticleModeId,
            ProductKeyId = account.ProductKeyId,
            ReferencePrefix = account.ReferencePrefix,
            DefaultCategoryId = account.DefaultCategoryId,
            ShippingTimeMin = account.ShippingTimeMin,
            ShippingTimeMax = account.ShippingTimeMax,
            ShippedFrom = account.ShippedFrom,
            ShippingConfigurationIds = account.ShippingConfigurationIds,
            VatRateMapping = account.VatRateMapping,
            UploadPrices = account.UploadPrices,
            PriceMarkupPercent = account.PriceMarkupPercent,
            UploadStock = account.UploadStock,
            StockReserve = account.StockReserve,
            MaxStock = account.MaxStock,
            DefaultStock = account.DefaultStock,
            ImportOrders = account.ImportOrders,
            ImportOrdersFrom = account.ImportOrdersFromUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(account.ImportOrdersFromUtc.Value, DateTimeKind.Utc)
                : null,
            LastOrdersSync = account.LastOrdersSyncUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc)
                : null,
            AcceptOrders = account.AcceptOrders,
            VirtualCustomerEmail = account.VirtualCustomerEmail,
            UnknownProductBehaviourId = account.UnknownProductBehaviourId,
            CancelOnCdon = account.CancelOnCdon,
            UploadShipments = account.UploadShipments,
            WaitForTrackingNumber = account.WaitForTrackingNumber,
            DefaultCarrierName = account.DefaultCarrierName,
            CarrierMapping = account.CarrierMapping
        };

        await PrepareListsAsync(model);

        return model;
    }

    /// <summary>
    /// Copies the form onto the entity, trimming text. Blank optional texts become empty strings,
    /// except DefaultCategoryId, which becomes null. ConnectionInfo and LastOrdersSyncUtc are not
    /// written here, so they keep whatever value is stored.
    /// </summary>
    protected async Task MapModelToAccountAsync(AccountModel model, CdonAccount account)
    {
        account.Name = model.Name?.Trim();
        account.Active = model.Active;
        account.StoreId = model.StoreId;
        account.DisplayOrder = model.DisplayOrder;
        account.MerchantId = model.MerchantId?.Trim();

        // A blank token field keeps the stored token, so saving the form without retyping the
        // token does not erase it. It also means the form cannot clear a token.
        if (!string.IsNullOrWhiteSpace(model.ApiToken))
            account.ApiToken = model.ApiToken.Trim();

        account.UseSandbox = model.UseSandbox;
        account.SellInSweden = model.SellInSweden;
        account.SellInDenmark = model.SellInDenmark;
        account.SellInFinland = model.SellInFinland;
        account.SellInNorway = model.SellInNorway;
        account.ArticleModeId = model.ArticleModeId;
        account.ProductKeyId = model.ProductKeyId;
        account.ReferencePrefix = model.ReferencePrefix?.Trim() ?? string.Empty;
        account.DefaultCategoryId = string.IsNullOrWhiteSpace(model.DefaultCategoryId) ? null : model.DefaultCategoryId.Trim();
        account.ShippingTimeMin = model.ShippingTimeMin;
        account.ShippingTimeMax = model.ShippingTimeMax;
        // Anything other than the non-EU constant, including null, is stored as the EU constant.
        account.ShippedFrom = model.ShippedFrom == CdonDefaults.ShippedFromNonEu ? CdonDefaults.ShippedFromNonEu : CdonDefaults.ShippedFromEu;
        account.ShippingConfigurationIds = model.ShippingConfigurationIds?.Trim() ?? string.Empty;
        account.VatRateMapping = model.VatRateMapping?.Trim() ?? string.Empty;
        account.UploadPrices = model.UploadPrices;
        account.PriceMarkupPercent = model.PriceMarkupPercent;
        account.UploadStock = model.UploadStock;
        account.StockReserve = model.StockReserve;
        account.MaxStock = model.MaxStock;
        account.DefaultStock = model.DefaultStock;
        account.ImportOrders = model.ImportOrders;
        // The date entered in the user's time zone is converted back to UTC. An empty field keeps
        // the stored value, and for an account with no stored value it falls back to the current
        // UTC time.
        account.ImportOrdersFromUtc = model.ImportOrdersFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.ImportOrdersFrom.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : account.ImportOrdersFromUtc ?? DateTime.UtcNow;
        account.AcceptOrders = model.AcceptOrders;
        // A blank address falls back to the default virtual customer email, so the stored value is
        // never empty.
        account.VirtualCustomerEmail = string.IsNullOrWhiteSpace(model.VirtualCustomerEmail)
            ? CdonDefaults.DefaultVirtualCustomerEmail
            : model.VirtualCustomerEmail.Trim();
        account.UnknownProductBehaviourId = model.UnknownProductBehaviourId;
        account.CancelOnCdon = model.CancelOnCdon;
        account.UploadShipments = model.UploadShipments;
        account.WaitForTrackingNumber = model.WaitForTrackingNumber;
        account.DefaultCarrierName = model.DefaultCarrierName?.Trim() ?? string.Empty;
        account.CarrierMapping = model.CarrierMapping?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// The manager returns configurations, an error and a warning. A non-empty error produces only
    /// an error notification. Otherwise a success message is filled with the environment name, the
    /// merchant id and the configurations, and a warning, if any, is shown after it.
    /// </summary>
    protected async Task TestConnectionAsync(CdonAccount account)
    {
        var (configurations, error, warning) = await _cdonManager.TestConnectionAsync(account);

        if (!string.IsNullOrEmpty(error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Cdon.Connection.Failed"), error));
            return;
        }

        var environment = await _localizationService.GetResourceAsync(account.UseSandbox ? "Plugins.MelveVo.Cdon.Environment.Sandbox" : "Plugins.MelveVo.Cdon.Environment.Production");
        _notificationService.SuccessNotification(string.Format(
            await _localizationService.GetResourceAsync("Plugins.MelveVo.Cdon.Connection.Success"),
            environment, account.MerchantId, configurations));

        if (!string.IsNullOrEmpty(warning))
            _notificationService.WarningNotification(warning);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns only the grid page; the rows are loaded separately by the AccountList POST.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public IActionResult List()
    {
        var model = new AccountSearchModel();
        model.SetGridPageSize();

        return View(CdonDefaults.AccountListView, model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> AccountList(AccountSearchModel searchModel)
    {
        // The accounts are paged in memory with the grid's page settings after the full list is
        // loaded.
        var accounts = (await _accountService.GetAllAccountsAsync(false)).ToPagedList(searchModel);
        // Store names are loaded once into a dictionary; an account whose store no longer exists
        // gets a null StoreName from GetValueOrDefault.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // Status counts for all accounts are fetched in one call and then filtered per row below.
        var counts = await _articleService.GetStatusCountsAsync();
        // PrepareToGridAsync runs this projection on each account of the current page.
        var model = await new AccountListModel().PrepareToGridAsync(searchModel, accounts, () => accounts.SelectAwait(async account =>
        {
            // Sorting by status keeps the labels in the same order on every row.
            var accountCounts = counts.Where(item => item.AccountId == account.Id).OrderBy(item => item.Status);
            var articleCounts = new List<string>();

            foreach (var item in accountCounts)
            {
                var status = await _localizationService.GetLocalizedEnumAsync(item.Status);
                // Each label puts the localized status name and its count into CountLabelFormat.
                // An account with no articles ends up with an empty ArticleCounts string.
                articleCounts.Add(string.Format(CdonDefaults.CountLabelFormat, status, item.Count));
            }

            return new AccountModel
            {
                Id = account.Id,
                Name = account.Name,
                Active = account.Active,
                StoreName = stores.GetValueOrDefault(account.StoreId),
                Markets = CdonAccountService.GetMarketCodes(account),
                UseSandbox = account.UseSandbox,
                ArticleMode = await _localizationService.GetLocalizedEnumAsync(account.ArticleMode),
                ArticleCounts = string.Join(CdonDefaults.CountSeparator, articleCounts),
                ImportOrders = account.ImportOrders,
                LastOrdersSync = account.LastOrdersSyncUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc)
                    : null,
                DisplayOrder = account.DisplayOrder
            };
        }));

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create()
    {
        // The new account is prefilled with defaults. If no store exists, StoreId is 0 and the
        // POST store check rejects it until a store is chosen.
        var stores = await _storeService.GetAllStoresAsync();
        var model = await PrepareModelAsync(new CdonAccount
        {
            Active = true,
            StoreId = stores.FirstOrDefault()?.Id ?? 0,
            SellInSweden = true,
            ArticleMode = ArticleMode.Manual,
            ProductKey = ProductKey.Sku,
            ShippingTimeMin = CdonDefaults.DefaultShippingTimeMin,
            ShippingTimeMax = CdonDefaults.DefaultShippingTimeMax,
            ShippedFrom = CdonDefaults.ShippedFromEu,
            UploadPrices = true,
            UploadStock = true,
            ImportOrders = true,
            ImportOrdersFromUtc = DateTime.UtcNow,
            AcceptOrders = false,
            VirtualCustomerEmail = CdonDefaults.DefaultVirtualCustomerEmail,
            UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct,
            CancelOnCdon = true,
            UploadShipments = true,
            WaitForTrackingNumber = true
        });

        return View(CdonDefaults.AccountView, model);
    }

    /// <summary>
    /// Pressing the save-continue button sets continueEditing to true, and one of the three buttons
    /// must be present in the form for this action to be selected.
    /// </summary>
    [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue", "save-test")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create(AccountModel model, bool continueEditing, IFormCollection form)
    {
        // A store id that does not exist is recorded as a model error, next to any attribute
        // validation errors.
        if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
            ModelState.AddModelError(nameof(model.StoreId), await _localizationService.GetResourceAsync("Plugins.MelveVo.Cdon.Account.Fields.Store.Required"));

        if (!ModelState.IsValid)
        {
            // The posted values are shown again with freshly built option lists, and nothing is
            // saved.
            await PrepareListsAsync(model);

            return View(CdonDefaults.AccountView, model);
        }

        // The same timestamp is used for both fields, so a new account shows as created and
        // updated at once.
        var createdOnUtc = DateTime.UtcNow;
        var account = new CdonAccount { CreatedOnUtc = createdOnUtc, UpdatedOnUtc = createdOnUtc };
        await MapModelToAccountAsync(model, account);

        // The account is saved before the test and before the redirects, which read account.Id
        // after the insert.
        await _accountService.InsertAccountAsync(account);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Cdon.Account.Saved"));

        // save-test wins over continueEditing and always returns to Edit, so the test
        // notifications show on that page.
        if (form.ContainsKey("save-test"))
        {
            await TestConnectionAsync(account);

            return RedirectToAction(nameof(Edit), new { id = account.Id });
        }

        return continueEditing
            ? RedirectToAction(nameof(Edit), new { id = account.Id })
            : RedirectToAction(nameof(List));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(int id)
    {
        // An unknown id goes back to the list without any notification.
        var account = await _accountService.GetAccountByIdAsync(id);

        if (account == null)
            return RedirectToAction(nameof(List));

        var model = await PrepareModelAsync(account);

        return View(CdonDefaults.AccountView, model);
    }

    [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue", "save-test")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(AccountModel model, bool continueEditing, IFormCollection form)
    {
        // The entity is reloaded from the posted Id; if it no longer exists, the post is dropped
        // and the list is shown.
        var account = await _accountService.GetAccountByIdAsync(model.Id);

        if (account == null)
            return RedirectToAction(nameof(List));

        if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
            ModelState.AddModelError(nameof(model.StoreId), await _localizationService.GetResourceAsync("Plugins.MelveVo.Cdon.Account.Fields.Store.Required"));

        if (!ModelState.IsValid)
        {
            // These values are not posted back, so on an invalid post they are read from the
            // stored account before the form is shown again.
            model.HasApiToken = !string.IsNullOrEmpty(account.ApiToken);
            model.ConnectionInfo = account.ConnectionInfo;
            model.LastOrdersSync = account.LastOrdersSyncUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc)
                : null;
            await PrepareListsAsync(model);

            return View(CdonDefaults.AccountView, model);
        }

        // The key is built from the sandbox flag, the merchant id and the first market's code,
        // taken before mapping. With no market, the code part is empty. Switching only the sandbox
        // flag turns the leading False into True, so the keys differ.
        var connectionKey = $"{account.UseSandbox}:{account.MerchantId}:{CdonAccountService.GetMarkets(account).FirstOrDefault()?.Code}";
        await MapModelToAccountAsync(model, account);

        var updatedConnectionKey = $"{account.UseSandbox}:{account.MerchantId}:{CdonAccountService.GetMarkets(account).FirstOrDefault()?.Code}";
        // The comparison ignores letter case, so a merchant id that differs only in case does not
        // count as a change. Any new token typed into the form counts as a change, even if it
        // matches the stored one.
        var keyChanged = !string.Equals(connectionKey, updatedConnectionKey, StringComparison.InvariantCultureIgnoreCase) || !string.IsNullOrWhiteSpace(model.ApiToken);

        // The update is saved first; the category cache for the account is cleared only when the
        // connection key or the token changed.
        await _accountService.UpdateAccountAsync(account);
        if (keyChanged)
            await _cdonManager.ClearCategoryCacheAsync(account.Id);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Cdon.Account.Updated"));

        if (form.ContainsKey("save-test"))
        {
            await TestConnectionAsync(account);

            return RedirectToAction(nameof(Edit), new { id = account.Id });
        }

        return continueEditing
            ? RedirectToAction(nameof(Edit), new { id = account.Id })
            : RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);

        if (account == null)
            return RedirectToAction(nameof(List));

        // The account is deleted before its cached categories are cleared. The cache is cleared by
        // the id parameter, so it does not depend on the deleted entity.
        await _accountService.DeleteAccountAsync(account);
        await _cdonManager.ClearCategoryCacheAsync(id);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Cdon.Account.Deleted"));

        return RedirectToAction(nameof(List));
    }

    #endregion
}
