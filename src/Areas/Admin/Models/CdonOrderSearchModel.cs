using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

/// <summary>
/// Represents a CDON order search model
/// </summary>
public record CdonOrderSearchModel : BaseSearchModel
{
    #region Ctor

    public CdonOrderSearchModel()
    {
        AvailableAccounts = [];
        AvailableImportStatuses = [];
        AvailableShipmentStatuses = [];
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the hosted account ID filter
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Search.Account")]
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the available hosted accounts
    /// </summary>
    public IList<SelectListItem> AvailableAccounts { get; set; }

    /// <summary>
    /// Gets or sets the import status ID filter
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Search.ImportStatus")]
    public int ImportStatusId { get; set; }

    /// <summary>
    /// Gets or sets the available import statuses
    /// </summary>
    public IList<SelectListItem> AvailableImportStatuses { get; set; }

    /// <summary>
    /// Gets or sets the shipment status ID filter
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Search.ShipmentStatus")]
    public int ShipmentStatusId { get; set; }

    /// <summary>
    /// Gets or sets the available shipment statuses
    /// </summary>
    public IList<SelectListItem> AvailableShipmentStatuses { get; set; }

    /// <summary>
    /// Gets or sets the CDON order ID or customer order ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Search.CdonOrderId")]
    public string CdonOrderId { get; set; }

    /// <summary>
    /// Gets or sets the shop order ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    /// <summary>
    /// Gets or sets the placed-from date
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Search.PlacedFrom")]
    [UIHint("DateNullable")]
    public DateTime? PlacedFrom { get; set; }

    /// <summary>
    /// Gets or sets the placed-to date
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Search.PlacedTo")]
    [UIHint("DateNullable")]
    public DateTime? PlacedTo { get; set; }

    /// <summary>
    /// Gets or sets whether to show only unaccepted imported orders
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Search.NotAcceptedOnly")]
    public bool NotAcceptedOnly { get; set; }

    #endregion
}
