using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Factories;

/// <summary>
/// Represents the CDON model factory
/// </summary>
public class CdonModelFactory
{
    #region Ctor

    public CdonModelFactory(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        CdonAccountService accountService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _accountService = accountService;
    }

    #endregion

    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly CdonAccountService _accountService;

    #endregion

    #region Methods

    /// <summary>
    /// Returns the display name for an account including its market codes and a (Sandbox) suffix
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <returns>Account display name</returns>
    public static string GetAccountDisplayName(CdonAccount account)
    {
        var markets = CdonAccountService.GetMarketCodes(account);
        var tags = string.Join(" ", new[] { markets, account.UseSandbox ? "(Sandbox)" : null }.Where(part => !string.IsNullOrEmpty(part)));

        return !string.IsNullOrEmpty(tags) ? $"{account.Name} ({tags})" : account.Name;
    }

    /// <summary>
    /// Prepares the account select list
    /// </summary>
    /// <param name="items">Select list items whose text is decorated with markets and inactive status</param>
    /// <param name="accountId">Selected account ID, 0 to select the first active account</param>
    /// <returns>Selected account ID</returns>
    public virtual async Task<int> PrepareAccountsAsync(IList<SelectListItem> items, int accountId)
    {
        var accounts = await _accountService.GetAllAccountsAsync(false);

        //no account selected yet - prefer an active account
        if (!accounts.Any(account => account.Id == accountId))
            accountId = (accounts.FirstOrDefault(account => account.Active) ?? accounts.FirstOrDefault())?.Id ?? 0;

        var inactiveText = await _localizationService.GetResourceAsync("Admin.Plugins.Marketplace.Cdon.Account.Inactive");
        foreach (var account in accounts)
        {
            var displayName = GetAccountDisplayName(account);
            if (!account.Active)
                displayName += $" {inactiveText}";

            items.Add(new SelectListItem(displayName, account.Id.ToString(), account.Id == accountId));
        }

        return accountId;
    }

    /// <summary>
    /// Prepares the article model for the admin list
    /// </summary>
    /// <param name="article">CDON article</param>
    /// <param name="product">nopCommerce product the article is assigned to</param>
    /// <returns>Article model</returns>
    public virtual async Task<ArticleModel> PrepareArticleModelAsync(CdonArticle article, Product product)
    {
        return new ArticleModel
        {
            Id = article.Id,
            AccountId = article.AccountId,
            ProductId = article.ProductId,
            ProductName = product?.Name ?? $"Product #{article.ProductId}",
            CombinationId = article.CombinationId,
            Sku = article.Sku,
            ParentSku = article.ParentSku,
            ArticleId = article.ArticleId,
            Gtin = article.Gtin,
            CdonCategoryId = article.CdonCategoryId,
            CategoryOverride = article.CategoryOverride,
            StatusId = article.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(article.Status),
            CdonStatus = article.CdonStatus,
            Prices = CdonArticleBuilder.FormatPricesForDisplay(article.LastPrices),
            LastStock = article.LastStock,
            LastError = article.LastError,
            LastReasons = article.LastReasons,
            Attempts = article.Attempts,
            NextAttemptOn = article.NextAttemptOnUtc.HasValue && article.Status == CdonArticleStatus.Error
                ? await _dateTimeHelper.ConvertToUserTimeAsync(article.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                : null,
            SubmittedOn = article.SubmittedOnUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(article.SubmittedOnUtc.Value, DateTimeKind.Utc)
                : null,
            LastStatusCheck = article.LastStatusCheckUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(article.LastStatusCheckUtc.Value, DateTimeKind.Utc)
                : null,
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(article.UpdatedOnUtc, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Formats a CDON sync run result for display
    /// </summary>
    /// <param name="result">Sync run result</param>
    /// <param name="resourceName">Name of the success message resource</param>
    /// <returns>Display text and whether the whole run succeeded</returns>
    public virtual async Task<(string DisplayText, bool Succeeded)> FormatRunResultAsync(CdonRunResult result, string resourceName)
    {
        if (result.IsBusy)
            return (await _localizationService.GetResourceAsync("Admin.Plugins.Marketplace.Cdon.SyncAlreadyRunning"), false);

        var displayText = string.Format(await _localizationService.GetResourceAsync(resourceName), result.Processed, result.Succeeded, result.Failed, result.Skipped);
        if (result.Errors.Any())
            displayText += Environment.NewLine + string.Join(Environment.NewLine, result.Errors);

        return (displayText, result.Failed == 0 && !result.Errors.Any());
    }

    #endregion
}
