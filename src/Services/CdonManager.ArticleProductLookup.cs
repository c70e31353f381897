/*
 * Resolves an article reported by CDON to a local product and, where one applies, an attribute
 * combination. The account's reference prefix is first stripped from the SKU. The remainder is
 * looked up by the account's product key: GTIN, manufacturer part number, numeric id, or SKU by
 * default. Combinations are searched only when the product found fails
 * IsProductValidForChannelAsync. If that finds nothing, a trailing "-number" in the reference is
 * tried as a combination id. Last, the article's GTIN is matched in several zero-padded forms, and
 * (null, null) is returned when every step misses.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Infrastructure;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    private async Task<(Product Product, ProductAttributeCombination CombinationAttribute)> FindProductBySkuOrGtinRefAsync(CdonAccount account, Api.V1Article cdonArticle)
    {
        // A null SKU becomes empty, which skips the whole reference block and goes straight to
        // GTIN matching.
        var reference = cdonArticle.Sku?.Trim() ?? string.Empty;
        var referencePrefix = account.ReferencePrefix?.Trim();
        // The prefix match ignores case; for example prefix "MV-" with SKU "mv-1234" leaves
        // reference "1234". A SKU that does not start with the prefix is kept unchanged.
        if (!string.IsNullOrEmpty(referencePrefix) && reference.StartsWith(referencePrefix, StringComparison.InvariantCultureIgnoreCase))
            reference = reference.Substring(referencePrefix.Length);

        if (!string.IsNullOrEmpty(reference))
        {
            Product product = null;
            ProductAttributeCombination productCombinationAttribute = null;

            switch (account.ProductKey)
            {
                case ProductKey.Gtin:
                    {
                        // When several non-deleted products share the GTIN, the lowest Id is
                        // taken, so the same product is picked on every run.
                        product = await _productRepository.Table
                            .Where(a => !a.Deleted && a.Gtin == reference)
                            .OrderBy(a => a.Id)
                            .FirstOrDefaultAsync();

                        // Combinations are searched only when the direct product hit is missing or
                        // not valid for the channel; a valid product is returned below and any
                        // combination found is ignored.
                        if (!await IsProductValidForChannelAsync(product))
                        {
                            productCombinationAttribute = await _productAttributeCombinationRepository.Table
                        .Where(a => a.Gtin == reference)
                        .OrderBy(a => a.Id)
                            .FirstOrDefaultAsync();
                        }

                        break;
                    }
                case ProductKey.ManufacturerPartNumber:
                    {
                        product = await _productRepository.Table
                            .Where(a => !a.Deleted && a.ManufacturerPartNumber == reference)
                            .OrderBy(a => a.Id)
                            .FirstOrDefaultAsync();

                        if (!await IsProductValidForChannelAsync(product))
                        {
                            productCombinationAttribute = await _productAttributeCombinationRepository.Table
                        .Where(a => a.ManufacturerPartNumber == reference)
                        .OrderBy(a => a.Id)
                            .FirstOrDefaultAsync();
                        }

                        break;
                    }
                case ProductKey.Id:
                    {
                        // A reference that is not an integer leaves product null, and this key has
                        // no combination fallback, so the lookup moves on to the suffix and GTIN
                        // steps.
                        if (int.TryParse(reference, NumberStyles.Integer, CultureInfo.InvariantCulture, out var productId))
                            product = await _productService.GetProductByIdAsync(productId);
                        break;
                    }
                default:
                    {
                        product = await _productService.GetProductBySkuAsync(reference);

                        if (!await IsProductValidForChannelAsync(product))
                        {
                            productCombinationAttribute = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(reference);
                        }

                        break;
                    }
            }

            // The validity check runs once more after the switch so that every key path shares a
            // single exit for a plain product hit with no combination.
            if (await IsProductValidForChannelAsync(product))
                return (product, null);

            // The combination found by the key, or null, is handed to
            // GetMappedProductForChannelAsync, and its result is used only when it yields a
            // product.
            var (mappedProduct, mappedCombination) = await GetMappedProductForChannelAsync(productCombinationAttribute);
            if (mappedProduct != null)
                return (mappedProduct, mappedCombination);

            // suffixIndex > 0 needs at least one character before the dash; "1234-56" gives
            // combination id 56, while "-56" or "1234" skip this step.
            var suffixIndex = reference.LastIndexOf('-');
            if (suffixIndex > 0 &&
                int.TryParse(reference.Substring(suffixIndex + 1),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var combinationId))
            {
                var resolvedCombination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationId);
                var (attributeProduct, attributeCombination) = await GetMappedProductForChannelAsync(resolvedCombination);
                // The SKU rebuilt by the article builder must equal the trimmed original SKU,
                // prefix included, so a numeric suffix that merely matches an unrelated
                // combination id is rejected.
                if (attributeProduct != null &&
                    string.Equals(_articleBuilder.GetSku(account, attributeProduct, attributeCombination), cdonArticle.Sku?.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    return (attributeProduct, attributeCombination);
            }
        }

        var normalizedGtin = CdonArticleBuilder.NormalizeGtin(cdonArticle.Gtin);
        if (!string.IsNullOrEmpty(normalizedGtin))
        {
            // For example, normalized "0012345678905" gives trimmed "12345678905" and the
            // candidates "0012345678905", "12345678905" and "012345678905"; Distinct removes the
            // repeated "0012345678905".
            var trimmedGtin = normalizedGtin.TrimStart('0');
            var candidateGtins = new[] { normalizedGtin, trimmedGtin, $"0{trimmedGtin}", $"00{trimmedGtin}" }.Distinct().ToArray();

            var matchedProducts = await _productRepository.Table
                .Where(a => !a.Deleted && candidateGtins.Contains(a.Gtin))
                .OrderBy(a => a.Id)
                .ToListAsync();

            // Products are tried in Id order and the first valid one wins; combinations are
            // examined only when no matching product is valid.
            foreach (var product in matchedProducts)
            {
                if (await IsProductValidForChannelAsync(product))
                    return (product, null);
            }

            var matchedAttributes = await _productAttributeCombinationRepository.Table
                .Where(a => candidateGtins.Contains(a.Gtin))
                .OrderBy(a => a.Id)
                .ToListAsync();

            foreach (var attribute in matchedAttributes)
            {
                var (attributeProduct, attributeCombination) = await GetMappedProductForChannelAsync(attribute);
                if (attributeProduct != null)
                    return (attributeProduct, attributeCombination);
            }
        }

        // Reached when the SKU steps and the GTIN steps all miss, including a call with no SKU and
        // no usable GTIN.
        return (null, null);
    }
}
