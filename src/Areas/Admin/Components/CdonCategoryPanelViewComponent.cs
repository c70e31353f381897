/*
 * Renders a panel in the admin category details block that shows, for each active Cdon account,
 * how the edited category maps to a Cdon category. The view component first checks the widget
 * zone, the passed model and the user's permission. It then loads the category and the active
 * accounts, and builds one map entry per account. Each entry pairs the category's own mapping with
 * any mapping it inherits from another category. Finally it reads the admin's hide preference and
 * renders the panel view.
 */
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Components;

/// <summary>
/// Represents the view component to widget on the category details page in the admin area
/// </summary>
public class CdonCategoryPanelViewComponent : NopViewComponent
{
    #region Fields

    protected readonly ICategoryService _categoryService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IPermissionService _permissionService;
    protected readonly IWorkContext _workContext;
    protected readonly CdonAccountService _accountService;
    protected readonly CdonArticleService _articleService;

    #endregion

    #region Ctor

    public CdonCategoryPanelViewComponent(ICategoryService categoryService,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IPermissionService permissionService,
        IWorkContext workContext,
        CdonAccountService accountService,
        CdonArticleService articleService)
    {
        _categoryService = categoryService;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _permissionService = permissionService;
        _workContext = workContext;
        _accountService = accountService;
        _articleService = articleService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">Additional data</param>
    /// <returns>View component result</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Returns empty content for any other zone, for data that is not a CategoryModel, and for
        // an unsaved category whose Id is 0, so the panel only appears for existing categories.
        if (!widgetZone.Equals(AdminWidgetZones.CategoryDetailsBlock) || additionalData is not CategoryModel { Id: not 0 } categoryModel)
            return Content(string.Empty);

        // Users without the ManageCdon permission get empty content rather than an error.
        if (!await _permissionService.AuthorizeAsync(CdonPermissionProvider.ManageCdon))
            return Content(string.Empty);

        var category = await _categoryService.GetCategoryByIdAsync(categoryModel.Id);

        // Inactive accounts are dropped here. If none remain, or the category lookup above
        // returned null, the panel is not rendered.
        var accounts = (await _accountService.GetAllAccountsAsync()).Where(account => account.Active).ToList();

        if (category is null || !accounts.Any())
            return Content(string.Empty);

        var model = new CategoryPanelModel
        {
            CategoryId = category.Id,
            CategoryName = category.Name
        };

        // Fetched once, outside the loop, and shown as InheritedFrom whenever no source category
        // name is found.
        var defaultText = await _localizationService.GetResourceAsync(CdonDefaults.DefaultValueText);

        foreach (var account in accounts)
        {
            var maps = await _articleService.GetCategoryMapsAsync(account.Id);
            // The maps are keyed by category id. A missing key leaves CdonCategoryId and
            // CdonCategoryPath null, meaning this account has no direct mapping for the category.
            var map = maps.TryGetValue(category.Id, out var thisMap) ? thisMap : null;

            var (inheritedId, inheritedPath, inheritedFromId) = await _articleService.GetInheritedCategoryAsync(account, category.Id);
            // Only a positive inheritedFromId triggers a lookup. Zero or less means no source
            // category, so the default text is shown.
            var inheritedFrom = inheritedFromId > 0 ? await _categoryService.GetCategoryByIdAsync(inheritedFromId) : null;

            model.Accounts.Add(new CategoryMapModel
            {
                AccountId = account.Id,
                CategoryId = category.Id,
                CategoryName = category.Name,
                Name = category.Name,
                CdonCategoryId = map?.CdonCategoryId,
                CdonCategoryPath = map?.CdonCategoryPath,
                InheritedCategoryId = inheritedId,
                InheritedCategoryPath = inheritedPath,
                InheritedFrom = inheritedFrom?.Name ?? defaultText
            });
            // Lets the view label each account's entry by id.
            model.AccountNames[account.Id] = CdonModelFactory.GetAccountDisplayName(account);
        }

        // The current admin's stored preference for collapsing the block is passed through
        // ViewBag, outside the panel model.
        ViewBag.HideCategoryBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), CdonDefaults.HideCategoryBlock);

        return View($"{CdonDefaults.AdminViewPath}/CategoryPanel.cshtml", model);
    }

    #endregion
}
