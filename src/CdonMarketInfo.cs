namespace MelveVo.Plugin.Marketplace.Cdon;

/// <summary>
/// Represents a CDON market
/// </summary>
/// <param name="Code">Market code</param>
/// <param name="CountryCode">Two-letter country ISO code</param>
/// <param name="CountryName">Country name</param>
/// <param name="CurrencyCode">Currency code</param>
/// <param name="Culture">Language culture</param>
public record CdonMarketInfo(string Code, string CountryCode, string CountryName, string CurrencyCode, string Culture);
