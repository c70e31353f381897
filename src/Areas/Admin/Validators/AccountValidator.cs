/*
 * Defines the FluentValidation rules for the admin account form of the marketplace plugin. Every
 * rule is registered in the constructor and reports a localized message fetched through the
 * localization service. Optional text fields use When clauses, so they are checked only when they
 * hold something. The VAT mapping check calls the account service's own parser.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Validators;

/// <summary>
/// Represents an account model validator
/// </summary>
public class AccountValidator : BaseNopValidator<AccountModel>
{
    #region Ctor

    /// <summary>
    /// Rules are registered once per validator instance. Every failure message is a resource string
    /// looked up asynchronously by key.
    /// </summary>
    public AccountValidator(ILocalizationService localizationService)
    {
        //name
        RuleFor(model => model.Name)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.Name.Required"));

        //store
        RuleFor(model => model.StoreId)
            .GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.MultiStore.Fields.Store.Required"));

        //merchant
        RuleFor(model => model.MerchantId)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.MerchantId.Required"));

        // The token is required only when HasApiToken is false, so a blank token passes once one
        // exists.
        RuleFor(model => model.ApiToken)
            .NotEmpty()
            .When(model => !model.HasApiToken)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.ApiToken.Required"));

        // The rule is attached to SellInSweden but checks all four country flags, so it fails only
        // when every flag is false, and the error shows under the Sweden field.
        RuleFor(model => model.SellInSweden)
            .Must((model, _) => model.SellInSweden || model.SellInDenmark || model.SellInFinland || model.SellInNorway)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.SellIn.Required"));

        // FluentValidation's MaximumLength passes a null value, so only strings longer than 50
        // characters fail.
        RuleFor(model => model.ReferencePrefix)
            .MaximumLength(50)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.ReferencePrefix.Exceeded"));

        // The trimmed value must be at most ten digits. For example, " 12345 " passes, while "12a"
        // and "12345678901" fail.
        RuleFor(model => model.DefaultCategoryId)
            .Must(value => value.Trim().Length <= 10 && value.Trim().All(char.IsDigit))
            .When(model => !string.IsNullOrWhiteSpace(model.DefaultCategoryId))
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.DefaultCategoryId.Wrong"));

        RuleFor(model => model.ShippingTimeMin)
            .InclusiveBetween(0, CdonDefaults.MaxShippingDays)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.ShippingTime.Range"));

        // Both checks share the range message. For example, a minimum of 3 and a maximum of 2
        // passes the range check but fails the comparison.
        RuleFor(model => model.ShippingTimeMax)
            .InclusiveBetween(1, CdonDefaults.MaxShippingDays)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.ShippingTime.Range"))
            .GreaterThanOrEqualTo(model => model.ShippingTimeMin)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.ShippingTime.Range"));

        // Only exact matches with the two defined constants pass.
        RuleFor(model => model.ShippedFrom)
            .Must(value => value == CdonDefaults.ShippedFromEu || value == CdonDefaults.ShippedFromNonEu)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.ShippedFrom.Wrong"));

        // Entries may be split by newlines, commas or semicolons, and empties are dropped. For
        // example, "a,,b" yields two entries, and each must parse as a Guid.
        RuleFor(model => model.ShippingConfigurationIds)
            .Must(value => value.Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).All(id => Guid.TryParse(id, out _)))
            .When(model => !string.IsNullOrWhiteSpace(model.ShippingConfigurationIds))
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.ShippingConfigurationIds.Wrong"));

        RuleFor(model => model.VatRateMapping)
            .Must(value =>
            {
                // The parsed mapping is discarded. Only a null error counts as valid, so
                // validation accepts exactly what the service parser accepts.
                CdonAccountService.ParseVatRateMapping(value, out var error);
                return error is null;
            })
            .When(model => !string.IsNullOrWhiteSpace(model.VatRateMapping))
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.VatRateMapping.Wrong"));

        // Both bounds are inclusive, so -90 and 1000 pass.
        RuleFor(model => model.PriceMarkupPercent)
            .InclusiveBetween(-90, 1000)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.PriceMarkupPercent.Range"));

        // Only a lower bound applies here.
        RuleFor(model => model.StockReserve)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.StockReserve.Wrong"));

        RuleFor(model => model.MaxStock)
            .InclusiveBetween(0, CdonDefaults.MaxStock)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.MaxStock.Range"));

        RuleFor(model => model.DefaultStock)
            .InclusiveBetween(0, CdonDefaults.MaxStock)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.DefaultStock.Range"));

        // By default, When applies to both the NotEmpty and IsEmailAddress checks before it. The
        // email is therefore required when importing orders and is otherwise checked only if
        // entered.
        RuleFor(model => model.VirtualCustomerEmail)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.VirtualCustomerEmail.Required"))
            .IsEmailAddress()
            .When(model => model.ImportOrders || !string.IsNullOrWhiteSpace(model.VirtualCustomerEmail))
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Cdon.Fields.VirtualCustomerEmail.Required"));
    }

    #endregion
}
