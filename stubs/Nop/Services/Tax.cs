// Stand-in for nopCommerce's tax services (nopCommerce is not available here).
using System.Globalization;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Tax;

public interface ITaxCategoryService
{
    Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId);
}

public class TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository) : ITaxCategoryService
{
    public virtual Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId) => taxCategoryRepository.GetByIdAsync(taxCategoryId);
}

/// <summary>Product prices exclude tax; the rate (percent) of a tax category is the setting <see cref="TaxService.GetRateSettingKey"/>.</summary>
public interface ITaxService
{
    Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
}

public class TaxService(ISettingService settingService) : ITaxService
{
    public static string GetRateSettingKey(int taxCategoryId) => string.Format(CultureInfo.InvariantCulture, "TaxCategoryRate.{0}", taxCategoryId);

    /// <summary>The price with its tax category's rate added when asked; tax-exempt customers and products without a tax category pay none.</summary>
    public virtual async Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
    {
        var taxRate = customer?.IsTaxExempt == true || product.TaxCategoryId <= 0
            ? decimal.Zero
            : await settingService.GetSettingByKeyAsync(GetRateSettingKey(product.TaxCategoryId), decimal.Zero);

        return (includingTax ? price * (1 + taxRate / 100) : price, taxRate);
    }
}
