using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Components;
using MelveVo.Plugin.Marketplace.Cdon.Services.Tasks;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Cdon;

/// <summary>
/// Represents the CDON marketplace plugin
/// </summary>
public class CdonPlugin : BasePlugin, IWidgetPlugin
{
    #region Fields

    protected readonly ILocalizationService _localizationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly IStoreService _storeService;
    protected readonly LinkGenerator _linkGenerator;

    private const string A = "Admin.MelveVo.Plugin.Marketplace.Cdon.", F = "MelveVo.Plugin.Marketplace.Cdon.Fields.", P = "Plugins.MelveVo.Cdon.",
        M = "MelveVo.Cdon.Main.Plugin.", Z = "ZENDATRA.PLUGIN.MARKETPLACE.CDON.", O = "Admin.Plugins.Marketplace.Cdon.";

    #endregion

    #region Ctor

    public CdonPlugin(ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IStoreService storeService,
        LinkGenerator linkGenerator = null)
    {
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _storeService = storeService;
        _linkGenerator = linkGenerator;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The plugin's schedule tasks: the name and period from <see cref="CdonDefaults"/>, the class that runs them
    /// </summary>
    public static (string Name, int Seconds, Type Type)[] ScheduleTasks =>
    [
        (CdonDefaults.UploadArticlesTask.SystemName, CdonDefaults.UploadArticlesTask.Seconds, typeof(UploadArticlesTask)),
        (CdonDefaults.ImportOrdersTask.SystemName, CdonDefaults.ImportOrdersTask.Seconds, typeof(ImportOrdersTask)),
        (CdonDefaults.SendShipmentsTask.SystemName, CdonDefaults.SendShipmentsTask.Seconds, typeof(SendShipmentsTask)),
        (CdonDefaults.SyncPriceStockTask.SystemName, CdonDefaults.SyncPriceStockTask.Seconds, typeof(SyncPriceStockTask))
    ];

    /// <summary>
    /// Gets the stored type of a schedule task
    /// </summary>
    /// <param name="taskSystemName">System name of the task (the first item of a <see cref="CdonDefaults"/> task)</param>
    /// <returns>Assembly-qualified name of the task class</returns>
    public static string GetTaskType(string taskSystemName)
    {
        var type = ScheduleTasks.FirstOrDefault(task => task.Name == taskSystemName).Type;

        return type == null ? null : $"{type.FullName}, {type.Assembly.GetName().Name}";
    }

    /// <summary>
    /// The name prefixes of the plugin's locale resources
    /// </summary>
    protected static string[] ResourceNamePrefixes => [CdonDefaults.ResourcePrefix, A, F, P, M, Z, O];

    /// <summary>
    /// Gets the locale resources of the plugin
    /// </summary>
    protected static Dictionary<string, string> GetResources()
    {
        var r = CdonDefaults.ResourcePrefix;
        const string run = " Processed: {0}, succeeded: {1}, failed: {2}, skipped: {3}.";

        return new()
        {
            [r + "Admin.Menu"] = "CDON marketplace",
            [r + "Left.Menu.Accounts"] = "Accounts",
            [r + "Left.Menu.Articles"] = "CDON articles",
            [r + "Left.Menu.CategoryMappings"] = "Category mappings",
            [r + "Left.Menu.Configurations"] = "Configuration",
            [r + "Left.Menu.Logs"] = "Log",
            [r + "Left.Menu.Orders"] = "CDON orders",

            [A + "Account.Fields.AcceptOrders"] = "Accept orders",
            [A + "Account.Fields.Active"] = "Active",
            [A + "Account.Fields.ApiToken"] = "API token",
            [A + "Account.Fields.ArticleMode"] = "Article mode",
            [A + "Account.Fields.CancelOnCdon"] = "Cancel on CDON",
            [A + "Account.Fields.CarrierMapping"] = "Carrier mapping",
            [A + "Account.Fields.ConnectionInfo"] = "Connection",
            [A + "Account.Fields.DefaultCarrierName"] = "Default carrier",
            [A + "Account.Fields.DefaultCategoryId"] = "Default CDON category",
            [A + "Account.Fields.DefaultStock"] = "Default stock",
            [A + "Account.Fields.DisplayOrder"] = "Display order",
            [A + "Account.Fields.ImportOrders"] = "Import orders",
            [A + "Account.Fields.ImportOrdersFrom"] = "Import orders from",
            [A + "Account.Fields.LastOrdersSync"] = "Last order import",
            [A + "Account.Fields.MaxStock"] = "Maximum stock",
            [A + "Account.Fields.MerchantId"] = "Merchant ID",
            [A + "Account.Fields.Name"] = "Name",
            [A + "Account.Fields.PriceMarkupPercent"] = "Price markup (%)",
            [A + "Account.Fields.ProductKey"] = "Product key",
            [A + "Account.Fields.ReferencePrefix"] = "Reference prefix",
            [A + "Account.Fields.SellInDenmark"] = "Sell in Denmark",
            [A + "Account.Fields.SellInFinland"] = "Sell in Finland",
            [A + "Account.Fields.SellInNorway"] = "Sell in Norway",
            [A + "Account.Fields.SellInSweden"] = "Sell in Sweden",
            [A + "Account.Fields.ShippedFrom"] = "Shipped from",
            [A + "Account.Fields.ShippingConfigurationIds"] = "Shipping configuration IDs",
            [A + "Account.Fields.ShippingTimeMax"] = "Shipping time max (days)",
            [A + "Account.Fields.ShippingTimeMin"] = "Shipping time min (days)",
            [A + "Account.Fields.StockReserve"] = "Stock reserve",
            [A + "Account.Fields.StoreId"] = "Store",
            [A + "Account.Fields.UnknownProductBehaviour"] = "Unknown products",
            [A + "Account.Fields.UploadPrices"] = "Upload prices",
            [A + "Account.Fields.UploadShipments"] = "Upload shipments",
            [A + "Account.Fields.UploadStock"] = "Upload stock",
            [A + "Account.Fields.UseSandbox"] = "Use sandbox",
            [A + "Account.Fields.VatRateMapping"] = "VAT rate mapping",
            [A + "Account.Fields.VirtualCustomerEmail"] = "Customer email for imported orders",
            [A + "Account.Fields.WaitForTrackingNumber"] = "Wait for tracking number",
            [A + "Account.AddNew"] = "Add a new account",
            [A + "Account.ArticleCounts"] = "Articles by status",
            [A + "Account.Articles"] = "Articles",
            [A + "Account.BackToList"] = "back to account list",
            [A + "Account.Connection"] = "Connection",
            [A + "Account.Edit"] = "Edit account",
            [A + "Account.General"] = "General",
            [A + "Account.List"] = "CDON accounts",
            [A + "Account.Markets"] = "Markets",
            [A + "Account.Orders"] = "Orders",
            [A + "Account.SaveAndTest"] = "Save and test connection",
            [A + "AddProduct.Save"] = "Add selected",
            [A + "AddProduct.Gtin"] = "GTIN",
            [A + "AddProduct.Listed"] = "On CDON",
            [A + "AddProduct.Product"] = "Product",
            [A + "AddProduct.Published"] = "Published",
            [A + "AddProduct.Sku"] = "SKU",

            [A + "Article.Actions"] = "Actions",
            [A + "Article.AddProduct"] = "Add to CDON",
            [A + "Article.AddProducts"] = "Add products",
            [A + "Article.ArticleId"] = "CDON article ID",
            [A + "Article.CdonCategoryId"] = "CDON category",
            [A + "Article.CdonStatus"] = "CDON status",
            [A + "Article.LastError"] = "Last error",
            [A + "Article.LinkExisting"] = "Link existing CDON articles",
            [A + "Article.List"] = "CDON articles",
            [A + "Article.ParentSku"] = "Parent SKU",
            [A + "Article.Prices"] = "Prices",
            [A + "Article.Product"] = "Product",
            [A + "Article.ProductId"] = "Product ID",
            [A + "Article.Refresh"] = "Refresh status",
            [A + "Article.RefreshSelected"] = "Refresh status (selected)",
            [A + "Article.Remove"] = "Remove from CDON",
            [A + "Article.RemoveSelected"] = "Remove from CDON (selected)",
            [A + "Article.RetryFailed"] = "Retry failed",
            [A + "Article.Search.Account"] = "Account",
            [A + "Article.Search.Category"] = "Category",
            [A + "Article.Search.SearchText"] = "SKU, GTIN or name",
            [A + "Article.Search.Status"] = "Status",
            [A + "Article.Sku"] = "SKU",
            [A + "Article.Status"] = "Status",
            [A + "Article.Stock"] = "Stock",
            [A + "Article.Sync"] = "Sync price and stock",
            [A + "Article.SyncSelected"] = "Sync price and stock (selected)",
            [A + "Article.TestOrderSelected"] = "Create sandbox test orders (selected)",
            [A + "Article.UpdatedOn"] = "Updated on",
            [A + "Article.Upload"] = "Upload",
            [A + "Article.UploadSelected"] = "Upload (selected)",

            [A + "CategoryMap.Account"] = "Account",
            [A + "CategoryMap.Actions"] = "Actions",
            [A + "CategoryMap.Category"] = "Category",
            [A + "CategoryMap.CdonCategory"] = "CDON category",
            [A + "CategoryMap.InheritedCategory"] = "Inherited CDON category",
            [A + "CategoryMap.List"] = "Category mappings",
            [A + "CategoryMap.PickRow"] = "Pick",
            [A + "CategoryMap.RefreshTree"] = "Refresh CDON categories",
            [A + "CategoryMap.Search.Account"] = "Account",
            [A + "CategoryMap.Search.CategoryName"] = "Category name",
            [A + "CategoryMap.Search.MappedOnly"] = "Mapped only",
            [A + "CategoryMap.SearchCdon"] = "Search CDON categories",
            [A + "CategoryPanel.Title"] = "CDON",

            [A + "Common.All"] = "All",
            [A + "Common.AreYouSure"] = "Are you sure?",
            [A + "Common.Delete"] = "Delete",
            [A + "Common.Edit"] = "Edit",
            [A + "Common.Save"] = "Save",
            [A + "Common.SaveContinue"] = "Save and continue",
            [A + "Common.Search"] = "Search",

            [A + "Configuration.Accounts"] = "Accounts",
            [A + "Configuration.CacheCleared"] = "The CDON cache has been cleared.",
            [A + "Configuration.ClearCache"] = "Clear cache",
            [A + "Configuration.General"] = "General",
            [A + "Configuration.License"] = "Licence",
            [A + "Configuration.Saved"] = "The settings have been saved.",
            [A + "Configuration.Task.Actions"] = "Actions",
            [A + "Configuration.Task.Enabled"] = "Enabled",
            [A + "Configuration.Task.Interval"] = "Every (minutes)",
            [A + "Configuration.Task.LastStart"] = "Last start",
            [A + "Configuration.Task.LastSuccess"] = "Last success",
            [A + "Configuration.Task.Name"] = "Task",
            [A + "Configuration.Task.Done"] = "The task has run." + run,
            [A + "Configuration.Task.RunNow"] = "Run now",
            [A + "Configuration.Tasks"] = "Schedule tasks",
            [A + "Configuration.Title"] = "CDON marketplace",

            [A + "Fields.ArticlesPerRun"] = "Articles per run",
            [A + "Fields.ArticlesPerRun.Range"] = "Articles per run must be greater than zero.",
            [A + "Fields.LogRetentionDays.Range"] = "The log retention cannot be negative.",
            [A + "Fields.MaxAttempts.Range"] = "Maximum attempts must be greater than zero.",
            [A + "Fields.PiiRetentionDays.Range"] = "The personal data retention cannot be negative.",
            [A + "Fields.PriceStockPerRun.Range"] = "Price and stock updates per run must be greater than zero.",
            [A + "Fields.LogMode"] = "Log mode",
            [A + "Fields.LogRetentionDays"] = "Log retention (days)",
            [A + "Fields.MaxAttempts"] = "Maximum attempts",
            [A + "Fields.PiiRetentionDays"] = "Personal data retention (days)",
            [A + "Fields.PriceStockPerRun"] = "Price and stock updates per run",

            [A + "Log.Account"] = "Account",
            [A + "Log.CreatedOn"] = "Created on",
            [A + "Log.Details"] = "Details",
            [A + "Log.List"] = "CDON log",
            [A + "Log.LogLevel"] = "Level",
            [A + "Log.LogType"] = "Type",
            [A + "Log.Message"] = "Message",
            [A + "Log.OrderId"] = "Order ID",
            [A + "Log.ProductId"] = "Product ID",
            [A + "Log.Search.Account"] = "Account",
            [A + "Log.Search.CreatedFrom"] = "Created from",
            [A + "Log.Search.CreatedTo"] = "Created to",
            [A + "Log.Search.LogLevel"] = "Level",
            [A + "Log.Search.LogType"] = "Type",
            [A + "Log.Search.OrderId"] = "Order ID",
            [A + "Log.Search.ProductId"] = "Product ID",
            [A + "Log.Search.SearchText"] = "Text",
            [A + "Log.Sku"] = "SKU / reference",
            [A + "Log.Store"] = "Store",

            [A + "Order.AcceptDone"] = "Acceptance sent." + run,
            [A + "Order.AcceptNow"] = "Accept now",
            [A + "Order.AcceptedOn"] = "Accepted on",
            [A + "Order.Account"] = "Account",
            [A + "Order.Article"] = "Article",
            [A + "Order.CdonOrderId"] = "CDON order ID",
            [A + "Order.CdonState"] = "CDON state",
            [A + "Order.CustomerOrderId"] = "Customer order ID",
            [A + "Order.Delivery"] = "Delivery",
            [A + "Order.FulfillmentDeadline"] = "Fulfilment deadline",
            [A + "Order.ImportStatus"] = "Import status",
            [A + "Order.LastError"] = "Last error",
            [A + "Order.List"] = "CDON orders",
            [A + "Order.Market"] = "Market",
            [A + "Order.OrderId"] = "Order",
            [A + "Order.OrderPlaced"] = "Placed on",
            [A + "Order.PiiDeletedOn"] = "Personal data removed on",
            [A + "Order.RetryImport"] = "Retry import",
            [A + "Order.RetryImportDone"] = "{0} CDON order(s) will be imported again.",
            [A + "Order.Search.Account"] = "Account",
            [A + "Order.Search.CdonOrderId"] = "CDON order ID",
            [A + "Order.Search.ImportStatus"] = "Import status",
            [A + "Order.Search.NotAcceptedOnly"] = "Not accepted only",
            [A + "Order.Search.OrderId"] = "Order ID",
            [A + "Order.Search.PlacedFrom"] = "Placed from",
            [A + "Order.Search.PlacedTo"] = "Placed to",
            [A + "Order.Search.ShipmentStatus"] = "Shipment status",
            [A + "Order.SendShipmentNow"] = "Send shipment now",
            [A + "Order.ShipmentDone"] = "Shipments sent." + run,
            [A + "Order.ShipmentStatus"] = "Shipment status",
            [A + "Order.Store"] = "Store",
            [A + "Order.TrackingSent"] = "Tracking sent",
            [A + "OrderPanel.Logs"] = "Log entries",
            [A + "OrderPanel.Title"] = "CDON",

            [A + "Settings.SerialNumber"] = "Serial number",
            [A + "Settings.StoreUrl"] = "Store URL",
            [A + "Settings.showDebugInfo"] = "Write debug log",
            [O + "Account.Inactive"] = "(inactive)",
            [O + "SyncAlreadyRunning"] = "A sync is already running, try again later.",

            [F + "ApiToken.Required"] = "Enter the API token.",
            [F + "DefaultCategoryId.Wrong"] = "The default CDON category must be a category ID (digits).",
            [F + "DefaultStock.Range"] = "The default stock is out of range.",
            [F + "MaxStock.Range"] = "The maximum stock is out of range.",
            [F + "MerchantId.Required"] = "Enter the merchant ID.",
            [F + "Name.Required"] = "Enter a name.",
            [F + "PriceMarkupPercent.Range"] = "The price markup is out of range.",
            [F + "ReferencePrefix.Exceeded"] = "The reference prefix is too long.",
            [F + "SellIn.Required"] = "Choose at least one market.",
            [F + "ShippedFrom.Wrong"] = "Choose where the goods are shipped from.",
            [F + "ShippingConfigurationIds.Wrong"] = "Shipping configuration IDs must be GUIDs.",
            [F + "ShippingTime.Range"] = "The shipping times are out of range.",
            [F + "StockReserve.Wrong"] = "The stock reserve cannot be negative.",
            [F + "VatRateMapping.Wrong"] = "The VAT rate mapping is not valid.",
            [F + "VirtualCustomerEmail.Required"] = "Enter the customer email for imported orders.",

            [P + "Account.Deleted"] = "The account has been deleted.",
            [P + "Account.Fields.ShippedFrom.Eu"] = "EU",
            [P + "Account.Fields.ShippedFrom.NonEu"] = "Outside the EU",
            [P + "Account.Fields.Store.Required"] = "Choose a store.",
            [P + "Account.Saved"] = "The account has been added.",
            [P + "Account.Updated"] = "The account has been updated.",
            [P + "Connection.Failed"] = "The connection to CDON failed: {0}",
            [P + "Connection.Success"] = "Connected to CDON ({0}) as merchant {1}. Shipping configurations: {2}",
            [P + "Environment.Production"] = "production",
            [P + "Environment.Sandbox"] = "sandbox",

            [M + "AccountNotFound"] = "The account was not found.",
            [M + "CategoryNotFound"] = "The category was not found.",
            [M + "CategorySaved"] = "The category mapping has been saved.",
            [M + "Default.Text"] = "Account default",
            [M + "InvalidCategoryMessage"] = "The CDON category is not valid.",
            [M + "InvalidValue"] = "The value is not valid.",
            [M + "TreeCacheCleared"] = "The CDON category tree will be loaded again.",

            [Z + "AddProduct.Result"] = "{0} product(s) queued for upload, {1} skipped.",
            [Z + "Common.All"] = "All",
            [Z + "Common.CategoryInvalid"] = "The CDON category is not valid.",
            [Z + "Common.CategorySaved"] = "The CDON category has been saved.",
            [Z + "Common.NoArticle"] = "The product has no CDON article.",
            [Z + "Operations.LinkExistingDone"] = "Linked: {0}, already linked: {1}, unknown: {2}.",
            [Z + "Operations.NothingSelected"] = "Nothing is selected.",
            [Z + "Operations.ProductAddQueued"] = "The product has been queued for upload.",
            [Z + "Operations.RefreshStarted"] = "Statuses refreshed." + run,
            [Z + "Operations.RemoveStarted"] = "Articles removed." + run,
            [Z + "Operations.RetryFailedDone"] = "{0} failed article(s) queued again.",
            [Z + "Operations.SyncStarted"] = "Prices and stock sent." + run,
            [Z + "Operations.TestOrderSelected.Created"] = "Test orders created: {0}",
            [Z + "Operations.UploadStarted"] = "Articles uploaded." + run
        };
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets widget zones where this widget should be rendered
    /// </summary>
    /// <returns>Widget zones</returns>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>([AdminWidgetZones.CategoryDetailsBlock, AdminWidgetZones.OrderDetailsBlock]);
    }

    /// <summary>
    /// Gets a type of a view component for displaying widget
    /// </summary>
    /// <param name="widgetZone">Name of the widget zone</param>
    /// <returns>View component type</returns>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        return widgetZone == AdminWidgetZones.OrderDetailsBlock ? typeof(CdonOrderPanelViewComponent) : typeof(CdonCategoryPanelViewComponent);
    }

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return _linkGenerator?.GetPathByRouteValues(CdonDefaults.ConfigurationRouteName, null);
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        await _settingService.SaveSettingAsync(new CdonMarketplaceSettings
        {
            LogRetentionDays = 30,
            PiiRetentionDays = 90,
            MaxAttempts = 5,
            ArticlesPerRun = 1000,
            PriceStockPerRun = 5000,
            StoreUrl = (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Url
        });

        await _localizationService.AddOrUpdateLocaleResourceAsync(GetResources());

        foreach (var (name, seconds, type) in ScheduleTasks)
        {
            if (await _scheduleTaskService.GetTaskByTypeAsync(GetTaskType(name)) != null)
                continue;

            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = name,
                Seconds = seconds,
                Type = GetTaskType(name),
                Enabled = true,
                StopOnError = false
            });
        }

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<CdonMarketplaceSettings>();

        foreach (var prefix in ResourceNamePrefixes)
            await _localizationService.DeleteLocaleResourcesAsync(prefix);

        foreach (var (name, _, _) in ScheduleTasks)
        {
            var task = await _scheduleTaskService.GetTaskByTypeAsync(GetTaskType(name));
            if (task != null)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        await base.UninstallAsync();
    }

    #endregion
}
