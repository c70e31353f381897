/*
 * A plain holder with no logic: each property stays null until a caller sets it, and nothing
 * checks that the properties match.
 */
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public class CdonArticleContext
{
    public CdonAccount Account { get; set; }

    public Store Store { get; set; }

    public CdonArticle Article { get; set; }

    public Product Product { get; set; }

    /// <summary>
    /// Nothing requires this to be set.
    /// </summary>
    public ProductAttributeCombination Combination { get; set; }

    public string CategoryId { get; set; }
}
