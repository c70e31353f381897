// Stand-in for nopCommerce's catalog services (nopCommerce is not available here).
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
    Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
    Task<Product> GetProductBySkuAsync(string sku);
    Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, IList<int> categoryIds = null,
        int storeId = 0, ProductType? productType = null, bool showHidden = false, string keywords = null);
    Task InsertProductAsync(Product product);
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
    Task<int> GetTotalStockQuantityAsync(Product product);
}

public class ProductService(IRepository<Product> productRepository, IRepository<ProductCategory> productCategoryRepository,
    IRepository<ProductAttributeCombination> combinationRepository, IRepository<StoreMapping> storeMappingRepository) : IProductService
{
    public virtual Task<Product> GetProductByIdAsync(int productId) => productRepository.GetByIdAsync(productId);

    public virtual Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) => productRepository.GetByIdsAsync(productIds);

    public virtual async Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return null;

        sku = sku.Trim();
        return await productRepository.Table.Where(p => !p.Deleted && p.Sku == sku).OrderBy(p => p.Id).FirstOrDefaultAsync();
    }

    /// <summary>Not deleted products; published only unless showHidden; by category, store (store mapping), type and name/SKU keywords.</summary>
    public virtual async Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, IList<int> categoryIds = null,
        int storeId = 0, ProductType? productType = null, bool showHidden = false, string keywords = null)
    {
        // Unlike nopCommerce, this search applies no ACL, availability-date or vendor filter, and
        // it matches keywords only against the stored name and the exact SKU, not against
        // localized names.
        var query = productRepository.Table.Where(p => !p.Deleted && (showHidden || p.Published));

        if (productType.HasValue)
            query = query.Where(p => p.ProductTypeId == (int)productType.Value);

        var categories = categoryIds?.Where(id => id > 0).ToArray() ?? [];
        if (categories.Length > 0)
            query = query.Where(p => productCategoryRepository.Table.Any(pc => pc.ProductId == p.Id && categories.Contains(pc.CategoryId)));

        if (storeId > 0)
            query = query.Where(p => !p.LimitedToStores || storeMappingRepository.Table
                .Any(sm => sm.EntityName == nameof(Product) && sm.EntityId == p.Id && sm.StoreId == storeId));

        if (!string.IsNullOrWhiteSpace(keywords))
        {
            keywords = keywords.Trim();
            query = query.Where(p => p.Name.Contains(keywords) || p.Sku == keywords);
        }

        return await query.OrderBy(p => p.Name).ThenBy(p => p.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual Task InsertProductAsync(Product product) => productRepository.InsertAsync(product);

    /// <summary>Changes the stock of the product, or of the combination matching <paramref name="attributesXml"/> when stock is managed by attributes.</summary>
    public virtual async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        if (quantityToChange == 0)
            return;

        // nopCommerce's AdjustInventoryAsync also writes a stock-history entry with the message,
        // handles warehouses and bundled attribute products, and runs low-stock actions; this stub
        // ignores message and only changes the quantity.
        if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
        {
            product.StockQuantity += quantityToChange;
            product.UpdatedOnUtc = DateTime.UtcNow;
            await productRepository.UpdateAsync(product);
        }
        else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes && !string.IsNullOrEmpty(attributesXml))
        {
            var combination = await combinationRepository.Table
                .Where(c => c.ProductId == product.Id && c.AttributesXml == attributesXml).OrderBy(c => c.Id).FirstOrDefaultAsync();
            if (combination == null)
                return;

            combination.StockQuantity += quantityToChange;
            await combinationRepository.UpdateAsync(combination);
        }
    }

    /// <summary>
    /// nopCommerce sums the warehouse inventories, less reserved stock, when the product uses
    /// multiple warehouses; this stub always returns StockQuantity for ManageStock products.
    /// </summary>
    public virtual Task<int> GetTotalStockQuantityAsync(Product product) =>
        Task.FromResult(product.ManageInventoryMethod == ManageInventoryMethod.ManageStock ? product.StockQuantity : 0);
}

public interface ICategoryService
{
    Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);
    Task<Category> GetCategoryByIdAsync(int categoryId);
    Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>");
}

public class CategoryService(IRepository<Category> categoryRepository, IRepository<StoreMapping> storeMappingRepository) : ICategoryService
{
    /// <summary>Not deleted categories (published only unless showHidden); with a store, those without store mappings or mapped to it.</summary>
    public virtual async Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false)
    {
        // Unlike nopCommerce, this applies no ACL and treats a category with no store-mapping rows
        // as available in every store instead of checking LimitedToStores. It orders the results
        // by parent id and display order, not into tree order.
        var query = categoryRepository.Table.Where(c => !c.Deleted && (showHidden || c.Published));
        if (storeId > 0)
            query = query.Where(c => !storeMappingRepository.Table.Any(sm => sm.EntityName == nameof(Category) && sm.EntityId == c.Id) ||
                storeMappingRepository.Table.Any(sm => sm.EntityName == nameof(Category) && sm.EntityId == c.Id && sm.StoreId == storeId));

        return await query.OrderBy(c => c.ParentCategoryId).ThenBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToListAsync();
    }

    public virtual Task<Category> GetCategoryByIdAsync(int categoryId) => categoryRepository.GetByIdAsync(categoryId);

    /// <summary>Names of the category and its parents, root first ("Parent >> Child").</summary>
    public virtual async Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>")
    {
        var names = new List<string>();
        var seen = new HashSet<int>();

        // nopCommerce's breadcrumb also stops at unpublished, ACL-hidden or store-restricted
        // categories and uses localized names; this stub stops only at a deleted category or a
        // repeated id, and it uses Name as stored.
        while (category != null && !category.Deleted && seen.Add(category.Id))
        {
            names.Insert(0, category.Name);
            var parentId = category.ParentCategoryId;
            category = parentId <= 0 ? null
                : allCategories?.FirstOrDefault(c => c.Id == parentId) ?? await categoryRepository.GetByIdAsync(parentId);
        }

        return string.Join($" {separator} ", names);
    }
}

public interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId);
}

public class ManufacturerService(IRepository<Manufacturer> manufacturerRepository,
    IRepository<ProductManufacturer> productManufacturerRepository) : IManufacturerService
{
    public virtual Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => manufacturerRepository.GetByIdAsync(manufacturerId);

    /// <summary>
    /// Unless showHidden is set, nopCommerce drops mappings to unpublished or deleted manufacturers
    /// and to those hidden by ACL or store; this stub returns every mapping of the product.
    /// </summary>
    public virtual async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId) =>
        await productManufacturerRepository.Table.Where(pm => pm.ProductId == productId).OrderBy(pm => pm.DisplayOrder).ThenBy(pm => pm.Id).ToListAsync();
}

public interface IProductAttributeService
{
    Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
    Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId);
    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
    Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId);
}

public class ProductAttributeService(IRepository<ProductAttribute> attributeRepository, IRepository<ProductAttributeMapping> mappingRepository,
    IRepository<ProductAttributeCombination> combinationRepository, IRepository<ProductAttributeCombinationPicture> combinationPictureRepository,
    IRepository<Product> productRepository) : IProductAttributeService
{
    public virtual Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => attributeRepository.GetByIdAsync(productAttributeId);

    public virtual Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId) =>
        mappingRepository.GetByIdAsync(productAttributeMappingId);

    public virtual async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
        productId <= 0 ? [] : await combinationRepository.Table.Where(c => c.ProductId == productId).OrderBy(c => c.Id).ToListAsync();

    public virtual Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
        combinationRepository.GetByIdAsync(productAttributeCombinationId);

    /// <summary>The combination with this SKU whose product is not deleted.</summary>
    public virtual async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return null;

        sku = sku.Trim();
        return await (from c in combinationRepository.Table
                      join p in productRepository.Table on c.ProductId equals p.Id
                      where c.Sku == sku && !p.Deleted
                      orderby c.Id
                      select c).FirstOrDefaultAsync();
    }

    public virtual async Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId) =>
        await combinationPictureRepository.Table.Where(p => p.ProductAttributeCombinationId == combinationId).OrderBy(p => p.Id).ToListAsync();
}

/// <summary>
/// Reads attribute XML of the form
/// &lt;Attributes&gt;&lt;ProductAttribute ID="mappingId"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;valueId&lt;/Value&gt;&lt;/ProductAttributeValue&gt;&lt;/ProductAttribute&gt;&lt;/Attributes&gt;.
/// </summary>
public interface IProductAttributeParser
{
    Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml);
}

public class ProductAttributeParser(IRepository<ProductAttributeValue> valueRepository) : IProductAttributeParser
{
    /// <summary>The selected values (of their own mapping) in document order; text values and unknown ids are skipped.</summary>
    public virtual async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml)
    {
        var values = new List<ProductAttributeValue>();
        if (string.IsNullOrWhiteSpace(attributesXml))
            return values;

        foreach (var attribute in XElement.Parse(attributesXml).Elements("ProductAttribute"))
        {
            if (!int.TryParse((string)attribute.Attribute("ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var mappingId))
                continue;

            foreach (var element in attribute.Elements("ProductAttributeValue").Elements("Value"))
            {
                if (!int.TryParse(element.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueId))
                    continue;

                var value = await valueRepository.GetByIdAsync(valueId);
                if (value?.ProductAttributeMappingId == mappingId)
                    values.Add(value);
            }
        }

        return values;
    }
}

public interface IProductAttributeFormatter
{
    Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
        bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true,
        bool allowHyperlinks = true);
}

public class ProductAttributeFormatter(IProductAttributeParser productAttributeParser, IProductAttributeService productAttributeService) : IProductAttributeFormatter
{
    /// <summary>"Attribute: Value [+adjustment]" per selected value, joined by the separator (the stand-in has no gift card attributes or links).</summary>
    public virtual async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store,
        string separator = "<br />", bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true,
        bool renderGiftCardAttributes = true, bool allowHyperlinks = true)
    {
        if (!renderProductAttributes)
            return string.Empty;

        var lines = new List<string>();
        foreach (var value in await productAttributeParser.ParseProductAttributeValuesAsync(attributesXml))
        {
            var mapping = await productAttributeService.GetProductAttributeMappingByIdAsync(value.ProductAttributeMappingId);
            var attribute = mapping == null ? null : await productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);
            if (attribute == null)
                continue;

            var line = $"{attribute.Name}: {value.Name}";
            // nopCommerce localizes the names and converts the adjustment to the working currency
            // with tax; this stub prints the stored amount with invariant formatting.
            if (renderPrices && value.PriceAdjustment != decimal.Zero)
                line += value.PriceAdjustmentUsePercentage
                    ? $" [{value.PriceAdjustment.ToString("+0.##;-0.##", CultureInfo.InvariantCulture)}%]"
                    : $" [{value.PriceAdjustment.ToString("+0.00;-0.00", CultureInfo.InvariantCulture)}]";

            lines.Add(htmlEncode ? WebUtility.HtmlEncode(line) : line);
        }

        return string.Join(separator, lines);
    }
}
