using Nop.Core.Configuration;

namespace MelveVo.Plugin.Marketplace.Cdon;

/// <summary>
/// Represents the plugin settings
/// </summary>
public class CdonMarketplaceSettings : ISettings
{
    /// <summary>Whether to write the debug log</summary>
    public bool showDebugInfo { get; set; }

    /// <summary>Licence serial number</summary>
    public string SerialNumber { get; set; }

    /// <summary>Store URL the licence is registered for</summary>
    public string StoreUrl { get; set; }

    /// <summary>Lowest <see cref="Domain.CdonLogLevel"/> value that is written to the log (0 writes all)</summary>
    public int LogModeId { get; set; }

    public int LogRetentionDays { get; set; }

    public int PiiRetentionDays { get; set; }

    /// <summary>Attempts before an article, acceptance or shipment is given up</summary>
    public int MaxAttempts { get; set; }

    public int ArticlesPerRun { get; set; }

    public int PriceStockPerRun { get; set; }
}
