using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

/// <summary>
/// CDON marketplace accounts service
/// </summary>
public class CdonAccountService
{
    #region Fields

    protected readonly IRepository<CdonAccount> _accountRepository;
    protected readonly IRepository<CdonArticle> _articleRepository;
    protected readonly IRepository<CdonCategoryMap> _categoryMapRepository;
    protected readonly IRepository<CdonOrder> _orderRepository;

    #endregion

    #region Ctor

    public CdonAccountService(IRepository<CdonAccount> accountRepository,
        IRepository<CdonArticle> articleRepository,
        IRepository<CdonCategoryMap> categoryMapRepository,
        IRepository<CdonOrder> orderRepository)
    {
        _accountRepository = accountRepository;
        _articleRepository = articleRepository;
        _categoryMapRepository = categoryMapRepository;
        _orderRepository = orderRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the CDON markets the account sells in
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <returns>Markets the account sells in</returns>
    public static IList<CdonMarketInfo> GetMarkets(CdonAccount account)
    {
        var result = new List<CdonMarketInfo>();
        if (account is null)
            return result;

        foreach (var market in CdonDefaults.Markets)
        {
            var sellsIn = market.Code switch
            {
                CdonDefaults.SwedenMarket => account.SellInSweden,
                CdonDefaults.DenmarkMarket => account.SellInDenmark,
                CdonDefaults.FinlandMarket => account.SellInFinland,
                CdonDefaults.NorwayMarket => account.SellInNorway,
                _ => false
            };

            if (sellsIn)
                result.Add(market);
        }

        return result;
    }

    /// <summary>
    /// Gets the CDON market codes the account sells in (a comma separated list)
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <returns>Market codes</returns>
    public static string GetMarketCodes(CdonAccount account)
    {
        return string.Join(CdonDefaults.MarketCodesSeparator, GetMarkets(account).Select(market => market.Code));
    }

    /// <summary>
    /// Gets the configured shipping method (delivery terms) IDs of the account
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <returns>Shipping method IDs</returns>
    public static IList<string> GetShippingConfigurationIds(CdonAccount account)
    {
        return (account?.ShippingConfigurationIds ?? string.Empty)
            .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Parses the VAT rate mapping of the account (one "VAT rate alias = rate in %" entry per line)
    /// </summary>
    /// <param name="text">VAT rate mapping text</param>
    /// <param name="invalidLine">First line which could not be parsed (set only when parsing fails)</param>
    /// <returns>VAT rate aliases with the corresponding rates in %</returns>
    public static IList<(string VatRateAlias, decimal Rate)> ParseVatRateMapping(string text, out string invalidLine)
    {
        invalidLine = null;
        var result = new List<(string VatRateAlias, decimal Rate)>();

        var lines = (text ?? string.Empty).Split(CdonDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            var separatorIndex = line.LastIndexOf('=');
            var vatRateAlias = separatorIndex > 0 ? line[..separatorIndex].Trim() : null;
            var rateValue = separatorIndex > 0 ? line[(separatorIndex + 1)..].Trim().TrimEnd('%').Trim().Replace(',', '.') : null;

            if (string.IsNullOrEmpty(vatRateAlias) ||
                !decimal.TryParse(rateValue, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var rate) ||
                rate < decimal.Zero || rate > 100)
            {
                invalidLine ??= line;
                continue;
            }

            result.Add((vatRateAlias, rate));
        }

        return result;
    }

    /// <summary>
    /// Determines whether the account can be connected to the CDON Sellerapi
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <returns>True - can be connected; otherwise false</returns>
    public static bool HasCredentials(CdonAccount account)
    {
        if (account is null || string.IsNullOrWhiteSpace(account.MerchantId) || string.IsNullOrWhiteSpace(account.ApiToken))
            return false;

        return GetMarkets(account).Any();
    }

    /// <summary>
    /// Gets all CDON accounts
    /// </summary>
    /// <param name="activeOnly">Determines whether to load only the active accounts</param>
    /// <returns>The list of CDON accounts</returns>
    public virtual async Task<IList<CdonAccount>> GetAllAccountsAsync(bool activeOnly = false)
    {
        var accounts = await _accountRepository.Table
            .OrderBy(account => account.DisplayOrder)
            .ThenBy(account => account.Name)
            .ThenBy(account => account.Id)
            .ToListAsync();

        return activeOnly
            ? accounts.Where(account => account.Active && HasCredentials(account)).ToList()
            : accounts;
    }

    /// <summary>
    /// Gets a CDON account by account identifier
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <returns>The CDON account</returns>
    public virtual async Task<CdonAccount> GetAccountByIdAsync(int accountId)
    {
        return accountId > 0 ? await _accountRepository.GetByIdAsync(accountId) : null;
    }

    /// <summary>
    /// Inserts a CDON account
    /// </summary>
    /// <param name="account">The CDON account</param>
    public virtual async Task InsertAccountAsync(CdonAccount account)
    {
        await _accountRepository.InsertAsync(account, false);
    }

    /// <summary>
    /// Updates the CDON account
    /// </summary>
    /// <param name="account">The CDON account</param>
    public virtual async Task UpdateAccountAsync(CdonAccount account)
    {
        account.UpdatedOnUtc = DateTime.UtcNow;
        await _accountRepository.UpdateAsync(account, false);
    }

    /// <summary>
    /// Deletes a CDON account and all the related CDON entities
    /// </summary>
    /// <param name="account">The CDON account</param>
    public virtual async Task DeleteAccountAsync(CdonAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        var accountId = account.Id;

        await _articleRepository.DeleteAsync(article => article.AccountId == accountId, false);
        await _categoryMapRepository.DeleteAsync(map => map.AccountId == accountId, false);
        await _orderRepository.DeleteAsync(order => order.AccountId == accountId, false);
        await _accountRepository.DeleteAsync(account, false);
    }

    #endregion
}
