namespace MelveVo.Plugin.Marketplace.Cdon.Domain;

/// <summary>
/// How products get into an account's article queue
/// </summary>
public enum ArticleMode
{
    Manual = 1,
    Automatic = 2
}

/// <summary>
/// The product field that makes an article's SKU
/// </summary>
public enum ProductKey
{
    Sku = 1,
    Gtin = 2,
    ManufacturerPartNumber = 3,
    Id = 4
}

/// <summary>
/// What an order import does with a CDON article that matches no store product
/// </summary>
public enum UnknownProductBehaviour
{
    CreateUnpublishedProduct = 1,
    CreateUnknownProduct = CreateUnpublishedProduct,
    UseOneVirtualProduct = 2,
    SkipOrder = 3
}

/// <summary>
/// Article queue status
/// </summary>
public enum CdonArticleStatus
{
    Pending = 1,
    Submitted = 2,
    Active = 3,
    Activated = Active,
    Inactive = 4,
    OutOfStock = Inactive,
    Error = 5,
    Abandoned = 6,
    Removed = 7,
    Skipped = 8
}

/// <summary>
/// Log entry type
/// </summary>
public enum CdonLogType
{
    Article = 1,
    Sync = 2,
    PriceStock = 3,
    OrderImport = 4,
    Shipment = 5,
    Cancellation = 6,
    Categories = 7,
    Connection = 8,
    PiiAnonymization = 9,
    Information = 10,
    Unknown = 11
}

/// <summary>
/// Log entry level, from the least to the most severe
/// </summary>
public enum CdonLogLevel
{
    Low = 1,
    Information = 2,
    Info = Information,
    Success = 3,
    Warning = 4,
    Error = 5
}

/// <summary>
/// Import status of a CDON order
/// </summary>
public enum CdonOrderImportStatus
{
    Imported = 1,
    Skipped = 2,
    NoProductOnStore = Skipped,
    Failed = 3
}

/// <summary>
/// Shipment status of a CDON order
/// </summary>
public enum CdonShipmentStatus
{
    None = 1,
    Off = None,
    WaitingForShipment = 2,
    Pending = 3,
    Sent = 4,
    Failed = 5,
    Abandoned = 6,
    NotRequired = 7
}
