/*
 * Stores one marketplace account's settings as a nopCommerce entity: connection credentials, which
 * of four markets to sell in, and options for articles, prices, stock, order import and shipment
 * upload. Three enum-typed properties are views over integer Id columns, so only the integers are
 * persisted.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Cdon.Domain;

public class CdonAccount : BaseEntity
{
    public string Name { get; set; }
    public bool Active { get; set; }
    public int StoreId { get; set; }
    public int DisplayOrder { get; set; }

    public string MerchantId { get; set; }
    public string ApiToken { get; set; }
    public bool UseSandbox { get; set; }
    public string ConnectionInfo { get; set; }

    public bool SellInSweden { get; set; }
    public bool SellInDenmark { get; set; }
    public bool SellInFinland { get; set; }
    public bool SellInNorway { get; set; }

    public int ArticleModeId { get; set; }
    /// <summary>
    /// ArticleMode has no storage of its own. It casts to and from ArticleModeId, and an integer
    /// with no matching enum member still casts without error. ProductKey and
    /// UnknownProductBehaviour work the same way.
    /// </summary>
    public ArticleMode ArticleMode { get => (ArticleMode)ArticleModeId; set => ArticleModeId = (int)value; }
    public int ProductKeyId { get; set; }
    public ProductKey ProductKey { get => (ProductKey)ProductKeyId; set => ProductKeyId = (int)value; }
    public string ReferencePrefix { get; set; }
    public string DefaultCategoryId { get; set; }
    public int ShippingTimeMin { get; set; }
    public int ShippingTimeMax { get; set; }
    public string ShippedFrom { get; set; }
    public string ShippingConfigurationIds { get; set; }
    public string VatRateMapping { get; set; }

    public bool UploadPrices { get; set; }
    public decimal PriceMarkupPercent { get; set; }

    public bool UploadStock { get; set; }
    public int StockReserve { get; set; }
    public int MaxStock { get; set; }
    public int DefaultStock { get; set; }

    public bool ImportOrders { get; set; }
    /// <summary>
    /// These are nullable, so an account can have no import start time or last sync time set, and
    /// null is a state separate from any date.
    /// </summary>
    public DateTime? ImportOrdersFromUtc { get; set; }
    public DateTime? LastOrdersSyncUtc { get; set; }
    public bool AcceptOrders { get; set; }
    public string VirtualCustomerEmail { get; set; }
    public int UnknownProductBehaviourId { get; set; }
    public UnknownProductBehaviour UnknownProductBehaviour { get => (UnknownProductBehaviour)UnknownProductBehaviourId; set => UnknownProductBehaviourId = (int)value; }
    public bool CancelOnCdon { get; set; }
    public bool UploadShipments { get; set; }
    public bool WaitForTrackingNumber { get; set; }
    public string DefaultCarrierName { get; set; }
    public string CarrierMapping { get; set; }

    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
