/*
 * Serves the admin operations tab for marketplace articles: a page and grid that list articles per
 * account, bulk and per-row endpoints that pass article or product ids to CdonManager, and a popup
 * for queuing store products as new articles. Action endpoints reply with JSON carrying success
 * and message, built either by RunResultAsync from a CdonRunResult or directly from localized
 * resource strings and counts. Grid endpoints load the account first and fall back to an empty
 * grid (ArticleList) or a search with store id 0 (ProductAddPopupList) when no account matches.
 * Every endpoint requires the manage-plugins permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Controllers;

/// <summary>
/// Operations tab: article list per account + the manual action endpoints
/// behind the bulk toolbar. The action endpoints answer the {success, message}
/// envelope shape.
/// </summary>
public class CdonArticleController : BaseAdminController
{
    #region Fields

    protected readonly IBaseAdminModelFactory _baseAdminModelFactory;
    protected readonly ILocalizationService _localizationService;
    protected readonly IProductService _productService;
    protected readonly CdonAccountService _accountService;
    protected readonly CdonArticleService _articleService;
    /// <summary>
    /// Most marketplace-side work goes through this manager; the controller mainly checks input and
    /// turns results into replies, with RetryFailed going to the article service instead.
    /// </summary>
    protected readonly CdonManager _cdonManager;
    protected readonly CdonModelFactory _modelFactory;

    // SimpleProduct only — the plugin's product scope.
    protected static ProductType? SimpleProductFilter => ProductType.SimpleProduct;

    #endregion

    #region Ctor

    public CdonArticleController(IBaseAdminModelFactory baseAdminModelFactory,
        ILocalizationService localizationService,
        IProductService productService,
        CdonAccountService accountService,
        CdonArticleService articleService,
        CdonManager cdonManager,
        CdonModelFactory modelFactory)
    {
        _baseAdminModelFactory = baseAdminModelFactory;
        _localizationService = localizationService;
        _productService = productService;
        _accountService = accountService;
        _articleService = articleService;
        _cdonManager = cdonManager;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The model factory decides both the wording and the success flag for a run result, using
    /// resourceName for the message; this helper only wraps that pair as JSON, so every bulk and
    /// row action answers in the same shape.
    /// </summary>
    protected async Task<IActionResult> RunResultAsync(CdonRunResult result, string resourceName)
    {
        var (message, success) = await _modelFactory.FormatRunResultAsync(result, resourceName);
        return Json(new { success, message });
    }

    /// <summary>
    /// Shared early reply for bulk endpoints when the posted id collection is null or empty, so
    /// those endpoints never call the manager without ids.
    /// </summary>
    protected async Task<IActionResult> NothingSelectedAsync()
    {
        var message = await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.NothingSelected");
        return Json(new { success = false, message });
    }

    #endregion

    #region List

    /// <summary>
    /// Builds the page model only; no articles are loaded here, the grid requests them from
    /// ArticleList.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int accountId = 0)
    {
        var model = new ArticleSearchModel();
        model.SetGridPageSize();

        // The factory fills the account dropdown, and its returned id, not the raw accountId
        // argument, becomes the selected account.
        model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);

        // Ids of every account with UseSandbox set, handed to the view next to the dropdown.
        model.SandboxAccountIds = (await _accountService.GetAllAccountsAsync())
            .Where(account => account.UseSandbox)
            .Select(account => account.Id)
            .ToList();

        var allText = await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Common.All");
        // Status options come from the CdonArticleStatus enum; Pending only supplies the enum type
        // to the extension method and is not a filter. The items are copied into plain
        // SelectListItems carrying text and value.
        model.AvailableStatuses = (await CdonArticleStatus.Pending.ToSelectListAsync(false, null, true))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        // The "All" entry with value 0 goes first; ArticleList treats a StatusId of 0 as no status
        // filter.
        model.AvailableStatuses.Insert(0, new SelectListItem(allText, "0"));

        await _baseAdminModelFactory.PrepareCategoriesAsync(model.AvailableCategories, true);

        return View("~/Plugins/Marketplace.Cdon/Areas/Admin/Views/Operations/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ArticleList(ArticleSearchModel searchModel)
    {
        // When no account matches, an empty grid response is returned instead of an error.
        var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);

        if (account == null)
        {
            return Json(new ArticleListModel().PrepareToGrid(searchModel,
                new List<ArticleModel>().ToPagedList(searchModel), () => new List<ArticleModel>()));
        }

        // Filter values of 0 mean any and become null; grid pages are 1-based, so Page 1 is sent
        // as pageIndex 0.
        var articles = await _articleService.SearchArticlesAsync(account.Id,
            statusId: searchModel.StatusId > 0 ? searchModel.StatusId : null,
            searchText: searchModel.SearchText,
            categoryId: searchModel.CategoryId > 0 ? searchModel.CategoryId : null,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // One product lookup for the whole page.
        var products = (await _productService.GetProductsByIdsAsync(articles
                .Select(article => article.ProductId).Distinct().ToArray()))
            .ToDictionary(product => product.Id);

        // Rows are built per article from the single product lookup above, whose distinct ids mean
        // each product is requested once even when several articles share it; an article whose
        // product was not returned gets null from GetValueOrDefault.
        var model = await new ArticleListModel().PrepareToGridAsync(searchModel, articles, () =>
            articles.SelectAwait(async article =>
                await _modelFactory.PrepareArticleModelAsync(article,
                    products.GetValueOrDefault(article.ProductId))));
        return Json(model);
    }

    #endregion

    #region Bulk actions

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UploadSelected(ICollection<int> selectedIds)
    {
        // An empty or missing selection stops here, before the manager is called.
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        var result = await _cdonManager.UploadArticlesNowAsync(selectedIds.ToList());
        return await RunResultAsync(result, "ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.UploadStarted");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RefreshSelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        // RefreshProduct passes article ids to this same manager call, so selectedIds are treated
        // as article ids here.
        var result = await _cdonManager.RefreshArticlesNowAsync(selectedIds.ToList());
        return await RunResultAsync(result, "ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.RefreshStarted");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SyncSelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        // SyncProduct also feeds article ids to this call; the reply wording comes from
        // FormatRunResultAsync.
        var result = await _cdonManager.SyncPriceStockNowAsync(selectedIds.ToList());
        return await RunResultAsync(result, "ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.SyncStarted");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RemoveSelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        // RemoveProduct uses the same call with article ids, so bulk and row removal share one
        // path.
        var result = await _cdonManager.RemoveArticlesAsync(selectedIds.ToList());
        return await RunResultAsync(result, "ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.RemoveStarted");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RetryFailed(int accountId)
    {
        // Always reports success; the resource is a format string whose single placeholder is
        // filled with the count the service returns, e.g. 3.
        var count = await _articleService.RetryFailedArticlesAsync(accountId);
        var message = await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.RetryFailedDone");
        return Json(new { success = true, message = string.Format(message, count) });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LinkExisting(int accountId)
    {
        // The three counts are always reported, in the order linked, already, unknown; a non-empty
        // error is appended on a new line and turns success false. For example 5 linked, 2 already
        // and 1 unknown with no error gives success true.
        var (linked, already, unknown, error) = await _cdonManager.LinkExistingArticlesAsync(accountId);
        var message = string.Format(
            await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.LinkExistingDone"),
            linked, already, unknown);
        if (!string.IsNullOrEmpty(error))
        {
            message += Environment.NewLine + error;
        }

        return Json(new { success = string.IsNullOrEmpty(error), message });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> TestOrderSelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        // Created orders and errors are both reported: with order ids 11 and 12 and one error, the
        // message lists "11, 12", then the error on the next line, and success is false.
        var (orderIds, errors) = await _cdonManager.CreateTestOrdersAsync(selectedIds.ToList());

        var message = orderIds.Any()
            ? string.Format(await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.TestOrderSelected.Created"),
                string.Join(", ", orderIds))
            : string.Empty;
        if (errors.Any())
        {
            // Trim drops the leading newline when no order was created and the message starts
            // empty.
            message = (message + Environment.NewLine + string.Join(Environment.NewLine, errors)).Trim();
        }

        return Json(new { success = !errors.Any(), message });
    }

    #endregion

    #region Product add popup (product page tab + article list)

    /// <summary>
    /// Opens the popup with only the account id and categories; its product grid is filled through
    /// ProductAddPopupList.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ProductAddPopup(int accountId)
    {
        var model = new AddProductSearchModel { AccountId = accountId };
        model.SetPopupGridPageSize();

        await _baseAdminModelFactory.PrepareCategoriesAsync(model.AvailableCategories, true);

        return View("~/Plugins/Marketplace.Cdon/Areas/Admin/Views/Operations/AddProduct.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ProductAddPopupList(AddProductSearchModel searchModel)
    {
        var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);

        // Only simple products are searched, hidden ones included, limited to the account's store;
        // without a matching account the store id falls back to 0.
        var products = await _productService.SearchProductsAsync(
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize,
            categoryIds: searchModel.SearchCategoryId > 0 ? [searchModel.SearchCategoryId] : null,
            storeId: account?.StoreId ?? 0,
            productType: SimpleProductFilter,
            showHidden: true,
            keywords: searchModel.SearchProductName);

        // Which of the page's products already have a live (not removed or
        // skipped) article under this account.
        var listedProductIds = new HashSet<int>();
        // A product counts as listed when any of its articles under this account has a status
        // other than Removed or Skipped; this runs one article query per product on the page, and
        // with no account nothing is marked listed.
        if (account != null)
        {
            foreach (var product in products)
            {
                if ((await _articleService.GetArticlesByProductAsync(product.Id, account.Id))
                    .Any(article => article.Status is not CdonArticleStatus.Removed and not CdonArticleStatus.Skipped))
                {
                    listedProductIds.Add(product.Id);
                }
            }
        }

        // Rows copy basic product fields plus the listed flag computed above.
        return Json(new AddProductListModel().PrepareToGrid(searchModel, products, () =>
            products.Select(product => new AddProductModel
            {
                Id = product.Id,
                Name = product.Name,
                Sku = product.Sku,
                Gtin = product.Gtin,
                Published = product.Published,
                IsListed = listedProductIds.Contains(product.Id)
            })));
    }

    /// <summary>
    /// Handles the popup form only when posted with the save button; a null selection is sent to
    /// the manager as an empty list.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [FormValueRequired("save")]
    public async Task<IActionResult> ProductAddPopup(AddProductToArticleModel model)
    {
        var (queued, errors) = await _cdonManager.EnqueueProductsAsync(model.AccountId,
            model.SelectedProductIds ?? new List<int>());

        ViewBag.RefreshPage = true;
        // The result format takes the queued count first, then the number of errors, e.g. 4 queued
        // and 1 error.
        ViewBag.ResultMessage =
            string.Format(await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.AddProduct.Result"),
                queued, errors.Count);
        ViewBag.Errors = errors;

        // A fresh search model is rendered, so the popup comes back on the same account with
        // default paging and categories rather than echoing the posted model.
        var searchModel = new AddProductSearchModel { AccountId = model.AccountId };
        searchModel.SetPopupGridPageSize();

        await _baseAdminModelFactory.PrepareCategoriesAsync(searchModel.AvailableCategories, true);

        return View("~/Plugins/Marketplace.Cdon/Areas/Admin/Views/Operations/AddProduct.cshtml", searchModel);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> AddProduct(int accountId, int productId)
    {
        // Success only when at least one article was queued; otherwise the manager's errors joined
        // by newlines form the message, which is empty if none were returned.
        var (queued, errors) = await _cdonManager.EnqueueProductsAsync(accountId, [productId]);

        var message = queued > 0
            ? await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.ProductAddQueued")
            : string.Join(Environment.NewLine, errors);

        return Json(new { success = queued > 0, message });
    }

    #endregion

    #region Article grid row actions (upload / refresh / sync / remove per product)

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UploadProduct(int accountId, int productId)
    {
        // Unlike the other row actions, upload passes account and product ids straight to the
        // manager instead of looking up the product's articles first.
        var result = await _cdonManager.UploadProductNowAsync(accountId, productId);
        return await RunResultAsync(result, "ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.UploadStarted");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SyncProduct(int accountId, int productId)
    {
        // All of the product's articles under the account are synced; if it has none, the manager
        // receives an empty list and FormatRunResultAsync words the outcome.
        var articles = await _articleService.GetArticlesByProductAsync(productId, accountId);
        var result = await _cdonManager.SyncPriceStockNowAsync(articles.Select(article => article.Id).ToList());
        return await RunResultAsync(result, "ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.SyncStarted");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RefreshProduct(int accountId, int productId)
    {
        // Same lookup as SyncProduct: every article of the product under the account is refreshed,
        // possibly none.
        var articles = await _articleService.GetArticlesByProductAsync(productId, accountId);
        var result = await _cdonManager.RefreshArticlesNowAsync(articles.Select(article => article.Id).ToList());
        return await RunResultAsync(result, "ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.RefreshStarted");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RemoveProduct(int accountId, int productId)
    {
        // Removes every article of the product under this account through the same call the bulk
        // removal uses.
        var articles = await _articleService.GetArticlesByProductAsync(productId, accountId);
        var result = await _cdonManager.RemoveArticlesAsync(articles.Select(article => article.Id).ToList());
        return await RunResultAsync(result, "ZENDATRA.PLUGIN.MARKETPLACE.CDON.Operations.RemoveStarted");
    }

    /// <summary>
    /// Inline editor save: set/clear the marketplace leaf category of the
    /// product's article under the account.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SetCategory(int accountId, int productId, string cdonCategoryId)
    {
        // Blank input skips validation and goes to the manager unchanged, which is how the
        // category gets cleared.
        if (!string.IsNullOrWhiteSpace(cdonCategoryId))
        {
            // CDON leaf ids are numeric.
            var trimmed = cdonCategoryId.Trim();
            // Accepts 1 to 10 digits after trimming, e.g. " 12345 " passes while "12a" or an
            // 11-digit value is rejected; char.IsDigit also counts non-ASCII decimal digits, and
            // the untrimmed value is what reaches the manager.
            if (trimmed.Length > 10 || !trimmed.All(char.IsDigit))
            {
                var invalidMessage = await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Common.CategoryInvalid");
                return Json(new { success = false, message = invalidMessage });
            }
        }

        // The manager returns how many articles it updated; zero is answered with the no-article
        // message and success false.
        var updated = await _cdonManager.SetCategoryAsync(accountId, productId, cdonCategoryId);
        if (updated == 0)
        {
            var noArticleMessage = await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Common.NoArticle");
            return Json(new { success = false, message = noArticleMessage });
        }

        var message = await _localizationService.GetResourceAsync("ZENDATRA.PLUGIN.MARKETPLACE.CDON.Common.CategorySaved");
        return Json(new { success = true, message });
    }

    #endregion
}
