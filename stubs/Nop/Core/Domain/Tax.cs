// Stand-in for nopCommerce's tax entities and settings (nopCommerce is not available here).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public enum TaxDisplayType { }

public class TaxCategory : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public class TaxSettings : ISettings
{
    public TaxDisplayType TaxDisplayType { get; set; }
}
