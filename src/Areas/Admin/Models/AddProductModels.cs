/*
 * Admin view models for choosing store products to add to a marketplace account. The search model
 * filters by account, product name and category, with the category choices held in a select list.
 * Each matching product becomes one row in a paged list model, and the chosen product ids go back
 * in a separate submission model.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

public record AddProductSearchModel : BaseSearchModel
{
    #region Ctor

    public AddProductSearchModel()
    {
        // The category choices start as an empty list, so they are never null before any options
        // are added.
        AvailableCategories = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchProductName")]
    public string SearchProductName { get; set; }

    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchCategory")]
    public int SearchCategoryId { get; set; }
    public IList<SelectListItem> AvailableCategories { get; set; }

    #endregion
}

public record AddProductModel : BaseNopEntityModel
{
    public string Name { get; set; }

    public string Sku { get; set; }

    public string Gtin { get; set; }

    public bool Published { get; set; }

    public bool IsListed { get; set; }
}

public record AddProductListModel : BasePagedListModel<AddProductModel>;

public record AddProductToArticleModel : BaseNopModel
{
    #region Ctor

    public AddProductToArticleModel()
    {
        // Starts empty, so code reading the selection before any ids are added sees an empty list
        // instead of null.
        SelectedProductIds = new List<int>();
    }

    #endregion

    #region Properties

    public int AccountId { get; set; }

    public IList<int> SelectedProductIds { get; set; }
    #endregion
}
