/*
 * Renders an admin panel on the order details page for store orders linked to a CDON order record.
 * InvokeAsync acts only for the order details block zone when given an order model with a non-zero
 * id. It checks the CDON permission, loads the linked CDON order and its account, and converts
 * stored UTC times to the current user's time. It then builds an OrderPanelModel with action
 * flags, a log count and other orders from the same checkout. A different zone, a missing
 * permission or no CDON record each return empty content, so nothing is rendered.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Components;

public class CdonOrderPanelViewComponent : NopViewComponent
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IOrderService _orderService;
    protected readonly IPermissionService _permissionService;
    protected readonly IWorkContext _workContext;
    protected readonly CdonAccountService _accountService;
    protected readonly CdonLogService _logService;
    protected readonly CdonOrderService _cdonOrderService;

    public CdonOrderPanelViewComponent(IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IOrderService orderService,
        IPermissionService permissionService,
        IWorkContext workContext,
        CdonAccountService accountService,
        CdonLogService logService,
        CdonOrderService cdonOrderService)
    {
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _orderService = orderService;
        _permissionService = permissionService;
        _workContext = workContext;
        _accountService = accountService;
        _logService = logService;
        _cdonOrderService = cdonOrderService;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // An id of 0 is skipped because the CDON record is looked up by the stored order id.
        if (widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock)
            && additionalData is OrderModel order
            && order.Id != 0)
        {
            // Without this permission the panel is suppressed entirely rather than shown
            // read-only.
            if (!await _permissionService.AuthorizeAsync(CdonPermissionProvider.ManageCdon))
                return Content(string.Empty);

            var cdonOrder = await _cdonOrderService.GetByOrderIdAsync(order.Id);
            if (cdonOrder == null)
                return Content(string.Empty);

            // The account may be null. Later uses go through null-conditional access, and
            // HasCredentials receives it as is.
            var account = await _accountService.GetAccountByIdAsync(cdonOrder.AccountId);

            // This separate permission gates only the accept and fulfil flags below; viewing the
            // panel needs ManageCdon.
            var hasManagePermission = await _permissionService.AuthorizeAsync(CdonPermissionProvider.ManageOrders);
            // The comparison ignores case, so the stored state text matches the created constant
            // in any casing.
            var hasCreatedState = string.Equals(cdonOrder.CdonState, CdonDefaults.OrderStateCreated, StringComparison.InvariantCultureIgnoreCase);

            // Dates are converted from UTC to the current user's time and stay null when unset.
            // Delivery joins the name and carrier code with a dash: Home and X1 give Home-X1, a
            // missing code gives Home, and no name gives null. The retry time is shown only while
            // the shipment status is Failed. Article uses the invariant culture, so its numbers do
            // not follow the admin's language. CanAccept needs the orders permission, the created
            // state, no earlier acceptance and account credentials. CanFulfil needs the
            // permission, an account with shipment upload on, and a status other than None or
            // Sent.
            var model = new OrderPanelModel
            {
                Id = cdonOrder.Id,
                OrderId = cdonOrder.OrderId,
                AccountName = account?.Name,
                CdonOrderId = cdonOrder.CdonOrderId,
                CustomerOrderId = cdonOrder.CustomerOrderId,
                Market = cdonOrder.Market,
                CdonState = cdonOrder.CdonState,

                OrderPlaced = cdonOrder.OrderPlacedUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(cdonOrder.OrderPlacedUtc.Value, DateTimeKind.Utc)
                    : null,
                FulfillmentDeadline = cdonOrder.FulfillmentDeadlineUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(cdonOrder.FulfillmentDeadlineUtc.Value, DateTimeKind.Utc)
                    : null,
                Delivery = string.IsNullOrEmpty(cdonOrder.DeliveryName)
                    ? null
                    : $"{cdonOrder.DeliveryName}{(string.IsNullOrEmpty(cdonOrder.CarrierServiceCode) ? string.Empty : $"-{cdonOrder.CarrierServiceCode}")}",
                AcceptedOn = cdonOrder.AcceptedOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(cdonOrder.AcceptedOnUtc.Value, DateTimeKind.Utc)
                    : null,

                ImportStatusId = cdonOrder.ImportStatusId,
                ImportStatus = await _localizationService.GetLocalizedEnumAsync(cdonOrder.ImportStatus),

                ShipmentStatusId = cdonOrder.ShipmentStatusId,
                ShipmentStatus = await _localizationService.GetLocalizedEnumAsync(cdonOrder.ShipmentStatus),
                NextShipmentAttemptOn = cdonOrder.NextShipmentAttemptOnUtc.HasValue && cdonOrder.ShipmentStatus == CdonShipmentStatus.Failed
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(cdonOrder.NextShipmentAttemptOnUtc.Value, DateTimeKind.Utc)
                    : null,
                TrackingSent = cdonOrder.TrackingSent,

                LastError = cdonOrder.LastError,
                Article = string.Format(CultureInfo.InvariantCulture, "{0} - {1} ({2}) - {3:# ### ##0.00} {4} (VAT: {5:# ### ##0.00})", cdonOrder.ArticleSku, cdonOrder.Title, cdonOrder.Quantity, cdonOrder.Amount, cdonOrder.CurrencyCode, cdonOrder.VatAmount),

                PiiDeletedOn = cdonOrder.PiiDeletedOnUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(cdonOrder.PiiDeletedOnUtc.Value, DateTimeKind.Utc)
                    : null,

                CanAccept = hasManagePermission && hasCreatedState && cdonOrder.AcceptedOnUtc == null && CdonAccountService.HasCredentials(account),
                CanFulfil = hasManagePermission && account?.UploadShipments == true && cdonOrder.ShipmentStatus != CdonShipmentStatus.None && cdonOrder.ShipmentStatus != CdonShipmentStatus.Sent,

                LogCount = await _logService.CountByOrderAsync(cdonOrder.OrderId)
            };

            var sameCheckoutOrders = await _cdonOrderService.GetSameCheckoutOrdersAsync(cdonOrder);

            foreach (var item in sameCheckoutOrders)
            {
                // Entries with OrderId 0 have no store order to link and are skipped. The label is
                // the store's custom order number, falling back to the numeric id when the order
                // cannot be loaded.
                if (item.OrderId > 0)
                {
                    var storeOrder = await _orderService.GetOrderByIdAsync(item.OrderId);
                    model.SameCheckoutOrders.Add((item.OrderId, storeOrder?.CustomOrderNumber ?? item.OrderId.ToString(CultureInfo.InvariantCulture)));
                }
            }

            // This is a per-admin preference stored as a generic attribute on the current
            // customer, so each admin keeps their own setting. The view reads it from ViewBag.
            ViewBag.HideOrderBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), CdonDefaults.HideOrderBlock);

            return View($"{CdonDefaults.PluginMvcPath}/Areas/Admin/Views/OrderPanel.cshtml", model);
        }

        return Content(string.Empty);
    }
}
