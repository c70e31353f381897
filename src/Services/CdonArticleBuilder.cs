using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Tax;
using Newtonsoft.Json;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

/// <summary>
/// Builds CDON article data from nop products
/// </summary>
public class CdonArticleBuilder
{
    #region Fields

    protected readonly ICurrencyService _currencyService;
    protected readonly ILanguageService _languageService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IPictureService _pictureService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly ITaxCategoryService _taxCategoryService;
    protected readonly ITaxService _taxService;

    private readonly Dictionary<int, IList<(string Code, int LanguageId)>> _languageMapCache = new();
    private readonly Dictionary<(int AccountId, int ProductId), IList<string>> _variantGroupCache = new();

    #endregion

    #region Ctor

    public CdonArticleBuilder(ICurrencyService currencyService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IManufacturerService manufacturerService,
        IPictureService pictureService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        ITaxCategoryService taxCategoryService,
        ITaxService taxService)
    {
        _currencyService = currencyService;
        _languageService = languageService;
        _localizationService = localizationService;
        _manufacturerService = manufacturerService;
        _pictureService = pictureService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _taxCategoryService = taxCategoryService;
        _taxService = taxService;
    }

    #endregion

    #region Utility

    /// <summary>
    /// Converts HTML to clean plain text for CDON
    /// </summary>
    /// <param name="html">HTML content</param>
    /// <param name="keepLines">Whether to preserve line breaks as newlines (for descriptions)</param>
    /// <returns>Plain text</returns>
    protected static string StripHtml(string html, bool keepLines = false)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        var text = html;

