using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Components;
using MelveVo.Plugin.Marketplace.Cdon.Services.Tasks;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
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
    protected readonly LinkGenerator _linkGenerator;

    #endregion

    #region Ctor

    public CdonPlugin(ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        LinkGenerator linkGenerator = null)
    {
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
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
    /// Gets the locale resources of the plugin
    /// </summary>
    protected static Dictionary<string, string> GetResources()
    {
        const string a = "Admin.MelveVo.Plugin.Marketplace.Cdon.", f = "MelveVo.Plugin.Marketplace.Cdon.Fields.",
            p = "Plugins.MelveVo.Cdon.", m = "MelveVo.Cdon.Main.Plugin.", z = "ZENDATRA.PLUGIN.MARKETPLACE.CDON.";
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

            [a + "Account.Fields.AcceptOrders"] = "Accept orders",
            [a + "Account.Fields.Active"] = "Active",
            [a + "Account.Fields.ApiToken"] = "API token",
            [a + "Account.Fields.ArticleMode"] = "Article mode",
            [a + "Account.Fields.CancelOnCdon"] = "Cancel on CDON",
            [a + "Account.Fields.CarrierMapping"] = "Carrier mapping",
            [a + "Account.Fields.ConnectionInfo"] = "Connection",
            [a + "Account.Fields.DefaultCarrierName"] = "Default carrier",
            [a + "Account.Fields.DefaultCategoryId"] = "Default CDON category",
            [a + "Account.Fields.DefaultStock"] = "Default stock",
            [a + "Account.Fields.DisplayOrder"] = "Display order",
            [a + "Account.Fields.ImportOrders"] = "Import orders",
            [a + "Account.Fields.ImportOrdersFrom"] = "Import orders from",
            [a + "Account.Fields.LastOrdersSync"] = "Last order import",
            [a + "Account.Fields.MaxStock"] = "Maximum stock",
            [a + "Account.Fields.MerchantId"] = "Merchant ID",
            [a + "Account.Fields.Name"] = "Name",
            [a + "Account.Fields.PriceMarkupPercent"] = "Price markup (%)",
            [a + "Account.Fields.ProductKey"] = "Product key",
            [a + "Account.Fields.ReferencePrefix"] = "Reference prefix",
            [a + "Account.Fields.SellInDenmark"] = "Sell in Denmark",
            [a + "Account.Fields.SellInFinland"] = "Sell in Finland",
            [a + "Account.Fields.SellInNorway"] = "Sell in Norway",
            [a + "Account.Fields.SellInSweden"] = "Sell in Sweden",
            [a + "Account.Fields.ShippedFrom"] = "Shipped from",
            [a + "Account.Fields.ShippingConfigurationIds"] = "Shipping configuration IDs",
            [a + "Account.Fields.ShippingTimeMax"] = "Shipping time max (days)",
            [a + "Account.Fields.ShippingTimeMin"] = "Shipping time min (days)",
            [a + "Account.Fields.StockReserve"] = "Stock reserve",
            [a + "Account.Fields.StoreId"] = "Store",
            [a + "Account.Fields.UnknownProductBehaviour"] = "Unknown products",
            [a + "Account.Fields.UploadPrices"] = "Upload prices",
            [a + "Account.Fields.UploadShipments"] = "Upload shipments",
            [a + "Account.Fields.UploadStock"] = "Upload stock",
            [a + "Account.Fields.UseSandbox"] = "Use sandbox",
            [a + "Account.Fields.VatRateMapping"] = "VAT rate mapping",
            [a + "Account.Fields.VirtualCustomerEmail"] = "Customer email for imported orders",
            [a + "Account.Fields.WaitForTrackingNumber"] = "Wait for tracking number",
            [a + "Account.AddNew"] = "Add a new account",
            [a + "Account.ArticleCounts"] = "Articles by status",
            [a + "Account.Articles"] = "Articles",
            [a + "Account.BackToList"] = "back to account list",
            [a + "Account.Connection"] = "Connection",
            [a + "Account.Edit"] = "Edit account",
            [a + "Account.General"] = "General",
            [a + "Account.List"] = "CDON accounts",
            [a + "Account.Markets"] = "Markets",
            [a + "Account.Orders"] = "Orders",
            [a + "Account.SaveAndTest"] = "Save and test connection",
            [a + "AddProduct.Save"] = "Add selected",

            [a + "Article.AddProduct"] = "Add to CDON",
            [a + "Article.AddProducts"] = "Add products",
            [a + "Article.ArticleId"] = "CDON article ID",
            [a + "Article.CdonCategoryId"] = "CDON category",
            [a + "Article.CdonStatus"] = "CDON status",
            [a + "Article.LastError"] = "Last error",
            [a + "Article.LinkExisting"] = "Link existing CDON articles",
            [a + "Article.List"] = "CDON articles",
            [a + "Article.ParentSku"] = "Parent SKU",
            [a + "Article.Prices"] = "Prices",
            [a + "Article.Product"] = "Product",
            [a + "Article.ProductId"] = "Product ID",
            [a + "Article.Refresh"] = "Refresh status",
            [a + "Article.RefreshSelected"] = "Refresh status (selected)",
            [a + "Article.Remove"] = "Remove from CDON",
            [a + "Article.RemoveSelected"] = "Remove from CDON (selected)",
            [a + "Article.RetryFailed"] = "Retry failed",
            [a + "Article.Search.Account"] = "Account",
            [a + "Article.Search.Category"] = "Category",
            [a + "Article.Search.SearchText"] = "SKU, GTIN or name",
            [a + "Article.Search.Status"] = "Status",
            [a + "Article.Sku"] = "SKU",
            [a + "Article.Status"] = "Status",
            [a + "Article.Stock"] = "Stock",
            [a + "Article.Sync"] = "Sync price and stock",
            [a + "Article.SyncSelected"] = "Sync price and stock (selected)",
            [a + "Article.TestOrderSelected"] = "Create sandbox test orders (selected)",
            [a + "Article.UpdatedOn"] = "Updated on",
            [a + "Article.Upload"] = "Upload",
            [a + "Article.UploadSelected"] = "Upload (selected)",

            [a + "CategoryMap.Category"] = "Category",
            [a + "CategoryMap.CdonCategory"] = "CDON category",
            [a + "CategoryMap.InheritedCategory"] = "Inherited CDON category",
            [a + "CategoryMap.List"] = "Category mappings",
            [a + "CategoryMap.PickRow"] = "Pick",
            [a + "CategoryMap.RefreshTree"] = "Refresh CDON categories",
            [a + "CategoryMap.Search.Account"] = "Account",
            [a + "CategoryMap.Search.CategoryName"] = "Category name",
            [a + "CategoryMap.Search.MappedOnly"] = "Mapped only",
            [a + "CategoryMap.SearchCdon"] = "Search CDON categories",
            [a + "CategoryPanel.Title"] = "CDON",

            [a + "Common.All"] = "All",
            [a + "Common.AreYouSure"] = "Are you sure?",
            [a + "Common.Delete"] = "Delete",
            [a + "Common.Edit"] = "Edit",
            [a + "Common.Save"] = "Save",
            [a + "Common.SaveContinue"] = "Save and continue",
            [a + "Common.Search"] = "Search",

            [a + "Configuration.Accounts"] = "Accounts",
            [a + "Configuration.CacheCleared"] = "The CDON cache has been cleared.",
            [a + "Configuration.ClearCache"] = "Clear cache",
            [a + "Configuration.General"] = "General",
            [a + "Configuration.License"] = "Licence",
            [a + "Configuration.Saved"] = "The settings have been saved.",
            [a + "Configuration.Task.Done"] = "The task has run." + run,
            [a + "Configuration.Task.RunNow"] = "Run now",
            [a + "Configuration.Tasks"] = "Schedule tasks",
            [a + "Configuration.Title"] = "CDON marketplace",

            [a + "Fields.ArticlesPerRun"] = "Articles per run",
            [a + "Fields.LogMode"] = "Log mode",
            [a + "Fields.LogRetentionDays"] = "Log retention (days)",
            [a + "Fields.MaxAttempts"] = "Maximum attempts",
            [a + "Fields.PiiRetentionDays"] = "Personal data retention (days)",
            [a + "Fields.PriceStockPerRun"] = "Price and stock updates per run",

            [a + "Log.Account"] = "Account",
            [a + "Log.CreatedOn"] = "Created on",
            [a + "Log.Details"] = "Details",
            [a + "Log.List"] = "CDON log",
            [a + "Log.LogLevel"] = "Level",
            [a + "Log.LogType"] = "Type",
            [a + "Log.Message"] = "Message",
            [a + "Log.OrderId"] = "Order ID",
            [a + "Log.ProductId"] = "Product ID",
            [a + "Log.Search.Account"] = "Account",
            [a + "Log.Search.CreatedFrom"] = "Created from",
            [a + "Log.Search.CreatedTo"] = "Created to",
            [a + "Log.Search.LogLevel"] = "Level",
            [a + "Log.Search.LogType"] = "Type",
            [a + "Log.Search.OrderId"] = "Order ID",
            [a + "Log.Search.ProductId"] = "Product ID",
            [a + "Log.Search.SearchText"] = "Text",
            [a + "Log.Sku"] = "SKU / reference",
            [a + "Log.Store"] = "Store",

            [a + "Order.AcceptDone"] = "Acceptance sent." + run,
            [a + "Order.AcceptNow"] = "Accept now",
            [a + "Order.AcceptedOn"] = "Accepted on",
            [a + "Order.Account"] = "Account",
            [a + "Order.Article"] = "Article",
            [a + "Order.CdonOrderId"] = "CDON order ID",
            [a + "Order.CdonState"] = "CDON state",
            [a + "Order.CustomerOrderId"] = "Customer order ID",
            [a + "Order.Delivery"] = "Delivery",
            [a + "Order.FulfillmentDeadline"] = "Fulfilment deadline",
            [a + "Order.ImportStatus"] = "Import status",
            [a + "Order.LastError"] = "Last error",
            [a + "Order.List"] = "CDON orders",
            [a + "Order.Market"] = "Market",
            [a + "Order.OrderId"] = "Order",
            [a + "Order.OrderPlaced"] = "Placed on",
            [a + "Order.PiiDeletedOn"] = "Personal data removed on",
            [a + "Order.RetryImport"] = "Retry import",
            [a + "Order.RetryImportDone"] = "{0} CDON order(s) will be imported again.",
            [a + "Order.Search.Account"] = "Account",
            [a + "Order.Search.CdonOrderId"] = "CDON order ID",
            [a + "Order.Search.ImportStatus"] = "Import status",
            [a + "Order.Search.NotAcceptedOnly"] = "Not accepted only",
            [a + "Order.Search.OrderId"] = "Order ID",
            [a + "Order.Search.PlacedFrom"] = "Placed from",
            [a + "Order.Search.PlacedTo"] = "Placed to",
            [a + "Order.Search.ShipmentStatus"] = "Shipment status",
            [a + "Order.SendShipmentNow"] = "Send shipment now",
            [a + "Order.ShipmentDone"] = "Shipments sent." + run,
            [a + "Order.ShipmentStatus"] = "Shipment status",
            [a + "Order.Store"] = "Store",
            [a + "Order.TrackingSent"] = "Tracking sent",
            [a + "OrderPanel.Logs"] = "Log entries",
            [a + "OrderPanel.Title"] = "CDON",

            [a + "Settings.SerialNumber"] = "Serial number",
            [a + "Settings.StoreUrl"] = "Store URL",
            [a + "Settings.showDebugInfo"] = "Write debug log",
            ["Admin.Plugins.Marketplace.Cdon.Account.Inactive"] = "(inactive)",
            ["Admin.Plugins.Marketplace.Cdon.SyncAlreadyRunning"] = "A sync is already running, try again later.",

            [f + "ApiToken.Required"] = "Enter the API token.",
            [f + "DefaultCategoryId.Wrong"] = "The default CDON category must be a category ID (digits).",
            [f + "DefaultStock.Range"] = "The default stock is out of range.",
            [f + "MaxStock.Range"] = "The maximum stock is out of range.",
            [f + "MerchantId.Required"] = "Enter the merchant ID.",
            [f + "Name.Required"] = "Enter a name.",
            [f + "PriceMarkupPercent.Range"] = "The price markup is out of range.",
            [f + "ReferencePrefix.Exceeded"] = "The reference prefix is too long.",
            [f + "SellIn.Required"] = "Choose at least one market.",
            [f + "ShippedFrom.Wrong"] = "Choose where the goods are shipped from.",
            [f + "ShippingConfigurationIds.Wrong"] = "Shipping configuration IDs must be GUIDs.",
            [f + "ShippingTime.Range"] = "The shipping times are out of range.",
            [f + "StockReserve.Wrong"] = "The stock reserve cannot be negative.",
            [f + "VatRateMapping.Wrong"] = "The VAT rate mapping is not valid.",
            [f + "VirtualCustomerEmail.Required"] = "Enter the customer email for imported orders.",

            [p + "Account.Deleted"] = "The account has been deleted.",
            [p + "Account.Fields.ShippedFrom.Eu"] = "EU",
            [p + "Account.Fields.ShippedFrom.NonEu"] = "Outside the EU",
            [p + "Account.Fields.Store.Required"] = "Choose a store.",
            [p + "Account.Saved"] = "The account has been added.",
            [p + "Account.Updated"] = "The account has been updated.",
            [p + "Connection.Failed"] = "The connection to CDON failed: {0}",
            [p + "Connection.Success"] = "Connected to CDON ({0}) as merchant {1}. Shipping configurations: {2}",
            [p + "Environment.Production"] = "production",
            [p + "Environment.Sandbox"] = "sandbox",

            [m + "AccountNotFound"] = "The account was not found.",
            [m + "CategoryNotFound"] = "The category was not found.",
            [m + "CategorySaved"] = "The category mapping has been saved.",
            [m + "Default.Text"] = "Account default",
            [m + "InvalidCategoryMessage"] = "The CDON category is not valid.",
            [m + "InvalidValue"] = "The value is not valid.",
            [m + "TreeCacheCleared"] = "The CDON category tree will be loaded again.",

            [z + "AddProduct.Result"] = "{0} product(s) queued for upload, {1} skipped.",
            [z + "Common.All"] = "All",
            [z + "Common.CategoryInvalid"] = "The CDON category is not valid.",
            [z + "Common.CategorySaved"] = "The CDON category has been saved.",
            [z + "Common.NoArticle"] = "The product has no CDON article.",
            [z + "Operations.LinkExistingDone"] = "Linked: {0}, already linked: {1}, unknown: {2}.",
            [z + "Operations.NothingSelected"] = "Nothing is selected.",
            [z + "Operations.ProductAddQueued"] = "The product has been queued for upload.",
            [z + "Operations.RefreshStarted"] = "Statuses refreshed." + run,
            [z + "Operations.RemoveStarted"] = "Articles removed." + run,
            [z + "Operations.RetryFailedDone"] = "{0} failed article(s) queued again.",
            [z + "Operations.SyncStarted"] = "Prices and stock sent." + run,
            [z + "Operations.TestOrderSelected.Created"] = "Test orders created: {0}",
            [z + "Operations.UploadStarted"] = "Articles uploaded." + run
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
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    public bool HideInWidgetList => true;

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
            PriceStockPerRun = 5000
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

        foreach (var name in GetResources().Keys)
            await _localizationService.DeleteLocaleResourcesAsync(name);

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
