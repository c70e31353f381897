/*
 * Serves the admin screens that map store categories to CDON categories, separately for each
 * account. List renders the search page with an account picker, and the grid then posts to
 * MapList, which walks every store category, filters it, and joins each one with its saved map and
 * its inherited mapping before sorting and paging. Save validates and stores one mapping,
 * SearchCategories queries CDON categories through the manager, and RefreshTree clears that
 * account's cached category tree. Save, SearchCategories and RefreshTree return JSON with a
 * success flag and a message.
 */
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Controllers;

public class CdonCategoryMapController(ICategoryService categoryService,
    ILocalizationService localizationService,
    CdonAccountService accountService,
    CdonArticleService articleService,
    CdonManager cdonManager,
    CdonModelFactory modelFactory) : BaseAdminController
{
    protected readonly ICategoryService _categoryService = categoryService;
    protected readonly ILocalizationService _localizationService = localizationService;
    protected readonly CdonAccountService _accountService = accountService;
    protected readonly CdonArticleService _articleService = articleService;
    protected readonly CdonManager _cdonManager = cdonManager;
    protected readonly CdonModelFactory _modelFactory = modelFactory;

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int accountId = 0)
    {
        var model = new CategoryMapSearchModel();
        model.SetGridPageSize();
        // The factory fills the account dropdown, and its return value, not the raw query value,
        // becomes the selected account id that the grid later posts back.
        model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);

        return View(CdonDefaults.Areas.UiFolders.Admin + "/CdonCategoryMap/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> MapList(CategoryMapSearchModel searchModel)
    {
        var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);
        // An unknown or zero account id yields an empty grid rather than an error, so the page
        // still renders.
        if (account == null)
            return Json(new CategoryMapListModel().PrepareToGrid(searchModel,
                new List<CategoryMapModel>().ToPagedList(searchModel),
                () => new List<CategoryMapModel>()));

        // Store id 0 and showHidden true load every category, including hidden ones.
        var categories = await _categoryService.GetAllCategoriesAsync(0, true);
        // This lookup is used only to turn an inherited-from id into a display name.
        var categoriesById = categories.ToDictionary(category => category.Id);
        var maps = await _articleService.GetCategoryMapsAsync(account.Id);
        var defaultText = await _localizationService.GetResourceAsync(CdonDefaults.DefaultValueText);
        var rows = new List<CategoryMapModel>();

        foreach (var category in categories)
        {
            var map = maps.TryGetValue(category.Id, out var current) ? current : null;
            // MappedOnly checks direct maps only, so a category that merely inherits a mapping
            // from a parent is dropped.
            if (searchModel.MappedOnly && map == null)
                continue;

            // Passing the loaded list lets the breadcrumb be built from categories already in
            // memory.
            var breadcrumb = await _categoryService.GetFormattedBreadCrumbAsync(category, categories);
            // Matching against the full breadcrumb means a parent's name also matches its
            // descendants, e.g. searching "shoes" keeps "Clothing >> Shoes >> Boots".
            if (!string.IsNullOrWhiteSpace(searchModel.SearchCategoryName) &&
                !breadcrumb.Contains(searchModel.SearchCategoryName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                continue;

            // This runs for every row that passes the filters, not just the current page, so its
            // cost grows with the whole category count.
            var (inheritedCategoryId, inheritedCategoryPath, inheritedFromId) = await _articleService.GetInheritedCategoryAsync(account, category.Id);
            rows.Add(new CategoryMapModel
            {
                AccountId = account.Id,
                CategoryId = category.Id,
                CategoryName = breadcrumb,
                Name = category.Name,
                CdonCategoryId = map?.CdonCategoryId,
                CdonCategoryPath = map?.CdonCategoryPath,
                InheritedCategoryId = inheritedCategoryId,
                InheritedCategoryPath = inheritedCategoryPath,
                InheritedFrom = inheritedFromId > 0 && categoriesById.TryGetValue(inheritedFromId, out var inheritedCategory)
                    ? inheritedCategory.Name
                    : defaultText
            });
        }

        // Sorting and paging happen in memory after all rows are built, so page boundaries follow
        // breadcrumb order, not category id order.
        var page = rows.OrderBy(row => row.CategoryName, StringComparer.InvariantCultureIgnoreCase).ToList().ToPagedList(searchModel);
        return Json(new CategoryMapListModel().PrepareToGrid(searchModel, page, () => page));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Save(int accountId, int categoryId, string cdonCategoryId, string cdonCategoryPath)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        var category = await _categoryService.GetCategoryByIdAsync(categoryId);
        if (account == null || category == null)
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Cdon.Main.Plugin.InvalidValue");
            return Json(new { success = false, message });
        }

        // A blank id skips the check and is saved as given; otherwise the trimmed value must be at
        // most 10 digits, so " 12345 " passes while "12a" or an 11-digit value is rejected.
        if (!string.IsNullOrWhiteSpace(cdonCategoryId) &&
            (cdonCategoryId.Trim().Length > 10 || !cdonCategoryId.Trim().All(char.IsDigit)))
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Cdon.Main.Plugin.InvalidCategoryMessage");
            return Json(new { success = false, message });
        }

        // The untrimmed id and path are passed on; trimming above was only for validation.
        await _articleService.SaveCategoryMapAsync(account.Id, category.Id, cdonCategoryId, cdonCategoryPath);
        var savedMessage = await _localizationService.GetResourceAsync("MelveVo.Cdon.Main.Plugin.CategorySaved");
        return Json(new { success = true, message = savedMessage });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SearchCategories(int accountId, string keywords)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account == null)
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Cdon.Main.Plugin.AccountNotFound");
            return Json(new { success = false, message });
        }

        // A non-empty error string from the manager takes priority and is returned directly as the
        // message.
        var (categories, error) = await _cdonManager.SearchCategoriesAsync(account, keywords);
        if (!string.IsNullOrEmpty(error))
            return Json(new { success = false, message = error });

        // An empty result is still a success, with a localized message and an empty array, so the
        // client can tell "no matches" apart from a failed search.
        if (!categories.Any())
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Cdon.Main.Plugin.CategoryNotFound");
            return Json(new { success = true, message, categories = Array.Empty<object>() });
        }

        return Json(new
        {
            success = true,
            categories = categories.Select(category => new
            {
                id = category.Id,
                text = category.Text,
                path = category.Breadcrumb
            })
        });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RefreshTree(int accountId)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account == null)
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Cdon.Main.Plugin.AccountNotFound");
            return Json(new { success = false, message });
        }

        // This only clears the account's cached tree; nothing is reloaded here.
        await _cdonManager.ClearCategoryCacheAsync(account.Id);
        var refreshMessage = await _localizationService.GetResourceAsync("MelveVo.Cdon.Main.Plugin.TreeCacheCleared");

        return Json(new { success = true, message = refreshMessage});
    }
}
