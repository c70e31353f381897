/*
 * Maps a CDON order line to a catalog product, and when needed to an attribute combination, by
 * trying looser matches in turn. Stored article mappings come first, looked up by SKU and then by
 * CDON article id. Next comes a catalog search on the SKU, with the account's reference prefix
 * removed, using the account's configured product key. If nothing passes IsValidOrderProduct, it
 * reuses or creates a placeholder product according to the account's unknown-product behaviour, or
 * returns two nulls under SkipOrder.
 */
using System.Globalization;
using System.IO.Compression;
using FluentMigrator.Runner;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Vendors;
using Nop.Web.Framework.Extensions;
using CatalogProduct = Nop.Core.Domain.Catalog.Product;
using CatalogProductAttributeCombination = Nop.Core.Domain.Catalog.ProductAttributeCombination;
using CustomerRole = Nop.Core.Domain.Customers.CustomerRole;
using Discount = Nop.Core.Domain.Discounts.Discount;
using DiscountType = Nop.Core.Domain.Discounts.DiscountType;
using Order = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    /// <summary>
    /// Returns (null, null) only under UnknownProductBehaviour.SkipOrder; every other path returns
    /// a product, possibly one inserted here. unitPrice is used only as the price of a newly
    /// created per-SKU unknown product.
    /// </summary>
    private async Task<(CatalogProduct Product, CatalogProductAttributeCombination CombinationToUpdate)> ResolveOrderProductAsync(CdonApiOrder apiOrder, CdonAccount account, decimal unitPrice)
    {
        // A null SKU becomes an empty string, so the prefix check and the later concatenations
        // never see null.
        var articleSku = apiOrder.ArticleSku?.Trim() ?? string.Empty;

        // Stored article mappings take precedence over any catalog search; a null product from
        // ResolveArticleAsync moves on to the next lookup.
        var article = await _articleService.GetArticleBySkuAsync(account.Id, articleSku);
        var (product, combination) = await ResolveArticleAsync(article);
        if (product != null)
        {
            return (product, combination);
        }

        // Second chance for a line whose SKU has no mapping but whose CDON article id matches a
        // stored article.
        article = await _articleService.GetArticleByArticleIdAsync(account.Id, apiOrder.ArticleId);
        (product, combination) = await ResolveArticleAsync(article);
        if (product != null)
        {
            return (product, combination);
        }

        var key = articleSku;
        var referencePrefix = account.ReferencePrefix?.Trim();

        // The prefix is removed case-insensitively: with prefix "AB" and SKU "ab123" the key
        // becomes "123". A SKU that does not start with the prefix is used unchanged.
        if (!string.IsNullOrEmpty(referencePrefix) && key.StartsWith(referencePrefix, StringComparison.InvariantCultureIgnoreCase))
        {
            key = key[referencePrefix.Length..];
        }

        // An empty key, from a blank SKU or a SKU equal to the prefix, skips every catalog search
        // and goes straight to the unknown-product handling.
        if (!string.IsNullOrEmpty(key))
        {
            switch (account.ProductKey)
            {
                case ProductKey.Id:
                    // A non-numeric key finds nothing in Id mode and falls through; a product
                    // found by id is returned without a combination.
                    if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var productId))
                    {
                        product = await _productService.GetProductByIdAsync(productId);

                        if (IsValidOrderProduct(product))
                            return (product, null);
                    }
                    break;

                case ProductKey.Gtin:
                    // Deleted products are excluded, and the lowest Id wins when several share the
                    // GTIN, so the match does not depend on row order.
                    product =
                        await _productRepository.Table
                            .Where(e => !e.Deleted && e.Gtin == key)
                            .OrderBy(e => e.Id)
                            .FirstOrDefaultAsync();

                    if (IsValidOrderProduct(product))
                        return (product, null);

                    // The combination search runs only when no valid product owns the GTIN, and
                    // the combination's parent product must still pass IsValidOrderProduct.
                    combination =
                        await _productAttributeCombinationRepository.Table
                            .Where(e => e.Gtin == key)
                            .OrderBy(e => e.Id)
                            .FirstOrDefaultAsync();

                    if (combination != null)
                    {
                        product = await _productService.GetProductByIdAsync(combination.ProductId);

                        if (IsValidOrderProduct(product))
                            return (product, combination);
                    }
                    break;

                case ProductKey.ManufacturerPartNumber:
                    // Same two-step search as the GTIN case, on manufacturer part number.
                    product =
                        await _productRepository.Table
                            .Where(e => !e.Deleted && e.ManufacturerPartNumber == key)
                            .OrderBy(e => e.Id)
                            .FirstOrDefaultAsync();

                    if (IsValidOrderProduct(product))
                        return (product, null);

                    combination =
                        await _productAttributeCombinationRepository.Table
                            .Where(e => e.ManufacturerPartNumber == key)
                            .OrderBy(e => e.Id)
                            .FirstOrDefaultAsync();

                    if (combination != null)
                    {
                        product = await _productService.GetProductByIdAsync(combination.ProductId);

                        if (IsValidOrderProduct(product))
                            return (product, combination);
                    }
                    break;

                default:
                    // Any other ProductKey value matches on SKU; a combination found by SKU is
                    // turned into its parent product by the shared check after the switch.
                    product = await _productService.GetProductBySkuAsync(key);

                    if (IsValidOrderProduct(product))
                        return (product, null);

                    combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(key);
                    break;
            }

            // Shared tail for all key modes: a valid product left over from the switch, otherwise
            // the combination's parent product.
            if (IsValidOrderProduct(product))
                return (product, null);

            if (combination != null)
            {
                product = await _productService.GetProductByIdAsync(combination.ProductId);

                if (IsValidOrderProduct(product))
                    return (product, combination);
            }
        }

        // Placeholders use the prefixed CDON SKU, so an unknown product created by an earlier
        // order with the same SKU is found and reused instead of being created again.
        var unknownSku = CdonDefaults.UnknownProductSkuPrefix + articleSku;
        product = await _productService.GetProductBySkuAsync(unknownSku);

        if (IsValidOrderProduct(product))
            return (product, null);

        switch (account.UnknownProductBehaviour)
        {
            case UnknownProductBehaviour.UseOneVirtualProduct:
                {
                    // One shared placeholder stands in for all unknown articles; it is created
                    // with a zero price the first time it is needed.
                    var virtualProduct = await _productService.GetProductBySkuAsync(CdonDefaults.VirtualProductSku);

                    if (IsValidOrderProduct(virtualProduct))
                        return (virtualProduct, null);

                    virtualProduct = CreateUnpublishedProduct(CdonDefaults.VirtualProductSku, CdonDefaults.VirtualProductName, decimal.Zero);
                    await _productService.InsertProductAsync(virtualProduct);
                    return (virtualProduct, null);
                }
            // Callers must handle the null product returned here.
            case UnknownProductBehaviour.SkipOrder:
                return (null, null);
            case UnknownProductBehaviour.CreateUnknownProduct:
            default:
                // A blank title falls back to "Unknown product X1" for SKU "X1"; with an empty SKU
                // the trailing space is trimmed away, giving "Unknown product".
                var name = string.IsNullOrWhiteSpace(apiOrder.Title)
                    ? $"Unknown product {articleSku}".Trim()
                    : apiOrder.Title.Trim();

                // Unlike the shared placeholder, this product takes the order line's unit price.
                var unknownProduct = CreateUnpublishedProduct(unknownSku, name, unitPrice);
                await _productService.InsertProductAsync(unknownProduct);

                // Logged after the insert so the entry can carry the new product's Id; orderId is
                // passed as 0.
                await _logService.LogAsync(
                    account: account,
                    type: CdonLogType.Unknown,
                    level: CdonLogLevel.Information,
                    message: $"Unknown CDON SKU '{articleSku}' was mapped as product '{name}'.",
                    orderId: 0,
                    productId: unknownProduct.Id,
                    sku: articleSku
                );

                return (unknownProduct, null);
        }
    }
}