        if (keepLines)
            text = Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);

        text = Regex.Replace(text, @"<[^>]+>", " ");
        text = WebUtility.HtmlDecode(text);

        if (!keepLines)
            return Regex.Replace(text, @"\s+", " ").Trim();

        var lines = text.Split('\n')
            .Select(line => Regex.Replace(line, @"[ \t]{2,}", " ").Trim())
            .Where(line => line.Length > 0);

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Cuts a string to a maximum length without trailing white space
    /// </summary>
    /// <param name="text">Text to cut</param>
    /// <param name="maxLength">Maximum length</param>
    /// <returns>Cut text</returns>
    protected static string Cut(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        return text[..maxLength].TrimEnd();
    }

    /// <summary>
    /// Gets the article key value of a product
    /// </summary>
    protected static string GetProductKeyValue(ProductKey productKey, Product product)
    {
        var value = productKey switch
        {
            ProductKey.Id => product.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ProductKey.Gtin => product.Gtin,
            ProductKey.ManufacturerPartNumber => product.ManufacturerPartNumber,
            _ => product.Sku
        };

        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Gets the article key value of a combination in the account's product key
    /// </summary>
    protected static string GetCombinationKeyValue(ProductKey productKey, ProductAttributeCombination combination)
    {
        var value = productKey switch
        {
            ProductKey.Gtin => combination.Gtin,
            ProductKey.ManufacturerPartNumber => combination.ManufacturerPartNumber,
            ProductKey.Sku => combination.Sku,
            _ => null
        };

        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Gets the attributes of a combination
    /// </summary>
    /// <param name="combination">Combination</param>
    /// <returns>List of (attribute name, attribute value) tuples</returns>
    protected virtual async Task<IList<(string Name, string Value)>> GetCombinationAttributesAsync(ProductAttributeCombination combination)
    {
        var attributes = new List<(string, string)>();

        if (string.IsNullOrWhiteSpace(combination?.AttributesXml))
            return attributes;

        var attributeValues = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);

        foreach (var attributeValue in attributeValues)
        {
            var mapping = await _productAttributeService.GetProductAttributeMappingByIdAsync(attributeValue.ProductAttributeMappingId);
            if (mapping is null)
                continue;

            var attribute = await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);
            if (attribute is null)
                continue;

            attributes.Add((attribute.Name?.Trim(), attributeValue.Name?.Trim()));
        }

        return attributes;
    }

    /// <summary>
    /// Checks whether two identifiers are the same (case- and zero-insensitive, for example SKU and GTIN)
    /// </summary>
    public static bool IsSameIdentifier(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        return string.Equals(first.Trim().TrimStart('0'), second.Trim().TrimStart('0'), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Gets the GTIN of an identifier in a valid format
    /// </summary>
    /// <param name="gtin">Identifier</param>
    /// <returns>Valid GTIN or null</returns>
    public static string NormalizeGtin(string gtin)
    {
        if (string.IsNullOrWhiteSpace(gtin))
            return null;

        var normalized = new string(gtin.Where(char.IsLetterOrDigit).ToArray());
        var length = normalized.Length;

        return length >= 8 && length <= 14 && normalized.All(char.IsDigit) ? normalized : null;
    }

    /// <summary>
    /// Serializes prices into a comparable string
    /// </summary>
    /// <param name="prices">Prices</param>
    /// <returns>Serialized prices or null if empty</returns>
    public static string FormatPrices(IList<ArticlePrice> prices)
    {
        if (prices is null || !prices.Any())
            return null;

        return string.Join(';', prices.Select(price =>
            $"{price.Market}={price.Value.AmountIncludingVat.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}"));
    }

    /// <summary>
    /// Formats the last sent prices for display
    /// </summary>
    /// <param name="lastPrices">Serialized prices</param>
    /// <returns>Formatted prices or null if nothing to format</returns>
    public static string FormatPricesForDisplay(string lastPrices)
    {
        if (string.IsNullOrWhiteSpace(lastPrices))
            return null;

        return string.Join(", ", lastPrices
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(price => price.Replace('=', ' ')));
    }

    /// <summary>
    /// Computes the content hash of article data
    /// </summary>
    public static string ComputeDataHash(UpdateArticleBody body)
    {
        var json = JsonConvert.SerializeObject(body, CdonHttpClient.SerializerSettings);

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Builds a create article request from already resolved article data
    /// </summary>
    public static CreateArticle BuildCreateArticle(UpdateArticleBody body, string sku, IList<ArticlePrice> prices, int quantity)
    {
        return new CreateArticle
        {
            Sku = sku,
            Status = body.Status,
            Quantity = quantity,
            Price = prices is not null ? prices.ToList() : null,
            MainImage = body.MainImage,
            Images = body.Images,
            Markets = body.Markets,
            ShippingTime = body.ShippingTime,
            Title = body.Title,
            Description = body.Description,
            ParentSku = body.ParentSku,
            Category = body.Category,
            Brand = body.Brand,
            Gtin = body.Gtin,
            Mpn = body.Mpn,
            Properties = body.Properties,
            VariationalProperties = body.VariationalProperties,
            Classifications = body.Classifications,
            ShippedFrom = body.ShippedFrom,
            ShippingConfigurationIds = body.ShippingConfigurationIds
        };
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the CDON article key of a product or combination
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination</param>
    /// <returns>Article key or empty string when there is no valid identifier</returns>
    /// <remarks>
    /// The article key is the configured product key prefixed with the account's reference prefix
    /// </remarks>
    public virtual string GetSku(CdonAccount account, Product product, ProductAttributeCombination combination = null)
    {
        var sku = account.ReferencePrefix?.Trim() ?? string.Empty;

        var productValue = GetProductKeyValue(account.ProductKey, product);

        if (combination is null)
            return !string.IsNullOrEmpty(productValue) ? sku + productValue : string.Empty;

        var combinationValue = GetCombinationKeyValue(account.ProductKey, combination);

        if (!string.IsNullOrEmpty(combinationValue))
            return sku + combinationValue;

        if (!string.IsNullOrEmpty(productValue))
            return $"{sku}{productValue}_{combination.Id}";

        return string.Empty;
    }

    /// <summary>
    /// Gets the valid GTIN of a product or combination
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination</param>
    /// <returns>GTIN or null</returns>
    /// <remarks>
    /// A configured combination GTIN overrides the product GTIN, an invalid value is null
    /// </remarks>
    public virtual string GetGtin(Product product, ProductAttributeCombination combination)
    {
        if (combination is null)
            return NormalizeGtin(product.Gtin);

        return NormalizeGtin(combination.Gtin) ?? NormalizeGtin(product.Gtin);
    }

    /// <summary>
    /// Checks whether a product is currently available in the store
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>Whether the product is available</returns>
    public virtual bool IsAvailable(Product product)
    {
        if (product is null || product.Deleted || !product.Published || product.DisableBuyButton)
            return false;

        var now = DateTime.UtcNow;

        if (product.AvailableStartDateTimeUtc.HasValue && product.AvailableStartDateTimeUtc.Value > now)
            return false;

        if (product.AvailableEndDateTimeUtc.HasValue && product.AvailableEndDateTimeUtc.Value < now)
            return false;

        return true;
    }

    /// <summary>
    /// Gets the VAT rate of a product from its tax category
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <param name="product">Product</param>
    /// <returns>VAT rate or null when it cannot be resolved</returns>
    public virtual async Task<decimal?> GetVatRateAsync(CdonAccount account, Product product)
    {
        var mapping = CdonAccountService.ParseVatRateMapping(account.VatRateMapping, out _);
        if (!mapping.Any() || product.TaxCategoryId <= 0)
            return null;

        var taxCategory = await _taxCategoryService.GetTaxCategoryByIdAsync(product.TaxCategoryId);
        if (taxCategory is null)
            return null;

        var rate = mapping.FirstOrDefault(item => string.Equals(item.VatRateAlias, taxCategory.Name?.Trim(), StringComparison.InvariantCultureIgnoreCase));

        return !string.IsNullOrEmpty(rate.VatRateAlias) ? rate.Rate : null;
    }

    /// <summary>
    /// Gets the article prices in the markets of the account
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination</param>
    /// <param name="customer">Customer</param>
    /// <returns>Prices and an error message (set when a market currency or the price conversion is not valid)</returns>
    /// <remarks>
    /// CDON requires the prices to include VAT. The store base price is taken as the price including tax
    /// of the tax category of the product. The price is converted into each market currency and increased
    /// by the price markup percent
    /// </remarks>
    public virtual async Task<(IList<ArticlePrice> Prices, string Error)> GetPricesAsync(CdonAccount account,
        Product product, ProductAttributeCombination combination, Customer customer)
    {
        var price = product.Price;

        if (combination is not null)
        {
            if (combination.OverriddenPrice.HasValue)
                price = combination.OverriddenPrice.Value;
            else if (!string.IsNullOrEmpty(combination.AttributesXml))
            {
                var values = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);

                foreach (var value in values)
                {
                    price += value.PriceAdjustmentUsePercentage
                        ? product.Price * value.PriceAdjustment / 100
                        : value.PriceAdjustment;
                }
            }
        }

        var (priceInclTax, _) = await _taxService.GetProductPriceAsync(product, price, true, customer);
        priceInclTax *= 1 + account.PriceMarkupPercent / 100;

        var vatRate = await GetVatRateAsync(account, product);
        var prices = new List<ArticlePrice>();

        foreach (var market in CdonAccountService.GetMarkets(account))
        {
            var currency = await _currencyService.GetCurrencyByCodeAsync(market.CurrencyCode);

            if (currency is null)
                return (null, $"Currency {market.CurrencyCode} of market {market.Code} is not configured in the store");

            var converted = Math.Round(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(priceInclTax, currency), 2, MidpointRounding.AwayFromZero);

            if (converted <= 0)
                return (null, "The conversion rate of a market currency must be greater than zero");

            prices.Add(new ArticlePrice
            {
                Market = market.Code,
                Value = new ArticlePriceValue
                {
                    AmountIncludingVat = converted,
                    Currency = market.CurrencyCode,
                    VatRate = vatRate
                }
            });
        }

        return (prices, null);
    }

    /// <summary>
    /// Gets the available stock of a product or combination
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination</param>
    /// <param name="isCombinationRow">Whether the row is an article of a combination</param>
    /// <returns>Stock quantity</returns>
    public virtual async Task<int> GetStockAsync(CdonAccount account, Product product, ProductAttributeCombination combination, bool isCombinationRow)
    {
        if (!IsAvailable(product) || (isCombinationRow && combination is null))
            return 0;

        var quantity = product.ManageInventoryMethod switch
        {
            ManageInventoryMethod.ManageStock => await _productService.GetTotalStockQuantityAsync(product),
            ManageInventoryMethod.ManageStockByAttributes => combination?.StockQuantity ?? 0,
            _ => account.DefaultStock
        };

        var stock = quantity - Math.Max(0, account.StockReserve);

        if (account.MaxStock > 0)
            stock = Math.Min(stock, account.MaxStock);

        stock = Math.Min(stock, CdonDefaults.MaxStock);

        return Math.Max(0, stock);
    }

    /// <summary>
    /// Gets the brand (manufacturer) name of a product
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>Brand name or empty string</returns>
    public virtual async Task<string> GetBrandAsync(Product product)
    {
        var productManufacturer = (await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id))
            .OrderBy(item => item.DisplayOrder)
            .FirstOrDefault();

        if (productManufacturer is null)
            return string.Empty;

        var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(productManufacturer.ManufacturerId);

        return manufacturer?.Name?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Gets the image URLs of a product or combination
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination</param>
    /// <param name="store">Store</param>
    /// <returns>Main image URL (mandatory) and additional image URLs</returns>
    public virtual async Task<(string MainImage, IList<string> Images)> GetImageUrlsAsync(Product product, ProductAttributeCombination combination, Store store)
    {
        var storeLocation = string.IsNullOrWhiteSpace(store?.Url) ? null : store.Url.TrimEnd('/') + "/";

        var pictureIds = new List<int>();

        if (combination is not null)
        {
            var combinationPictures = await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id);

            foreach (var combinationPicture in combinationPictures)
                pictureIds.Add(combinationPicture.PictureId);
        }

        var productPictures = await _pictureService.GetPicturesByProductIdAsync(product.Id, CdonDefaults.MaxImages + 1);

        foreach (var picture in productPictures)
            pictureIds.Add(picture.Id);

        var urls = new List<string>();

        foreach (var pictureId in pictureIds.Distinct().Take(CdonDefaults.MaxImages + 1))
        {
            var url = await _pictureService.GetPictureUrlAsync(pictureId, 0, false, storeLocation);

            if (!string.IsNullOrWhiteSpace(url))
                urls.Add(url);
        }

        return (urls.FirstOrDefault(), urls.Skip(1).ToList());
    }

    /// <summary>
    /// Gets the title and description language codes of the account
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <returns>Language codes mapped to nop language identifiers (0 when not resolved)</returns>
    /// <remarks>
    /// The languages must be enabled for the account store. When no language maps to a supported CDON language
    /// code, the International English code is used without a localized value
    /// </remarks>
    public virtual async Task<IList<(string Code, int LanguageId)>> GetLanguageMapAsync(CdonAccount account)
    {
        if (_languageMapCache.TryGetValue(account.Id, out var cached))
            return cached;

        var map = new List<(string Code, int LanguageId)>();

        foreach (var language in await _languageService.GetAllLanguagesAsync(storeId: account.StoreId))
        {
            var code = CdonDefaults.MapLanguageCulture(language.LanguageCulture);
            if (code is not null && !map.Any(item => item.Code == code))
                map.Add((code, language.Id));
        }

        if (!map.Any())
            map.Add((CdonDefaults.InternationalEnglish, 0));

        _languageMapCache[account.Id] = map;

        return map;
    }

    /// <summary>
    /// Gets the variational properties of the variants of a product
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <param name="product">Product</param>
    /// <returns>Property names when the variants form a valid variant group, otherwise null</returns>
    /// <remarks>
    /// Each property group of the product with distinct values in every combination becomes a variational
    /// property. The group is not sent when any combination or property value cannot be mapped
    /// </remarks>
    public virtual async Task<IList<string>> GetVariantGroupAsync(CdonAccount account, Product product)
    {
        if (_variantGroupCache.TryGetValue((account.Id, product.Id), out var cached))
            return cached;

        IList<string> group = null;

        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);

        if (combinations.Any() && !string.IsNullOrEmpty(GetSku(account, product)))
        {
            var names = new List<string>();
            var valueSets = new List<IDictionary<string, string>>();

            var valid = true;

            foreach (var combination in combinations)
            {
                var attributes = await GetCombinationAttributesAsync(combination);

                if (!attributes.Any())
                {
                    valid = false;
                    break;
                }

                var values = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

                foreach (var (attribute, value) in attributes)
                {
                    var name = CdonDefaults.MapPropertyName(attribute);

                    if (name is null || string.IsNullOrWhiteSpace(value) || value.Length > CdonDefaults.MaxPropertyValueLength)
                    {
                        valid = false;
                        break;
                    }

                    if (!names.Contains(name))
                        names.Add(name);

                    values[name] = value;
                }

                if (!valid || names.Count > CdonDefaults.MaxVariationalProperties)
                {
                    valid = false;
                    break;
                }

                valueSets.Add(values);
            }

            if (valid && names.Any())
            {
                var fingerprints = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                foreach (var values in valueSets)
                {
                    if (values.Count != names.Count || !fingerprints.Add(string.Join("\v", names.Select(name => values[name]))))
                    {
                        valid = false;
                        break;
                    }
                }
            }

            if (valid && names.Any())
                group = names;
        }

        _variantGroupCache[(account.Id, product.Id)] = group;

        return group;
    }

    /// <summary>
    /// Builds the article data of a product or combination for sending to CDON
    /// </summary>
    /// <param name="context">Article context</param>
    /// <returns>Article data (null when an error happens), an error message and warnings</returns>
    /// <remarks>
    /// A combination outside a valid variant group gets its attribute values appended to the title. A combination
    /// in a variant group is linked to the parent article and gets the variational properties and its properties
    /// </remarks>
    public virtual async Task<(UpdateArticleBody Body, string Error, IList<string> Warnings)> BuildContentAsync(CdonArticleContext context)
    {
        var account = context.Account;
        var product = context.Product;
        var combination = context.Combination;
        var warnings = new List<string>();

        IList<string> variantGroup = null;
        IList<(string Name, string Value)> attributes = new List<(string, string)>();

        if (combination is not null)
        {
            variantGroup = await GetVariantGroupAsync(account, product);
            attributes = await GetCombinationAttributesAsync(combination);
        }

        var languages = await GetLanguageMapAsync(account);

        var title = combination is not null && variantGroup == null && attributes.Any()
            ? "-" + string.Join(' ', attributes.Select(attribute => attribute.Value).Where(value => !string.IsNullOrWhiteSpace(value)))
            : string.Empty;

        var titles = new List<LocalizedText>();
        var descriptions = new List<LocalizedText>();

        foreach (var (code, languageId) in languages)
        {
            var localizedTitle = languageId > 0
                ? await _localizationService.GetLocalizedAsync(product, item => item.Name, languageId)
                : product.Name;

            var localizedTitleText = Cut((localizedTitle?.Trim() + title).Trim(), CdonDefaults.MaxTitleLength);

            if (string.IsNullOrEmpty(localizedTitleText) || localizedTitleText.Length < CdonDefaults.MinTitleLength)
                return (null, $"The article title must contain at least {CdonDefaults.MinTitleLength} characters", warnings);

            var fullDescription = languageId > 0
                ? await _localizationService.GetLocalizedAsync(product, item => item.FullDescription, languageId)
                : product.FullDescription;

            var shortDescription = languageId > 0
                ? await _localizationService.GetLocalizedAsync(product, item => item.ShortDescription, languageId)
                : product.ShortDescription;

            var description = StripHtml(fullDescription, true);

            if (string.IsNullOrWhiteSpace(description))
                description = StripHtml(shortDescription, true);

            description = Cut(description, CdonDefaults.MaxDescriptionLength);

            if (string.IsNullOrEmpty(description) || description.Length < CdonDefaults.MinDescriptionLength)
                return (null, $"The article description must contain at least {CdonDefaults.MinDescriptionLength} characters", warnings);

            titles.Add(new LocalizedText { Language = code, Value = localizedTitleText });
            descriptions.Add(new LocalizedText { Language = code, Value = description });
        }

        var (mainImage, images) = await GetImageUrlsAsync(product, combination, context.Store);

        if (string.IsNullOrWhiteSpace(mainImage))
            return (null, "The article main image is mandatory", warnings);

        if (mainImage.Length > CdonDefaults.MaxImageUrlLength || images.Any(url => url.Length > CdonDefaults.MaxImageUrlLength))
            return (null, $"The article image URL must not exceed {CdonDefaults.MaxImageUrlLength} characters", warnings);

        var markets = CdonAccountService.GetMarkets(account);

        var body = new UpdateArticleBody
        {
            Status = CdonDefaults.ArticleStatusForSale,
            MainImage = mainImage,
            Images = images.Any() ? images.Take(CdonDefaults.MaxImages).ToList() : null,
            Markets = markets.Select(market => market.Code).ToList(),
            ShippingTime = markets.Select(market => new ShippingTime
            {
                Market = market.Code,
                Min = account.ShippingTimeMin,
                Max = account.ShippingTimeMax
            }).ToList(),
            Title = titles,
            Description = descriptions,
            Category = string.IsNullOrWhiteSpace(context.CategoryId) ? null : context.CategoryId.Trim(),
            Classifications =
            [
                new Classification
                {
                    Name = CdonDefaults.ConditionClassificationName,
                    Value = CdonDefaults.ConditionNew
                }
            ],
            ShippedFrom = string.IsNullOrWhiteSpace(account.ShippedFrom) ? CdonDefaults.ShippedFromEu : account.ShippedFrom
        };

        var brand = await GetBrandAsync(product);
        if (!string.IsNullOrEmpty(brand))
            body.Brand = Cut(brand, CdonDefaults.MaxBrandLength);

        var gtin = GetGtin(product, combination);
        if (!string.IsNullOrEmpty(gtin))
            body.Gtin = gtin;
        else if (!string.IsNullOrWhiteSpace(combination?.Gtin ?? product.Gtin))
            warnings.Add($"The GTIN {(combination?.Gtin ?? product.Gtin)} of the product is not valid");

        var mpn = (string.IsNullOrWhiteSpace(combination?.ManufacturerPartNumber)
            ? product.ManufacturerPartNumber
            : combination.ManufacturerPartNumber)?.Trim();

        if (!string.IsNullOrEmpty(mpn))
            body.Mpn = Cut(mpn, CdonDefaults.MaxMpnLength);

        var shippingConfigurationIds = CdonAccountService.GetShippingConfigurationIds(account);

        if (shippingConfigurationIds.Any())
            body.ShippingConfigurationIds = shippingConfigurationIds.ToList();

        if (variantGroup is not null)
        {
            body.ParentSku = GetSku(account, product);
            body.VariationalProperties = variantGroup.ToList();
            body.Properties = attributes
                .Select(attribute => (Name: CdonDefaults.MapPropertyName(attribute.Name), attribute.Value))
                .Where(attribute => attribute.Name is not null)
                .GroupBy(attribute => attribute.Name)
                .Select(item => new ArticleProperty
                {
                    Name = item.Key,
                    Value = item.First().Value,
                    Language = languages.First().Code
                })
                .ToList();
        }

        return (body, null, warnings);
    }

    #endregion
}
