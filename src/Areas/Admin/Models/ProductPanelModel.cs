/*
 * View-model records for the admin panels: one product's entries per account, each holding its
 * articles, and one category's mapping list with an int-keyed name lookup.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

public record ProductPanelModel : BaseNopModel
{
    public int ProductId { get; set; }
    public string ProductName { get; set; }
    public int LogCount { get; set; }

    /// <summary>
    /// Starts as an empty list, so it is never null on a newly built model.
    /// </summary>
    public IList<ProductPanelAccountModel> Accounts { get; set; } = new List<ProductPanelAccountModel>();
}

public record ProductPanelAccountModel : BaseNopModel
{
    public int AccountId { get; set; }
    public string AccountName { get; set; }
    public string Markets { get; set; }
    /// <summary>
    /// Strings here have no default and stay null unless assigned.
    /// </summary>
    public string CategoryOverride { get; set; }
    public string MappedCategory { get; set; }
    public string IneligibilityReason { get; set; }

    public IList<ArticleModel> Articles { get; set; } = new List<ArticleModel>();
}

public record CategoryPanelModel : BaseNopModel
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; }

    public IList<CategoryMapModel> Accounts { get; set; } = new List<CategoryMapModel>();
    /// <summary>
    /// Keyed by int and also empty by default.
    /// </summary>
    public IDictionary<int, string> AccountNames { get; set; } = new Dictionary<int, string>();
}
