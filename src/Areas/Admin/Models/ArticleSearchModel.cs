/*
 * Holds the article list filters (account, status and category ids plus free search text) with the
 * select lists that fill the filter dropdowns, while ArticleListModel carries the matching page of
 * ArticleModel rows.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

public record ArticleSearchModel : BaseSearchModel
{
    /// <summary>
    /// The three lists start empty, so a view can enumerate them before anything fills them.
    /// </summary>
    public ArticleSearchModel()
    {
        AvailableAccounts = [];
        AvailableStatuses = [];
        AvailableCategories = [];
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.Search.Account")]
    public int AccountId { get; set; }

    public IList<SelectListItem> AvailableAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.Search.Status")]
    public int StatusId { get; set; }

    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.Search.SearchText")]
    public string SearchText { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.Search.Category")]
    public int CategoryId { get; set; }

    public IList<SelectListItem> AvailableCategories { get; set; }

    /// <summary>
    /// This list is set inline rather than in the constructor, with the same empty result.
    /// </summary>
    public IList<int> SandboxAccountIds { get; set; } = [];
}

public record ArticleListModel : BasePagedListModel<ArticleModel>;
