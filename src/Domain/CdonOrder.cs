using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Cdon.Domain;

/// <summary>
/// Holds a marketplace order's data for one article: the marketplace and customer order ids, the
/// local order and order item ids, amounts, state and delivery data, and the progress of import,
/// acceptance and shipment with their attempt counters.
/// </summary>
public class CdonOrder : BaseEntity
{
    public int AccountId { get; set; }
    public int StoreId { get; set; }
    public string CdonOrderId { get; set; }
    public string CustomerOrderId { get; set; }
    public int OrderId { get; set; }
    public int OrderItemId { get; set; }
    public string ArticleId { get; set; }
    public string ArticleSku { get; set; }
    public string Title { get; set; }
    public int Quantity { get; set; }
    public string Market { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Amount { get; set; }
    public decimal VatAmount { get; set; }
    public string CdonState { get; set; }
    public string DeliveryName { get; set; }
    public string CarrierServiceCode { get; set; }
    public string Carrier { get; set; }
    public DateTime? OrderPlacedUtc { get; set; }
    public DateTime? CdonUpdatedUtc { get; set; }
    public DateTime? FulfillmentDeadlineUtc { get; set; }
    public DateTime? LastSeenOnUtc { get; set; }
    public int ImportStatusId { get; set; }
    /// <summary>
    /// ImportStatus and ShipmentStatus are enum casts over ImportStatusId and ShipmentStatusId,
    /// which hold the stored values.
    /// </summary>
    public CdonOrderImportStatus ImportStatus { get => (CdonOrderImportStatus)ImportStatusId; set => ImportStatusId = (int)value; }
    public DateTime? AcceptedOnUtc { get; set; }
    public int AcceptAttempts { get; set; }
    public int ShipmentStatusId { get; set; }
    public CdonShipmentStatus ShipmentStatus { get => (CdonShipmentStatus)ShipmentStatusId; set => ShipmentStatusId = (int)value; }
    public int ShipmentAttempts { get; set; }
    /// <summary>
    /// Together with ShipmentAttempts, this holds shipment retry state; null means no next attempt
    /// time is set.
    /// </summary>
    public DateTime? NextShipmentAttemptOnUtc { get; set; }
    public DateTime? FulfilledOnUtc { get; set; }
    public string TrackingSent { get; set; }
    public bool CancelledByPlugin { get; set; }
    public string LastError { get; set; }
    public DateTime? PiiDeletedOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
