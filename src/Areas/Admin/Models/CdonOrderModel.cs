using Nop.Web.Framework;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

/// <summary>
/// Represents a CDON order model
/// </summary>
public record CdonOrderModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the hosted account ID
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the hosted account display name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Account")]
    public string AccountName { get; set; }

    /// <summary>
    /// Gets or sets the CDON order ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.CdonOrderId")]
    public string CdonOrderId { get; set; }

    /// <summary>
    /// Gets or sets the CDON customer order ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.CustomerOrderId")]
    public string CustomerOrderId { get; set; }

    /// <summary>
    /// Gets or sets the shop order ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.OrderId")]
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the shop order number
    /// </summary>
    public string CustomOrderNumber { get; set; }

    /// <summary>
    /// Gets or sets the store display name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets the market code
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Market")]
    public string Market { get; set; }

    /// <summary>
    /// Gets or sets the raw CDON state
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.CdonState")]
    public string CdonState { get; set; }

    /// <summary>
    /// Gets or sets the CDON placed date
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.OrderPlaced")]
    public DateTime? OrderPlaced { get; set; }

    /// <summary>
    /// Gets or sets the CDON fulfillment deadline
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.FulfillmentDeadline")]
    public DateTime? FulfillmentDeadline { get; set; }

    /// <summary>
    /// Gets or sets the CDON acceptance timestamp
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.AcceptedOn")]
    public DateTime? AcceptedOn { get; set; }

    /// <summary>
    /// Gets or sets the CDON delivery payload summary
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Delivery")]
    public string Delivery { get; set; }

    /// <summary>
    /// Gets or sets the import status ID
    /// </summary>
    public int ImportStatusId { get; set; }

    /// <summary>
    /// Gets or sets the import status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.ImportStatus")]
    public string ImportStatus { get; set; }

    /// <summary>
    /// Gets or sets the outbound shipment status ID
    /// </summary>
    public int ShipmentStatusId { get; set; }

    /// <summary>
    /// Gets or sets the outbound shipment status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.ShipmentStatus")]
    public string ShipmentStatus { get; set; }

    /// <summary>
    /// Gets or sets the next shipment attempt timestamp
    /// </summary>
    public DateTime? NextShipmentAttemptOn { get; set; }

    /// <summary>
    /// Gets or sets the last error message
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the local update timestamp
    /// </summary>
    public DateTime UpdatedOn { get; set; }

    #endregion
}
