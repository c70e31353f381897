// Stand-in for nopCommerce's country and currency services (nopCommerce is not available here).
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICountryService
{
    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
}

public class CountryService(IRepository<Country> countryRepository) : ICountryService
{
    public virtual async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
    {
        if (string.IsNullOrWhiteSpace(twoLetterIsoCode))
            return null;

        var code = twoLetterIsoCode.Trim().ToUpperInvariant();
        return await countryRepository.Table.Where(c => c.TwoLetterIsoCode.ToUpper() == code).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }
}

/// <summary>Currency rates are relative to one exchange-rate base; converting divides by the source rate and multiplies by the target rate.</summary>
public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency);
}

public class CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings) : ICurrencyService
{
    public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencyRepository.GetByIdAsync(currencyId);

    public virtual async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode))
            return null;

        var code = currencyCode.Trim().ToUpperInvariant();
        return await currencyRepository.Table.Where(c => c.CurrencyCode.ToUpper() == code).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    protected virtual async Task<Currency> GetPrimaryStoreCurrencyAsync() =>
        await GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId) ?? throw new NopException("Primary store currency cannot be loaded");

    /// <summary>
    /// Converts straight from the two rates without loading the primary exchange-rate currency,
    /// which nopCommerce converts through and throws on when it is missing; a zero amount with a
    /// zero source rate throws here, while nopCommerce returns the zero.
    /// </summary>
    protected static decimal Convert(decimal amount, Currency source, Currency target)
    {
        if (source.Id == target.Id)
            return amount;
        if (source.Rate == decimal.Zero)
            throw new NopException($"Exchange rate of currency {source.CurrencyCode} is zero");

        return amount / source.Rate * target.Rate;
    }

    public virtual async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency) =>
        Convert(amount, await GetPrimaryStoreCurrencyAsync(), targetCurrency);

    public virtual async Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency) =>
        Convert(amount, sourceCurrency, await GetPrimaryStoreCurrencyAsync());
}
