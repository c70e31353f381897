/*
 * Newtonsoft.Json data shapes for the CDON API, each property bound to a snake_case JSON name so
 * the classes serialize as request bodies and deserialize answers unchanged. The article half
 * covers bulk creation (CreateArticleRequest wrapping CreateArticle), updates sent as a list of
 * per-SKU actions whose Body holds one of three body types, the bulk answer split into success and
 * failed items, SKU status lookups with per-market states, and the listed article form. The order
 * half holds an order with prices, address, delivery and tracking, plus the fulfil, description,
 * test order, carrier service and shipping configuration shapes. Apart from the alias setters on
 * CdonApiOrder and a read-only mirror on MarketStatus, the types hold no logic.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Cdon.Api;

#region Articles

public class LocalizedText
{
    [JsonProperty("language")] public string Language { get; set; }
    [JsonProperty("value")] public string Value { get; set; }
}

/// <summary>
/// Delivery time range for one market, given as whole-number minimum and maximum; UpdateArticleBody
/// carries one entry per market.
/// </summary>
public class ShippingTime
{
    [JsonProperty("market")] public string Market { get; set; }
    [JsonProperty("min")] public int Min { get; set; }
    [JsonProperty("max")] public int Max { get; set; }
}

public class Classification
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("value")] public string Value { get; set; }
}

public class ArticleProperty
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("value")] public string Value { get; set; }
    [JsonProperty("language")] public string Language { get; set; }
}

/// <summary>
/// VatRate is nullable, so an answer without a rate leaves it null instead of 0; AmountIncludingVat
/// is a plain decimal and is therefore always present when serialized.
/// </summary>
public class ArticlePriceValue
{
    [JsonProperty("amount_including_vat")] public decimal AmountIncludingVat { get; set; }
    [JsonProperty("currency")] public string Currency { get; set; }
    [JsonProperty("vat_rate")] public decimal? VatRate { get; set; }
}

public class ArticlePrice
{
    [JsonProperty("market")] public string Market { get; set; }
    [JsonProperty("value")] public ArticlePriceValue Value { get; set; }
}

/// <summary>
/// Article data of the update action (the create body adds SKU, quantity and price)
/// </summary>
public class UpdateArticleBody
{
    [JsonProperty("status")] public string Status { get; set; }
    [JsonProperty("main_image")] public string MainImage { get; set; }
    [JsonProperty("images")] public List<string> Images { get; set; }
    [JsonProperty("markets")] public List<string> Markets { get; set; }
    [JsonProperty("shipping_time")] public List<ShippingTime> ShippingTime { get; set; }
    /// <summary>
    /// Title and Description are lists of language and value pairs, one entry for each language the
    /// text is given in.
    /// </summary>
    [JsonProperty("title")] public List<LocalizedText> Title { get; set; }
    [JsonProperty("description")] public List<LocalizedText> Description { get; set; }
    [JsonProperty("parent_sku")] public string ParentSku { get; set; }
    [JsonProperty("category")] public string Category { get; set; }
    [JsonProperty("brand")] public string Brand { get; set; }
    [JsonProperty("gtin")] public string Gtin { get; set; }
    [JsonProperty("mpn")] public string Mpn { get; set; }
    [JsonProperty("properties")] public List<ArticleProperty> Properties { get; set; }
    [JsonProperty("variational_properties")] public List<string> VariationalProperties { get; set; }
    [JsonProperty("classifications")] public List<Classification> Classifications { get; set; }
    [JsonProperty("shipped_from")] public string ShippedFrom { get; set; }
    [JsonProperty("shipping_configuration_ids")] public List<string> ShippingConfigurationIds { get; set; }
}

/// <summary>
/// Newtonsoft writes inherited and declared properties into one flat JSON object, so each created
/// article sends the update fields and sku, quantity and price side by side at the same level.
/// </summary>
public class CreateArticle : UpdateArticleBody
{
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("quantity")] public int Quantity { get; set; }
    [JsonProperty("price")] public List<ArticlePrice> Price { get; set; }
}

public class CreateArticleRequest
{
    /// <summary>
    /// Starts as an empty list so callers can add articles without a null check; a request with
    /// nothing added serializes as an empty array.
    /// </summary>
    [JsonProperty("articles")] public List<CreateArticle> Articles { get; set; } = new();
}

public class UpdatePriceBody
{
    [JsonProperty("price")] public List<ArticlePrice> Price { get; set; }
}

public class UpdateQuantityBody
{
    [JsonProperty("quantity")] public int Quantity { get; set; }
}

public class ArticleAction
{
    [JsonProperty("sku")] public string Sku { get; set; }
    /// <summary>
    /// Body is typed object, so Newtonsoft writes it by the runtime type of whatever was assigned;
    /// read back from JSON it would become a JSON token, not one of the body classes.
    /// </summary>
    [JsonProperty("action")] public string Action { get; set; }
    /// <summary>An <see cref="UpdateArticleBody"/>, <see cref="UpdatePriceBody"/> or <see cref="UpdateQuantityBody"/>; none for a delete</summary>
    [JsonProperty("body")] public object Body { get; set; }
}

public class UpdateArticleRequest
{
    /// <summary>
    /// Like CreateArticleRequest, starts empty so actions can be appended directly.
    /// </summary>
    [JsonProperty("actions")] public List<ArticleAction> Actions { get; set; } = new();
}

public class BulkError
{
    /// <summary>
    /// Field is a list of strings naming what the message refers to.
    /// </summary>
    [JsonProperty("message")] public string Message { get; set; }
    [JsonProperty("field")] public List<string> Field { get; set; }
}

public class BulkSuccessItem
{
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("action")] public string Action { get; set; }
}

public class BulkFailedItem
{
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("action")] public string Action { get; set; }
    [JsonProperty("errors")] public List<BulkError> Errors { get; set; }
}

/// <summary>
/// Success and Failed split the submitted items per SKU and action; a list missing from the answer
/// stays null rather than empty.
/// </summary>
public class BulkResponse
{
    [JsonProperty("batch_id")] public string BatchId { get; set; }
    [JsonProperty("success")] public List<BulkSuccessItem> Success { get; set; }
    [JsonProperty("failed")] public List<BulkFailedItem> Failed { get; set; }
}

public class SkuStatusRequest
{
    [JsonProperty("skus")] public List<string> Skus { get; set; }
}

public class MarketStatus
{
    [JsonProperty("market")] public string Market { get; set; }
    [JsonProperty("status")] public string Status { get; set; }
    /// <summary>
    /// ProcessingStatus below only returns Status and is marked JsonIgnore, so it is neither
    /// written nor read and the value travels once, under "status".
    /// </summary>
    [JsonProperty("error_code")] public string ErrorCode { get; set; }
    /// <summary>The processing status, which CDON sends as "status"</summary>
    [JsonIgnore] public string ProcessingStatus => Status;
}

public class ArticleStatusDetail
{
    [JsonProperty("correlation_id")] public string CorrelationId { get; set; }
    [JsonProperty("article_id")] public string ArticleId { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("action")] public string Action { get; set; }
    [JsonProperty("markets")] public List<MarketStatus> Markets { get; set; }
}

public class SkuStatusResponse
{
    [JsonProperty("statuses")] public List<ArticleStatusDetail> Statuses { get; set; }
}

/// <summary>
/// The listing gives the amount as a string, unlike the decimal amounts of the create and price
/// bodies, so it has to be parsed before any numeric use.
/// </summary>
public class V1PriceValue
{
    [JsonProperty("amount")] public string Amount { get; set; }
    [JsonProperty("currency")] public string Currency { get; set; }
}

public class V1Price
{
    [JsonProperty("market")] public string Market { get; set; }
    [JsonProperty("value")] public V1PriceValue Value { get; set; }
}

/// <summary>
/// An article as CDON lists it
/// </summary>
public class V1Article
{
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("parent_sku")] public string ParentSku { get; set; }
    [JsonProperty("gtin")] public string Gtin { get; set; }
    [JsonProperty("status")] public string Status { get; set; }
    /// <summary>
    /// Nullable so an article listed without a quantity reads as null rather than 0.
    /// </summary>
    [JsonProperty("quantity")] public int? Quantity { get; set; }
    [JsonProperty("price")] public List<V1Price> Price { get; set; }
}

public class V1ArticleContent
{
    [JsonProperty("article")] public V1Article Article { get; set; }
}

/// <summary>
/// Mirrors the listing's nesting, content.article, together with V1ArticleContent.
/// </summary>
public class V1ArticleWrapper
{
    [JsonProperty("content")] public V1ArticleContent Content { get; set; }
}

public class CdonCategory
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("path")] public string Path { get; set; }
    [JsonProperty("search_friendly_name")] public string SearchFriendlyName { get; set; }
}

#endregion

#region Orders

/// <summary>
/// Shared shape of an order's Price and TotalPrice; VatRate is nullable as in the article price.
/// </summary>
public class OrderPrice
{
    [JsonProperty("amount")] public decimal Amount { get; set; }
    [JsonProperty("vat_amount")] public decimal VatAmount { get; set; }
    [JsonProperty("vat_rate")] public decimal? VatRate { get; set; }
    [JsonProperty("currency")] public string Currency { get; set; }
}

public class ShippingAddress
{
    [JsonProperty("first_name")] public string FirstName { get; set; }
    [JsonProperty("last_name")] public string LastName { get; set; }
    [JsonProperty("full_name")] public string FullName { get; set; }
    [JsonProperty("street_address")] public string StreetAddress { get; set; }
    [JsonProperty("city")] public string City { get; set; }
    [JsonProperty("postal_code")] public string PostalCode { get; set; }
    [JsonProperty("country")] public string Country { get; set; }
    [JsonProperty("phone_number")] public string PhoneNumber { get; set; }
}

public class TrackingInformation
{
    [JsonProperty("carrier_name")] public string CarrierName { get; set; }
    [JsonProperty("tracking_number")] public string TrackingNumber { get; set; }
}

public class OrderDelivery
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("carrier_service_code")] public string CarrierServiceCode { get; set; }
    [JsonProperty("carrier")] public string Carrier { get; set; }
}

/// <summary>
/// A CDON order (one SKU); the attribute-table names of the docs are read as well
/// </summary>
public class CdonApiOrder
{
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("article_id")] public string ArticleId { get; set; }
    [JsonProperty("customer_order_id")] public string CustomerOrderId { get; set; }
    [JsonProperty("title")] public string Title { get; set; }
    [JsonProperty("article_sku")] public string ArticleSku { get; set; }
    [JsonProperty("quantity")] public int Quantity { get; set; }
    [JsonProperty("market")] public string Market { get; set; }
    [JsonProperty("state")] public string State { get; set; }
    [JsonProperty("price")] public OrderPrice Price { get; set; }
    [JsonProperty("total_price")] public OrderPrice TotalPrice { get; set; }
    [JsonProperty("shipping_address")] public ShippingAddress ShippingAddress { get; set; }
    [JsonProperty("created_at")] public string CreatedAt { get; set; }
    [JsonProperty("updated_at")] public string UpdatedAt { get; set; }
    [JsonProperty("fulfillment_deadline")] public string FulfillmentDeadline { get; set; }
    [JsonProperty("tracking_information")] public List<TrackingInformation> TrackingInformation { get; set; }
    [JsonProperty("delivery")] public OrderDelivery Delivery { get; set; }

    /// <summary>
    /// These write-only private setters bind alternate JSON names; Newtonsoft fills private members
    /// that carry JsonProperty, and ??= sets the public property only while it is still null. When
    /// both names arrive, the main name wins in either order: coming after, its plain setter
    /// overwrites; coming before, ??= leaves it alone.
    /// </summary>
    [JsonProperty("article_title")] private string ArticleTitle { set => Title ??= value; }
    [JsonProperty("article_price")] private OrderPrice ArticlePrice { set => Price ??= value; }
    [JsonProperty("fulfill_before")] private string FulfillBefore { set => FulfillmentDeadline ??= value; }
}

/// <summary>
/// Body of a fulfil call: one or more carrier name and tracking number pairs.
/// </summary>
public class FulfillRequest
{
    [JsonProperty("tracking_information")] public List<TrackingInformation> TrackingInformation { get; set; }
}

public class DescriptionResponse
{
    [JsonProperty("description")] public string Description { get; set; }
}

/// <summary>
/// A test order names the article by its CDON article id, not by SKU; the answer only returns the
/// new order's id.
/// </summary>
public class TestOrderRequest
{
    [JsonProperty("article_id")] public string ArticleId { get; set; }
    [JsonProperty("quantity")] public int Quantity { get; set; }
}

public class TestOrderResponse
{
    [JsonProperty("id")] public string Id { get; set; }
}

public class CarrierService
{
    [JsonProperty("code")] public string Code { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
}

public class ShippingConfiguration
{
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("market")] public string Market { get; set; }
    [JsonProperty("shipping_config_name")] public string ShippingConfigName { get; set; }
    [JsonProperty("carrier_service_code")] public string CarrierServiceCode { get; set; }
    /// <summary>
    /// Nullable so a configuration without the flag stays distinguishable from one set to false.
    /// </summary>
    [JsonProperty("show_by_default")] public bool? ShowByDefault { get; set; }
}

#endregion
