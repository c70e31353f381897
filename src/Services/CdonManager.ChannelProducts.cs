using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    #region Fields

    /// <summary>
    /// Accounts whose insecure store URL was already reported
    /// </summary>
    private static readonly HashSet<int> _warnedAboutInsecureUrlAccounts = new();

    #endregion

    #region Utilities

    /// <summary>
    /// Checks whether a product can stand for one CDON article on its own (a product with combinations
    /// is listed as one article per combination)
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>True when the product is a valid article product</returns>
    protected virtual async Task<bool> IsProductValidForChannelAsync(Product product)
    {
        return IsValidOrderProduct(product) &&
               !(await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id)).Any();
    }

    /// <summary>
    /// Gets the product of an attribute combination
    /// </summary>
    /// <param name="combination">Attribute combination</param>
    /// <returns>Product and combination; nulls when the combination or its product is not valid</returns>
    protected virtual async Task<(Product Product, ProductAttributeCombination Combination)> GetMappedProductForChannelAsync(ProductAttributeCombination combination)
    {
        if (combination == null)
            return (null, null);

        var product = await _productService.GetProductByIdAsync(combination.ProductId);

        return IsValidOrderProduct(product) ? (product, combination) : (null, null);
    }

    /// <summary>
    /// Gets the product and combination an article row was made from
    /// </summary>
    /// <param name="article">Article</param>
    /// <returns>Product and combination; nulls when the row no longer points at a valid product</returns>
    protected virtual async Task<(Product Product, ProductAttributeCombination Combination)> ResolveArticleAsync(CdonArticle article)
    {
        if (article == null || IsSkippedProductMarker(article))
            return (null, null);

        var product = await _productService.GetProductByIdAsync(article.ProductId);
        if (!IsValidOrderProduct(product))
            return (null, null);

        if (article.CombinationId <= 0)
            return (product, null);

        var combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(article.CombinationId);

        return combination?.ProductId == product.Id ? (product, combination) : (null, null);
    }

    #endregion
}
