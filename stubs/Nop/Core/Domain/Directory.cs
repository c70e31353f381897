// Stand-in for nopCommerce's directory entities and settings (nopCommerce is not available here).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

/// <summary>
/// Omits nopCommerce Currency fields, such as DisplayLocale.
/// </summary>
public class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
    public bool Published { get; set; }
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
