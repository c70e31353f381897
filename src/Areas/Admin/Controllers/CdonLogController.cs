/*
 * Admin log viewer: List renders the page with its filter choices and an optional order or product
 * preset, and the grid then posts LogList for each page. LogList converts the date filters from
 * the admin's time zone to UTC, asks CdonLogService for one page, and maps each record to a row
 * with account, store, product and order names resolved. Both actions require the ManageCdon
 * permission.
 */
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Controllers;

/// <summary>
/// Plugin log list
/// </summary>
public class CdonLogController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly IOrderService _orderService;
    protected readonly IProductService _productService;
    protected readonly IStoreService _storeService;
    protected readonly CdonAccountService _accountService;
    protected readonly CdonLogService _logService;
    protected readonly CdonModelFactory _modelFactory;

    #endregion

    #region Ctor

    public CdonLogController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        IOrderService orderService,
        IProductService productService,
        IStoreService storeService,
        CdonAccountService accountService,
        CdonLogService logService,
        CdonModelFactory modelFactory)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _orderService = orderService;
        _productService = productService;
        _storeService = storeService;
        _accountService = accountService;
        _logService = logService;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Turns an enum's members into filter choices: duplicates by value dropped, plain copies made,
    /// and an "All" entry with value "0" put first; false keeps the passed member from being marked
    /// selected, so it only fixes the enum type.
    /// </summary>
    protected virtual async Task<IList<SelectListItem>> PrepareEnumItemsAsync<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        return (await value.ToSelectListAsync(false))
            .DistinctBy(item => item.Value)
            .Select(item => new SelectListItem(item.Text, item.Value))
            .Prepend(new SelectListItem(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Common.All"), "0"))
            .ToList();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Shows the log list
    /// </summary>
    /// <param name="orderId">Store order to filter by (the order panel's log link)</param>
    /// <param name="productId">Product to filter by</param>
    [CheckPermission(CdonPermissionProvider.ManageCdon)]
    public async Task<IActionResult> List(int? orderId = null, int? productId = null)
    {
        // The incoming ids prefill the filters, so the grid's first request is already narrowed to
        // that order or product.
        var model = new LogSearchModel { OrderId = orderId, ProductId = productId };
        model.SetGridPageSize();

        await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, 0);
        // Inserted at index 0 after the account list is filled, putting "All" with value "0" at
        // the top.
        model.AvailableAccounts.Insert(0, new SelectListItem(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Common.All"), "0"));
        model.AvailableLogTypes = await PrepareEnumItemsAsync(CdonLogType.Article);
        model.AvailableLogLevels = await PrepareEnumItemsAsync(CdonLogLevel.Low);

        return View(CdonDefaults.AdminViewPath + "/CdonLog/List.cshtml", model);
    }

    /// <summary>
    /// Answers one grid page of log records
    /// </summary>
    /// <param name="searchModel">Filters and page</param>
    [HttpPost]
    [CheckPermission(CdonPermissionProvider.ManageCdon)]
    public async Task<IActionResult> LogList(LogSearchModel searchModel)
    {
        // Entered dates are read in the admin's time zone and converted to UTC; the To date is
        // moved one day forward first, so records made during that whole chosen day fall before
        // the bound.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // Grid pages count from 1 and the service from 0, so page 1 becomes pageIndex 0.
        var logs = await _logService.SearchLogsAsync(accountId: searchModel.AccountId,
            logTypeId: searchModel.LogTypeId,
            logLevelId: searchModel.LogLevelId,
            orderId: searchModel.OrderId,
            productId: searchModel.ProductId,
            searchText: searchModel.SearchText,
            createdFromUtc: searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : null,
            createdToUtc: searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value.AddDays(1), timeZone) : null,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Account and store names are loaded once as id-to-name maps; GetValueOrDefault leaves the
        // name null for an id that is not present, such as 0.
        var accounts = (await _accountService.GetAllAccountsAsync()).ToDictionary(account => account.Id, account => account.Name);
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // Products are fetched in one call, only for the distinct positive ids found on this page.
        var products = (await _productService.GetProductsByIdsAsync(logs.Select(log => log.ProductId).Where(id => id > 0).Distinct().ToArray()))
            .ToDictionary(product => product.Id, product => product.Name);

        // Order numbers, by contrast, are looked up per row: one call for each record whose order
        // id is above 0, and a missing order leaves the number null.
        var model = await new LogListModel().PrepareToGridAsync(searchModel, logs, () => logs.SelectAwait(async log => new LogModel
        {
            Id = log.Id,
            AccountName = accounts.GetValueOrDefault(log.AccountId),
            StoreName = stores.GetValueOrDefault(log.StoreId),
            LogTypeId = log.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(log.LogType),
            LogLevelId = log.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(log.LogLevel),
            OrderId = log.OrderId,
            CustomOrderNumber = log.OrderId > 0 ? (await _orderService.GetOrderByIdAsync(log.OrderId))?.CustomOrderNumber : null,
            ProductId = log.ProductId,
            ProductName = products.GetValueOrDefault(log.ProductId),
            Sku = log.Sku,
            Message = log.Message,
            Details = log.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(log.CreatedOnUtc, DateTimeKind.Utc)
        }));

        return Json(model);
    }

    #endregion
}
