/*
 * Rejects general settings that would make the plugin's limits meaningless. Both retention periods
 * may be zero or more, while the attempt limit and both per-run batch sizes must be at least one.
 * Each failed rule shows a localized Range message, and CdonPlugin.GetResources defines the text
 * for each key.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Validators;

/// <summary>
/// Represents a configuration model validator
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    #region Ctor

    public ConfigurationValidator(ILocalizationService localizationService)
    {
        RuleFor(model => model.LogRetentionDays)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.LogRetentionDays.Range"));

        RuleFor(model => model.PiiRetentionDays)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.PiiRetentionDays.Range"));

        // This rule and the two after it use GreaterThan, so 0 also fails. For example,
        // MaxAttempts = 0 is rejected, while MaxAttempts = 5 (the install default) passes.
        RuleFor(model => model.MaxAttempts)
            .GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.MaxAttempts.Range"));

        RuleFor(model => model.ArticlesPerRun)
            .GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.ArticlesPerRun.Range"));

        RuleFor(model => model.PriceStockPerRun)
            .GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.PriceStockPerRun.Range"));
    }

    #endregion
}
