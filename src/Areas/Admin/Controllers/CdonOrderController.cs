/*
 * Admin screen for imported CDON orders: List renders the filter choices, OrderList answers grid
 * pages, and three POST actions act on ids selected in the list or sent by the order panel.
 * AcceptNow and SendShipmentNow hand the ids to CdonManager and return its run result as JSON,
 * while RetryImport reports the count the manager returns. An empty or missing selection is
 * answered with success false before the manager is called. Viewing needs ManageCdon, the actions
 * ManageOrders.
 */
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Controllers;

/// <summary>
/// CDON order list and the order actions (accept now, send shipment now, retry import) of the list and the order panel.
/// The actions answer the {success, message} envelope shape.
/// </summary>
public class CdonOrderController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly IOrderService _orderService;
    protected readonly IStoreService _storeService;
    protected readonly CdonAccountService _accountService;
    protected readonly CdonOrderService _cdonOrderService;
    protected readonly CdonManager _cdonManager;
    protected readonly CdonModelFactory _modelFactory;

    #endregion

    #region Ctor

    public CdonOrderController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        IOrderService orderService,
        IStoreService storeService,
        CdonAccountService accountService,
        CdonOrderService cdonOrderService,
        CdonManager cdonManager,
        CdonModelFactory modelFactory)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _orderService = orderService;
        _storeService = storeService;
        _accountService = accountService;
        _cdonOrderService = cdonOrderService;
        _cdonManager = cdonManager;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Converts a stored UTC time to the admin's zone and lets null through, so unset dates stay
    /// empty in the grid.
    /// </summary>
    protected virtual async Task<DateTime?> ToUserTimeAsync(DateTime? utc) =>
        utc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc) : null;

    /// <summary>
    /// Same shaping as the log list: deduplicated by value, copied, and headed by "All" with value
    /// "0".
    /// </summary>
    protected virtual async Task<IList<SelectListItem>> PrepareStatusesAsync<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        return (await value.ToSelectListAsync(false))
            .DistinctBy(item => item.Value)
            .Select(item => new SelectListItem(item.Text, item.Value))
            .Prepend(new SelectListItem(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Common.All"), "0"))
            .ToList();
    }

    /// <summary>
    /// Answers JSON instead of a notification and redirect, so the calling grid or order panel can
    /// show the message in place.
    /// </summary>
    protected virtual async Task<IActionResult> RunResultAsync(CdonRunResult result, string resourceName)
    {
        var (message, success) = await _modelFactory.FormatRunResultAsync(result, resourceName);
        return Json(new { success, message });
    }

    protected virtual async Task<IActionResult> NothingSelectedAsync()
    {
        var message = await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.NothingSelected");
        return Json(new { success = false, message });
    }

    #endregion

    #region List

    /// <summary>
    /// Shows the order list
    /// </summary>
    [CheckPermission(CdonPermissionProvider.ManageCdon)]
    public async Task<IActionResult> List()
    {
        var model = new CdonOrderSearchModel();
        model.SetGridPageSize();

        await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, 0);
        model.AvailableAccounts.Insert(0, new SelectListItem(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Common.All"), "0"));
        // The passed members only fix which enum types supply the import and shipment status
        // choices.
        model.AvailableImportStatuses = await PrepareStatusesAsync(CdonOrderImportStatus.Imported);
        model.AvailableShipmentStatuses = await PrepareStatusesAsync(CdonShipmentStatus.None);

        return View(CdonDefaults.AdminViewPath + "/CdonOrder/List.cshtml", model);
    }

    /// <summary>
    /// Answers one grid page of CDON orders
    /// </summary>
    /// <param name="searchModel">Filters and page</param>
    [HttpPost]
    [CheckPermission(CdonPermissionProvider.ManageCdon)]
    public async Task<IActionResult> OrderList(CdonOrderSearchModel searchModel)
    {
        // Dates are handled as in the log list: read in the admin's zone, converted to UTC, and
        // the To date advanced one day so the chosen day is included; page 1 maps to pageIndex 0.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        var records = await _cdonOrderService.SearchOrdersAsync(accountId: searchModel.AccountId,
            importStatusId: searchModel.ImportStatusId,
            shipmentStatusId: searchModel.ShipmentStatusId,
            cdonOrderId: searchModel.CdonOrderId,
            orderId: searchModel.OrderId,
            placedFromUtc: searchModel.PlacedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.PlacedFrom.Value, timeZone) : null,
            placedToUtc: searchModel.PlacedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.PlacedTo.Value.AddDays(1), timeZone) : null,
            notAcceptedOnly: searchModel.NotAcceptedOnly,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Name maps are built once per page; an unknown account or store id leaves its name null.
        var accounts = (await _accountService.GetAllAccountsAsync()).ToDictionary(account => account.Id, account => account.Name);
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        // Each row may cost one order lookup. NextShipmentAttemptOn is filled only when the
        // shipment status is Failed, so other rows show no retry time even if one is stored.
        var model = await new CdonOrderListModel().PrepareToGridAsync(searchModel, records, () => records.SelectAwait(async record => new CdonOrderModel
        {
            Id = record.Id,
            AccountId = record.AccountId,
            AccountName = accounts.GetValueOrDefault(record.AccountId),
            CdonOrderId = record.CdonOrderId,
            CustomerOrderId = record.CustomerOrderId,
            OrderId = record.OrderId,
            CustomOrderNumber = record.OrderId > 0 ? (await _orderService.GetOrderByIdAsync(record.OrderId))?.CustomOrderNumber : null,
            StoreName = stores.GetValueOrDefault(record.StoreId),
            Market = record.Market,
            CdonState = record.CdonState,
            OrderPlaced = await ToUserTimeAsync(record.OrderPlacedUtc),
            FulfillmentDeadline = await ToUserTimeAsync(record.FulfillmentDeadlineUtc),
            AcceptedOn = await ToUserTimeAsync(record.AcceptedOnUtc),
            Delivery = record.DeliveryName,
            ImportStatusId = record.ImportStatusId,
            ImportStatus = await _localizationService.GetLocalizedEnumAsync(record.ImportStatus),
            ShipmentStatusId = record.ShipmentStatusId,
            ShipmentStatus = await _localizationService.GetLocalizedEnumAsync(record.ShipmentStatus),
            NextShipmentAttemptOn = record.ShipmentStatus == CdonShipmentStatus.Failed ? await ToUserTimeAsync(record.NextShipmentAttemptOnUtc) : null,
            LastError = record.LastError,
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, DateTimeKind.Utc)
        }));

        return Json(model);
    }

    #endregion

    #region Order actions (order list toolbar + order panel)

    /// <summary>
    /// Accepts the selected CDON orders on CDON now
    /// </summary>
    /// <param name="selectedIds">CDON order record IDs</param>
    [HttpPost]
    [CheckPermission(CdonPermissionProvider.ManageOrders)]
    public async Task<IActionResult> AcceptNow(ICollection<int> selectedIds)
    {
        // A null or empty selection returns success false with a message and never reaches the
        // manager.
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        // ToList copies the posted ids into the list the manager takes.
        var result = await _cdonManager.AcceptOrdersNowAsync(selectedIds.ToList());
        return await RunResultAsync(result, "Admin.MelveVo.Plugin.Marketplace.Cdon.Order.AcceptDone");
    }

    /// <summary>
    /// Sends the shipments of the selected CDON orders now
    /// </summary>
    /// <param name="selectedIds">CDON order record IDs</param>
    [HttpPost]
    [CheckPermission(CdonPermissionProvider.ManageOrders)]
    public async Task<IActionResult> SendShipmentNow(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        var result = await _cdonManager.SendShipmentsNowAsync(selectedIds.ToList());
        return await RunResultAsync(result, "Admin.MelveVo.Plugin.Marketplace.Cdon.Order.ShipmentDone");
    }

    /// <summary>
    /// Discards the selected failed imports so that the next run imports them again
    /// </summary>
    /// <param name="selectedIds">CDON order record IDs</param>
    [HttpPost]
    [CheckPermission(CdonPermissionProvider.ManageOrders)]
    public async Task<IActionResult> RetryImport(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        // The returned count is formatted into the message, and the answer always reports success,
        // even when the count is 0.
        var count = await _cdonManager.RetryImportAsync(selectedIds.ToList());
        var message = string.Format(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.RetryImportDone"), count);
        return Json(new { success = true, message });
    }

    #endregion
}
