/*
 * Admin view models for mapping store categories to marketplace categories for each account. Each
 * row is one store category and carries its own marketplace category id and path. It also carries
 * a separate inherited id and path, plus an InheritedFrom value. The search model filters by
 * account, category name and a mapped-only flag, and the rows are returned in a paged list model.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

public record CategoryMapModel : BaseNopModel
{
    #region Properties

    public int AccountId { get; set; }

    public int CategoryId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.CategoryMap.Category")]
    public string CategoryName { get; set; }

    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.CategoryMap.CdonCategory")]
    public string CdonCategoryId { get; set; }
    public string CdonCategoryPath { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.CategoryMap.InheritedCategory")]
    public string InheritedCategoryId { get; set; }
    public string InheritedCategoryPath { get; set; }
    public string InheritedFrom { get; set; }

    #endregion
}

public record CategoryMapSearchModel : BaseSearchModel
{
    #region Ctor

    public CategoryMapSearchModel()
    {
        // The account choices start as an empty list, so they are never null before any options
        // are added.
        AvailableAccounts = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.CategoryMap.Search.Account")]
    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.CategoryMap.Search.CategoryName")]
    public string SearchCategoryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.CategoryMap.Search.MappedOnly")]
    public bool MappedOnly { get; set; }

    #endregion
}

public record CategoryMapListModel : BasePagedListModel<CategoryMapModel>;
