// Stand-in for nopCommerce's installation data (nopCommerce is not available here): a small store seeded on the first start.
using MelveVo.Plugin.Marketplace.Cdon;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;

namespace Nop.Web;

public static class SampleData
{
    private static async Task<T> AddAsync<T>(IServiceProvider services, T entity) where T : BaseEntity
    {
        // Passing false as publishEvent means no entity-inserted event consumers run while
        // seeding.
        await services.GetRequiredService<IRepository<T>>().InsertAsync(entity, false);
        return entity;
    }

    public static async Task SeedAsync(IServiceProvider services, string storeUrl)
    {
        var now = DateTime.UtcNow;
        await AddAsync(services, new Store { Name = "Example store", Url = storeUrl, DisplayOrder = 1 });
        var language = await AddAsync(services, new Language { Name = "English", LanguageCulture = "en-US", Published = true, DisplayOrder = 1 });
        await AddAsync(services, new LocaleStringResource { LanguageId = language.Id, ResourceName = "Admin.Common.All", ResourceValue = "All" });
        await AddAsync(services, new LocaleStringResource { LanguageId = language.Id, ResourceName = "Admin.Catalog.Products.List.SearchProductName", ResourceValue = "Product name" });
        await AddAsync(services, new LocaleStringResource { LanguageId = language.Id, ResourceName = "Admin.Catalog.Products.List.SearchCategory", ResourceValue = "Category" });

        var primary = await AddAsync(services, new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1, Published = true, DisplayOrder = 1 });
        var displayOrder = 2;
        foreach (var market in CdonDefaults.Markets)
        {
            if (!services.GetRequiredService<IRepository<Currency>>().Table.Any(currency => currency.CurrencyCode == market.CurrencyCode))
                await AddAsync(services, new Currency { Name = market.CountryName, CurrencyCode = market.CurrencyCode, Rate = 10m + displayOrder, Published = true, DisplayOrder = displayOrder });
            await AddAsync(services, new Country { Name = market.CountryName, TwoLetterIsoCode = market.CountryCode, Published = true });
            displayOrder++;
        }
        await services.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = primary.Id });

        var registered = await AddAsync(services, new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName, Active = true, IsSystemRole = true });
        await AddAsync(services, new CustomerRole { Name = "Guests", SystemName = NopCustomerDefaults.GuestsRoleName, Active = true, IsSystemRole = true });
        var admin = await AddAsync(services, new Customer { CustomerGuid = Guid.NewGuid(), Username = "admin", Email = "admin@example.com", Active = true, RegisteredInStoreId = 1, CreatedOnUtc = now, LastActivityDateUtc = now });
        await AddAsync(services, new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = registered.Id });

        var tax = await AddAsync(services, new TaxCategory { Name = "Standard", DisplayOrder = 1 });
        var books = await AddAsync(services, new Category { Name = "Books", Published = true, DisplayOrder = 1 });
        var electronics = await AddAsync(services, new Category { Name = "Electronics", Published = true, DisplayOrder = 2 });
        var headphones = await AddAsync(services, new Category { Name = "Headphones", ParentCategoryId = electronics.Id, Published = true, DisplayOrder = 1 });
        var clothing = await AddAsync(services, new Category { Name = "Clothing", Published = true, DisplayOrder = 3 });

        async Task<Product> ProductAsync(string name, string sku, string gtin, decimal price, int stock, Category category, string description,
            ManageInventoryMethod inventory = ManageInventoryMethod.ManageStock)
        {
            var product = await AddAsync(services, new Product
            {
                ProductType = ProductType.SimpleProduct, VisibleIndividually = true, Published = true, IsShipEnabled = true,
                Name = name, Sku = sku, Gtin = gtin, ManufacturerPartNumber = sku + "-MPN", Price = price, ProductCost = price / 2, Weight = 0.5m,
                ShortDescription = description, FullDescription = $"<p>{description}</p><p>{name} from the example store, sold on CDON.</p>",
                TaxCategoryId = tax.Id, ManageInventoryMethod = inventory, StockQuantity = stock, OrderMinimumQuantity = 1, OrderMaximumQuantity = 10000,
                CreatedOnUtc = now, UpdatedOnUtc = now
            });
            await AddAsync(services, new ProductCategory { ProductId = product.Id, CategoryId = category.Id, DisplayOrder = 1 });
            // Only a MIME type and SEO file name are stored; no PictureBinary row with image bytes
            // is added.
            var picture = await AddAsync(services, new Picture { MimeType = "image/svg+xml", SeoFilename = sku.ToLowerInvariant() });
            await AddAsync(services, new ProductPicture { ProductId = product.Id, PictureId = picture.Id, DisplayOrder = 1 });
            return product;
        }

        await ProductAsync("The Art of Cooking", "BOOK-001", "9780306406157", 24.90m, 40, books, "A cookbook with two hundred everyday recipes.");
        await ProductAsync("Garden Birds Guide", "BOOK-002", "9781861972712", 18.50m, 12, books, "A field guide to the birds of northern gardens.");
        await ProductAsync("Wireless Headphones X1", "HP-X1", "4006381333931", 89.00m, 25, headphones, "Over-ear wireless headphones with noise cancelling.");
        var shirt = await ProductAsync("Organic T-shirt", "TS-ORG", "5901234123457", 19.90m, 0, clothing, "A soft T-shirt of organic cotton.",
            ManageInventoryMethod.ManageStockByAttributes);

        var size = await AddAsync(services, new ProductAttribute { Name = "Size" });
        var mapping = await AddAsync(services, new ProductAttributeMapping { ProductId = shirt.Id, ProductAttributeId = size.Id });
        foreach (var (value, gtin, stock) in new[] { ("S", "5901234123464", 8), ("M", "5901234123471", 15), ("L", "5901234123488", 5) })
        {
            var attributeValue = await AddAsync(services, new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = value });
            // The attribute XML points at the Size mapping and the value id, the form nopCommerce
            // parses to match a combination. S, M and L hold 8, 15 and 5 in stock, while the
            // shirt's own stock stays 0 because it manages stock by attributes.
            await AddAsync(services, new ProductAttributeCombination
            {
                ProductId = shirt.Id, Sku = $"TS-ORG-{value}", Gtin = gtin, StockQuantity = stock,
                AttributesXml = $"<Attributes><ProductAttribute ID=\"{mapping.Id}\"><ProductAttributeValue><Value>{attributeValue.Id}</Value></ProductAttributeValue></ProductAttribute></Attributes>"
            });
        }
    }

    /// <summary>A CDON account and two orders as an earlier order import left them (imports need a licence, which can't be had here).</summary>
    public static async Task SeedImportedOrdersAsync(IServiceProvider services)
    {
        var now = DateTime.UtcNow;
        var market = CdonDefaults.Markets[0];
        var account = await AddAsync(services, new CdonAccount
        {
            Name = "Example CDON account", Active = true, StoreId = 1, MerchantId = "example-merchant", ApiToken = "example-token", UseSandbox = true,
            ArticleMode = ArticleMode.Manual, SellInSweden = true, ShippingTimeMin = CdonDefaults.DefaultShippingTimeMin, ShippingTimeMax = CdonDefaults.DefaultShippingTimeMax,
            ShippedFrom = CdonDefaults.ShippedFromEu, UploadPrices = true, UploadStock = true, MaxStock = CdonDefaults.MaxStock,
            ImportOrders = true, AcceptOrders = true, CancelOnCdon = true, UploadShipments = true, CreatedOnUtc = now, UpdatedOnUtc = now
        });
        var product = services.GetRequiredService<IRepository<Product>>().Table.First(p => p.Sku == "HP-X1");
        foreach (var number in new[] { 1, 2 })
        {
            var order = await AddAsync(services, new Order
            {
                OrderGuid = Guid.NewGuid(), CustomOrderNumber = $"CDON-{number}", StoreId = 1, CustomerId = 1, OrderStatus = OrderStatus.Processing,
                ShippingStatus = ShippingStatus.NotYetShipped, CustomerCurrencyCode = market.CurrencyCode, CurrencyRate = 1, OrderTotal = product.Price,
                OrderSubtotalInclTax = product.Price, ShippingMethod = $"{CdonDefaults.ShippingMethodPrefix} {market.Code}", CreatedOnUtc = now
            });
            var item = await AddAsync(services, new OrderItem { OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = product.Id, Quantity = 1, PriceInclTax = product.Price, UnitPriceInclTax = product.Price });
            // Orders get custom numbers CDON-1 and CDON-2 and CDON customer order ids 7001 and
            // 7002. Each holds one headphone at its catalogue price in the first market's
            // currency, with a fulfilment deadline three days after seeding.
            await AddAsync(services, new CdonOrder
            {
                AccountId = account.Id, StoreId = 1, CdonOrderId = Guid.NewGuid().ToString(), CustomerOrderId = $"{7000 + number}", OrderId = order.Id,
                OrderItemId = item.Id, ArticleSku = product.Sku, Title = product.Name, Quantity = 1, Market = market.Code, CurrencyCode = market.CurrencyCode,
                Amount = product.Price, CdonState = CdonDefaults.OrderStateCreated, ImportStatus = CdonOrderImportStatus.Imported,
                ShipmentStatus = CdonShipmentStatus.WaitingForShipment, OrderPlacedUtc = now, FulfillmentDeadlineUtc = now.AddDays(3), CreatedOnUtc = now, UpdatedOnUtc = now
            });
        }
    }
}
