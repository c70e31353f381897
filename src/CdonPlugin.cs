/*
 * Installs and removes the CDON marketplace plugin in nopCommerce and places its two admin panels
 * as widgets. Installing saves default settings, writes the English locale resources built by
 * GetResources, and adds one schedule task per entry of ScheduleTasks, skipping any whose type
 * string is already stored. Uninstalling deletes the settings, every resource under the seven name
 * prefixes, and those same tasks. GetTaskType turns a task's system name into the type string
 * stored with the task. Install and uninstall both look tasks up by that string, so the two stay
 * in step. The widget methods send the order-details zone to the order panel and every other zone
 * to the category panel.
 */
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

    /// <summary>
    /// These services come from the constructor. The localization, schedule task and setting
    /// services do the install and uninstall work. The store service is used only at install, to
    /// supply the default store URL.
    /// </summary>
    protected readonly ILocalizationService _localizationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly IStoreService _storeService;
    /// <summary>
    /// May be null because the constructor makes it optional. GetConfigurationPageUrl then returns
    /// null instead of a path.
    /// </summary>
    protected readonly LinkGenerator _linkGenerator;

    /// <summary>
    /// Every key in GetResources starts with one of these prefixes or with
    /// CdonDefaults.ResourcePrefix. ResourceNamePrefixes lists all seven, so uninstalling deletes
    /// each resource that install added. A key placed under a new prefix must also be added to that
    /// list, or it is left behind when the plugin is removed.
    /// </summary>
    private const string AdminKeyPrefix = "Admin.MelveVo.Plugin.Marketplace.Cdon.", FieldKeyPrefix = "MelveVo.Plugin.Marketplace.Cdon.Fields.",
        PluginKeyPrefix = "Plugins.MelveVo.Cdon.", MainKeyPrefix = "MelveVo.Cdon.Main.Plugin.", ZendatraKeyPrefix = "ZENDATRA.PLUGIN.MARKETPLACE.CDON.",
        AdminPluginKeyPrefix = "Admin.Plugins.Marketplace.Cdon.";

    #endregion

    #region Ctor

    /// <summary>
    /// The last parameter defaults to null, so the plugin can be constructed without a
    /// LinkGenerator. The other services are stored exactly as given.
    /// </summary>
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
        // ScheduleTasks builds a new array on each access. FirstOrDefault over an array of value
        // tuples returns the default tuple when no name matches. That tuple's Type is null, so an
        // unknown name gives null here instead of throwing.
        var type = ScheduleTasks.FirstOrDefault(task => task.Name == taskSystemName).Type;

        // Produces the type's full name, a comma and a space, then the short name of the assembly
        // that holds the task class. Install stores this string on the task and uninstall searches
        // by it. Any change to this format must keep both sides building the same string, or tasks
        // added earlier are no longer found.
        return type == null ? null : $"{type.FullName}, {type.Assembly.GetName().Name}";
    }

    /// <summary>
    /// The name prefixes of the plugin's locale resources
    /// </summary>
    protected static string[] ResourceNamePrefixes => [CdonDefaults.ResourcePrefix, AdminKeyPrefix, FieldKeyPrefix, PluginKeyPrefix, MainKeyPrefix, ZendatraKeyPrefix, AdminPluginKeyPrefix];

    /// <summary>
    /// Gets the locale resources of the plugin
    /// </summary>
    protected static Dictionary<string, string> GetResources()
    {
        // Keys under CdonDefaults.ResourcePrefix hold the admin menu texts. The remaining groups
        // below use this class's prefix constants.
        var resourcePrefix = CdonDefaults.ResourcePrefix;
        // Appended to each run-result message. The caller fills {0} to {3} with the processed,
        // succeeded, failed and skipped counts. For example, 10, 8, 1 and 1 give "The task has
        // run. Processed: 10, succeeded: 8, failed: 1, skipped: 1."
        const string runSummary = " Processed: {0}, succeeded: {1}, failed: {2}, skipped: {3}.";

        // Built with index assignments, so a repeated key keeps its last value instead of throwing
        // as Add would. Keys with the same ending but different prefixes, such as the two
        // Common.All entries, are separate resources. The validator and view messages must use the
        // full prefixed name to find them.
        return new()
        {
            [resourcePrefix + "Admin.Menu"] = "CDON marketplace",
            [resourcePrefix + "Left.Menu.Accounts"] = "Accounts",
            [resourcePrefix + "Left.Menu.Articles"] = "CDON articles",
            [resourcePrefix + "Left.Menu.CategoryMappings"] = "Category mappings",
            [resourcePrefix + "Left.Menu.Configurations"] = "Configuration",
            [resourcePrefix + "Left.Menu.Logs"] = "Log",
            [resourcePrefix + "Left.Menu.Orders"] = "CDON orders",

            [AdminKeyPrefix + "Account.Fields.AcceptOrders"] = "Accept orders",
            [AdminKeyPrefix + "Account.Fields.Active"] = "Active",
            [AdminKeyPrefix + "Account.Fields.ApiToken"] = "API token",
            [AdminKeyPrefix + "Account.Fields.ArticleMode"] = "Article mode",
            [AdminKeyPrefix + "Account.Fields.CancelOnCdon"] = "Cancel on CDON",
            [AdminKeyPrefix + "Account.Fields.CarrierMapping"] = "Carrier mapping",
            [AdminKeyPrefix + "Account.Fields.ConnectionInfo"] = "Connection",
            [AdminKeyPrefix + "Account.Fields.DefaultCarrierName"] = "Default carrier",
            [AdminKeyPrefix + "Account.Fields.DefaultCategoryId"] = "Default CDON category",
            [AdminKeyPrefix + "Account.Fields.DefaultStock"] = "Default stock",
            [AdminKeyPrefix + "Account.Fields.DisplayOrder"] = "Display order",
            [AdminKeyPrefix + "Account.Fields.ImportOrders"] = "Import orders",
            [AdminKeyPrefix + "Account.Fields.ImportOrdersFrom"] = "Import orders from",
            [AdminKeyPrefix + "Account.Fields.LastOrdersSync"] = "Last order import",
            [AdminKeyPrefix + "Account.Fields.MaxStock"] = "Maximum stock",
            [AdminKeyPrefix + "Account.Fields.MerchantId"] = "Merchant ID",
            [AdminKeyPrefix + "Account.Fields.Name"] = "Name",
            [AdminKeyPrefix + "Account.Fields.PriceMarkupPercent"] = "Price markup (%)",
            [AdminKeyPrefix + "Account.Fields.ProductKey"] = "Product key",
            [AdminKeyPrefix + "Account.Fields.ReferencePrefix"] = "Reference prefix",
            [AdminKeyPrefix + "Account.Fields.SellInDenmark"] = "Sell in Denmark",
            [AdminKeyPrefix + "Account.Fields.SellInFinland"] = "Sell in Finland",
            [AdminKeyPrefix + "Account.Fields.SellInNorway"] = "Sell in Norway",
            [AdminKeyPrefix + "Account.Fields.SellInSweden"] = "Sell in Sweden",
            [AdminKeyPrefix + "Account.Fields.ShippedFrom"] = "Shipped from",
            [AdminKeyPrefix + "Account.Fields.ShippingConfigurationIds"] = "Shipping configuration IDs",
            [AdminKeyPrefix + "Account.Fields.ShippingTimeMax"] = "Shipping time max (days)",
            [AdminKeyPrefix + "Account.Fields.ShippingTimeMin"] = "Shipping time min (days)",
            [AdminKeyPrefix + "Account.Fields.StockReserve"] = "Stock reserve",
            [AdminKeyPrefix + "Account.Fields.StoreId"] = "Store",
            [AdminKeyPrefix + "Account.Fields.UnknownProductBehaviour"] = "Unknown products",
            [AdminKeyPrefix + "Account.Fields.UploadPrices"] = "Upload prices",
            [AdminKeyPrefix + "Account.Fields.UploadShipments"] = "Upload shipments",
            [AdminKeyPrefix + "Account.Fields.UploadStock"] = "Upload stock",
            [AdminKeyPrefix + "Account.Fields.UseSandbox"] = "Use sandbox",
            [AdminKeyPrefix + "Account.Fields.VatRateMapping"] = "VAT rate mapping",
            [AdminKeyPrefix + "Account.Fields.VirtualCustomerEmail"] = "Customer email for imported orders",
            [AdminKeyPrefix + "Account.Fields.WaitForTrackingNumber"] = "Wait for tracking number",
            [AdminKeyPrefix + "Account.AddNew"] = "Add a new account",
            [AdminKeyPrefix + "Account.ArticleCounts"] = "Articles by status",
            [AdminKeyPrefix + "Account.Articles"] = "Articles",
            [AdminKeyPrefix + "Account.BackToList"] = "back to account list",
            [AdminKeyPrefix + "Account.Connection"] = "Connection",
            [AdminKeyPrefix + "Account.Edit"] = "Edit account",
            [AdminKeyPrefix + "Account.General"] = "General",
            [AdminKeyPrefix + "Account.List"] = "CDON accounts",
            [AdminKeyPrefix + "Account.Markets"] = "Markets",
            [AdminKeyPrefix + "Account.Orders"] = "Orders",
            [AdminKeyPrefix + "Account.SaveAndTest"] = "Save and test connection",
            [AdminKeyPrefix + "AddProduct.Save"] = "Add selected",
            [AdminKeyPrefix + "AddProduct.Gtin"] = "GTIN",
            [AdminKeyPrefix + "AddProduct.Listed"] = "On CDON",
            [AdminKeyPrefix + "AddProduct.Product"] = "Product",
            [AdminKeyPrefix + "AddProduct.Published"] = "Published",
            [AdminKeyPrefix + "AddProduct.Sku"] = "SKU",

            [AdminKeyPrefix + "Article.Actions"] = "Actions",
            [AdminKeyPrefix + "Article.AddProduct"] = "Add to CDON",
            [AdminKeyPrefix + "Article.AddProducts"] = "Add products",
            [AdminKeyPrefix + "Article.ArticleId"] = "CDON article ID",
            [AdminKeyPrefix + "Article.CdonCategoryId"] = "CDON category",
            [AdminKeyPrefix + "Article.CdonStatus"] = "CDON status",
            [AdminKeyPrefix + "Article.LastError"] = "Last error",
            [AdminKeyPrefix + "Article.LinkExisting"] = "Link existing CDON articles",
            [AdminKeyPrefix + "Article.List"] = "CDON articles",
            [AdminKeyPrefix + "Article.ParentSku"] = "Parent SKU",
            [AdminKeyPrefix + "Article.Prices"] = "Prices",
            [AdminKeyPrefix + "Article.Product"] = "Product",
            [AdminKeyPrefix + "Article.ProductId"] = "Product ID",
            [AdminKeyPrefix + "Article.Refresh"] = "Refresh status",
            [AdminKeyPrefix + "Article.RefreshSelected"] = "Refresh status (selected)",
            [AdminKeyPrefix + "Article.Remove"] = "Remove from CDON",
            [AdminKeyPrefix + "Article.RemoveSelected"] = "Remove from CDON (selected)",
            [AdminKeyPrefix + "Article.RetryFailed"] = "Retry failed",
            [AdminKeyPrefix + "Article.Search.Account"] = "Account",
            [AdminKeyPrefix + "Article.Search.Category"] = "Category",
            [AdminKeyPrefix + "Article.Search.SearchText"] = "SKU, GTIN or name",
            [AdminKeyPrefix + "Article.Search.Status"] = "Status",
            [AdminKeyPrefix + "Article.Sku"] = "SKU",
            [AdminKeyPrefix + "Article.Status"] = "Status",
            [AdminKeyPrefix + "Article.Stock"] = "Stock",
            [AdminKeyPrefix + "Article.Sync"] = "Sync price and stock",
            [AdminKeyPrefix + "Article.SyncSelected"] = "Sync price and stock (selected)",
            [AdminKeyPrefix + "Article.TestOrderSelected"] = "Create sandbox test orders (selected)",
            [AdminKeyPrefix + "Article.UpdatedOn"] = "Updated on",
            [AdminKeyPrefix + "Article.Upload"] = "Upload",
            [AdminKeyPrefix + "Article.UploadSelected"] = "Upload (selected)",

            [AdminKeyPrefix + "CategoryMap.Account"] = "Account",
            [AdminKeyPrefix + "CategoryMap.Actions"] = "Actions",
            [AdminKeyPrefix + "CategoryMap.Category"] = "Category",
            [AdminKeyPrefix + "CategoryMap.CdonCategory"] = "CDON category",
            [AdminKeyPrefix + "CategoryMap.InheritedCategory"] = "Inherited CDON category",
            [AdminKeyPrefix + "CategoryMap.List"] = "Category mappings",
            [AdminKeyPrefix + "CategoryMap.PickRow"] = "Pick",
            [AdminKeyPrefix + "CategoryMap.RefreshTree"] = "Refresh CDON categories",
            [AdminKeyPrefix + "CategoryMap.Search.Account"] = "Account",
            [AdminKeyPrefix + "CategoryMap.Search.CategoryName"] = "Category name",
            [AdminKeyPrefix + "CategoryMap.Search.MappedOnly"] = "Mapped only",
            [AdminKeyPrefix + "CategoryMap.SearchCdon"] = "Search CDON categories",
            [AdminKeyPrefix + "CategoryPanel.Title"] = "CDON",

            [AdminKeyPrefix + "Common.All"] = "All",
            [AdminKeyPrefix + "Common.AreYouSure"] = "Are you sure?",
            [AdminKeyPrefix + "Common.Delete"] = "Delete",
            [AdminKeyPrefix + "Common.Edit"] = "Edit",
            [AdminKeyPrefix + "Common.Save"] = "Save",
            [AdminKeyPrefix + "Common.SaveContinue"] = "Save and continue",
            [AdminKeyPrefix + "Common.Search"] = "Search",

            [AdminKeyPrefix + "Configuration.Accounts"] = "Accounts",
            [AdminKeyPrefix + "Configuration.CacheCleared"] = "The CDON cache has been cleared.",
            [AdminKeyPrefix + "Configuration.ClearCache"] = "Clear cache",
            [AdminKeyPrefix + "Configuration.General"] = "General",
            [AdminKeyPrefix + "Configuration.License"] = "Licence",
            [AdminKeyPrefix + "Configuration.Saved"] = "The settings have been saved.",
            [AdminKeyPrefix + "Configuration.Task.Actions"] = "Actions",
            [AdminKeyPrefix + "Configuration.Task.Enabled"] = "Enabled",
            [AdminKeyPrefix + "Configuration.Task.Interval"] = "Every (minutes)",
            [AdminKeyPrefix + "Configuration.Task.LastStart"] = "Last start",
            [AdminKeyPrefix + "Configuration.Task.LastSuccess"] = "Last success",
            [AdminKeyPrefix + "Configuration.Task.Name"] = "Task",
            [AdminKeyPrefix + "Configuration.Task.Done"] = "The task has run." + runSummary,
            [AdminKeyPrefix + "Configuration.Task.RunNow"] = "Run now",
            [AdminKeyPrefix + "Configuration.Tasks"] = "Schedule tasks",
            [AdminKeyPrefix + "Configuration.Title"] = "CDON marketplace",

            [AdminKeyPrefix + "Fields.ArticlesPerRun"] = "Articles per run",
            [AdminKeyPrefix + "Fields.ArticlesPerRun.Range"] = "Articles per run must be greater than zero.",
            [AdminKeyPrefix + "Fields.LogRetentionDays.Range"] = "The log retention cannot be negative.",
            [AdminKeyPrefix + "Fields.MaxAttempts.Range"] = "Maximum attempts must be greater than zero.",
            [AdminKeyPrefix + "Fields.PiiRetentionDays.Range"] = "The personal data retention cannot be negative.",
            [AdminKeyPrefix + "Fields.PriceStockPerRun.Range"] = "Price and stock updates per run must be greater than zero.",
            [AdminKeyPrefix + "Fields.LogMode"] = "Log mode",
            [AdminKeyPrefix + "Fields.LogRetentionDays"] = "Log retention (days)",
            [AdminKeyPrefix + "Fields.MaxAttempts"] = "Maximum attempts",
            [AdminKeyPrefix + "Fields.PiiRetentionDays"] = "Personal data retention (days)",
            [AdminKeyPrefix + "Fields.PriceStockPerRun"] = "Price and stock updates per run",

            [AdminKeyPrefix + "Log.Account"] = "Account",
            [AdminKeyPrefix + "Log.CreatedOn"] = "Created on",
            [AdminKeyPrefix + "Log.Details"] = "Details",
            [AdminKeyPrefix + "Log.List"] = "CDON log",
            [AdminKeyPrefix + "Log.LogLevel"] = "Level",
            [AdminKeyPrefix + "Log.LogType"] = "Type",
            [AdminKeyPrefix + "Log.Message"] = "Message",
            [AdminKeyPrefix + "Log.OrderId"] = "Order ID",
            [AdminKeyPrefix + "Log.ProductId"] = "Product ID",
            [AdminKeyPrefix + "Log.Search.Account"] = "Account",
            [AdminKeyPrefix + "Log.Search.CreatedFrom"] = "Created from",
            [AdminKeyPrefix + "Log.Search.CreatedTo"] = "Created to",
            [AdminKeyPrefix + "Log.Search.LogLevel"] = "Level",
            [AdminKeyPrefix + "Log.Search.LogType"] = "Type",
            [AdminKeyPrefix + "Log.Search.OrderId"] = "Order ID",
            [AdminKeyPrefix + "Log.Search.ProductId"] = "Product ID",
            [AdminKeyPrefix + "Log.Search.SearchText"] = "Text",
            [AdminKeyPrefix + "Log.Sku"] = "SKU / reference",
            [AdminKeyPrefix + "Log.Store"] = "Store",

            [AdminKeyPrefix + "Order.AcceptDone"] = "Acceptance sent." + runSummary,
            [AdminKeyPrefix + "Order.AcceptNow"] = "Accept now",
            [AdminKeyPrefix + "Order.AcceptedOn"] = "Accepted on",
            [AdminKeyPrefix + "Order.Account"] = "Account",
            [AdminKeyPrefix + "Order.Article"] = "Article",
            [AdminKeyPrefix + "Order.CdonOrderId"] = "CDON order ID",
            [AdminKeyPrefix + "Order.CdonState"] = "CDON state",
            [AdminKeyPrefix + "Order.CustomerOrderId"] = "Customer order ID",
            [AdminKeyPrefix + "Order.Delivery"] = "Delivery",
            [AdminKeyPrefix + "Order.FulfillmentDeadline"] = "Fulfilment deadline",
            [AdminKeyPrefix + "Order.ImportStatus"] = "Import status",
            [AdminKeyPrefix + "Order.LastError"] = "Last error",
            [AdminKeyPrefix + "Order.List"] = "CDON orders",
            [AdminKeyPrefix + "Order.Market"] = "Market",
            [AdminKeyPrefix + "Order.OrderId"] = "Order",
            [AdminKeyPrefix + "Order.OrderPlaced"] = "Placed on",
            [AdminKeyPrefix + "Order.PiiDeletedOn"] = "Personal data removed on",
            [AdminKeyPrefix + "Order.RetryImport"] = "Retry import",
            [AdminKeyPrefix + "Order.RetryImportDone"] = "{0} CDON order(s) will be imported again.",
            [AdminKeyPrefix + "Order.Search.Account"] = "Account",
            [AdminKeyPrefix + "Order.Search.CdonOrderId"] = "CDON order ID",
            [AdminKeyPrefix + "Order.Search.ImportStatus"] = "Import status",
            [AdminKeyPrefix + "Order.Search.NotAcceptedOnly"] = "Not accepted only",
            [AdminKeyPrefix + "Order.Search.OrderId"] = "Order ID",
            [AdminKeyPrefix + "Order.Search.PlacedFrom"] = "Placed from",
            [AdminKeyPrefix + "Order.Search.PlacedTo"] = "Placed to",
            [AdminKeyPrefix + "Order.Search.ShipmentStatus"] = "Shipment status",
            [AdminKeyPrefix + "Order.SendShipmentNow"] = "Send shipment now",
            [AdminKeyPrefix + "Order.ShipmentDone"] = "Shipments sent." + runSummary,
            [AdminKeyPrefix + "Order.ShipmentStatus"] = "Shipment status",
            [AdminKeyPrefix + "Order.Store"] = "Store",
            [AdminKeyPrefix + "Order.TrackingSent"] = "Tracking sent",
            [AdminKeyPrefix + "OrderPanel.Logs"] = "Log entries",
            [AdminKeyPrefix + "OrderPanel.Title"] = "CDON",

            [AdminKeyPrefix + "Settings.SerialNumber"] = "Serial number",
            [AdminKeyPrefix + "Settings.StoreUrl"] = "Store URL",
            [AdminKeyPrefix + "Settings.showDebugInfo"] = "Write debug log",
            [AdminPluginKeyPrefix + "Account.Inactive"] = "(inactive)",
            [AdminPluginKeyPrefix + "SyncAlreadyRunning"] = "A sync is already running, try again later.",

            [FieldKeyPrefix + "ApiToken.Required"] = "Enter the API token.",
            [FieldKeyPrefix + "DefaultCategoryId.Wrong"] = "The default CDON category must be a category ID (digits).",
            [FieldKeyPrefix + "DefaultStock.Range"] = "The default stock is out of range.",
            [FieldKeyPrefix + "MaxStock.Range"] = "The maximum stock is out of range.",
            [FieldKeyPrefix + "MerchantId.Required"] = "Enter the merchant ID.",
            [FieldKeyPrefix + "Name.Required"] = "Enter a name.",
            [FieldKeyPrefix + "PriceMarkupPercent.Range"] = "The price markup is out of range.",
            [FieldKeyPrefix + "ReferencePrefix.Exceeded"] = "The reference prefix is too long.",
            [FieldKeyPrefix + "SellIn.Required"] = "Choose at least one market.",
            [FieldKeyPrefix + "ShippedFrom.Wrong"] = "Choose where the goods are shipped from.",
            [FieldKeyPrefix + "ShippingConfigurationIds.Wrong"] = "Shipping configuration IDs must be GUIDs.",
            [FieldKeyPrefix + "ShippingTime.Range"] = "The shipping times are out of range.",
            [FieldKeyPrefix + "StockReserve.Wrong"] = "The stock reserve cannot be negative.",
            [FieldKeyPrefix + "VatRateMapping.Wrong"] = "The VAT rate mapping is not valid.",
            [FieldKeyPrefix + "VirtualCustomerEmail.Required"] = "Enter the customer email for imported orders.",

            [PluginKeyPrefix + "Account.Deleted"] = "The account has been deleted.",
            [PluginKeyPrefix + "Account.Fields.ShippedFrom.Eu"] = "EU",
            [PluginKeyPrefix + "Account.Fields.ShippedFrom.NonEu"] = "Outside the EU",
            [PluginKeyPrefix + "Account.Fields.Store.Required"] = "Choose a store.",
            [PluginKeyPrefix + "Account.Saved"] = "The account has been added.",
            [PluginKeyPrefix + "Account.Updated"] = "The account has been updated.",
            [PluginKeyPrefix + "Connection.Failed"] = "The connection to CDON failed: {0}",
            [PluginKeyPrefix + "Connection.Success"] = "Connected to CDON ({0}) as merchant {1}. Shipping configurations: {2}",
            [PluginKeyPrefix + "Environment.Production"] = "production",
            [PluginKeyPrefix + "Environment.Sandbox"] = "sandbox",

            [MainKeyPrefix + "AccountNotFound"] = "The account was not found.",
            [MainKeyPrefix + "CategoryNotFound"] = "The category was not found.",
            [MainKeyPrefix + "CategorySaved"] = "The category mapping has been saved.",
            [MainKeyPrefix + "Default.Text"] = "Account default",
            [MainKeyPrefix + "InvalidCategoryMessage"] = "The CDON category is not valid.",
            [MainKeyPrefix + "InvalidValue"] = "The value is not valid.",
            [MainKeyPrefix + "TreeCacheCleared"] = "The CDON category tree will be loaded again.",

            [ZendatraKeyPrefix + "AddProduct.Result"] = "{0} product(s) queued for upload, {1} skipped.",
            [ZendatraKeyPrefix + "Common.All"] = "All",
            [ZendatraKeyPrefix + "Common.CategoryInvalid"] = "The CDON category is not valid.",
            [ZendatraKeyPrefix + "Common.CategorySaved"] = "The CDON category has been saved.",
            [ZendatraKeyPrefix + "Common.NoArticle"] = "The product has no CDON article.",
            [ZendatraKeyPrefix + "Operations.LinkExistingDone"] = "Linked: {0}, already linked: {1}, unknown: {2}.",
            [ZendatraKeyPrefix + "Operations.NothingSelected"] = "Nothing is selected.",
            [ZendatraKeyPrefix + "Operations.ProductAddQueued"] = "The product has been queued for upload.",
            [ZendatraKeyPrefix + "Operations.RefreshStarted"] = "Statuses refreshed." + runSummary,
            [ZendatraKeyPrefix + "Operations.RemoveStarted"] = "Articles removed." + runSummary,
            [ZendatraKeyPrefix + "Operations.RetryFailedDone"] = "{0} failed article(s) queued again.",
            [ZendatraKeyPrefix + "Operations.SyncStarted"] = "Prices and stock sent." + runSummary,
            [ZendatraKeyPrefix + "Operations.TestOrderSelected.Created"] = "Test orders created: {0}",
            [ZendatraKeyPrefix + "Operations.UploadStarted"] = "Articles uploaded." + runSummary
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
        // Returns only the admin category-details and order-details zones. These are the only
        // places the plugin's panels are requested.
        return Task.FromResult<IList<string>>([AdminWidgetZones.CategoryDetailsBlock, AdminWidgetZones.OrderDetailsBlock]);
    }

    /// <summary>
    /// Gets a type of a view component for displaying widget
    /// </summary>
    /// <param name="widgetZone">Name of the widget zone</param>
    /// <returns>View component type</returns>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // Any zone other than the order-details block gets the category panel, including a zone
        // not returned by GetWidgetZonesAsync.
        return widgetZone == AdminWidgetZones.OrderDetailsBlock ? typeof(CdonOrderPanelViewComponent) : typeof(CdonCategoryPanelViewComponent);
    }

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // Resolves the path of the configuration route with no extra route values. The result is
        // null when no LinkGenerator was supplied or when the route yields no path.
        return _linkGenerator?.GetPathByRouteValues(CdonDefaults.ConfigurationRouteName, null);
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        // These defaults satisfy ConfigurationValidator's rules. Both retention periods are at
        // least zero, and MaxAttempts, ArticlesPerRun and PriceStockPerRun are above zero.
        // StoreUrl takes the URL of the first store returned, or null when there is none.
        // Properties not set here keep their type defaults: showDebugInfo is false, SerialNumber
        // is null, and LogModeId is 0, which writes every log level. Saving replaces any stored
        // values, so reinstalling resets these settings.
        await _settingService.SaveSettingAsync(new CdonMarketplaceSettings
        {
            LogRetentionDays = 30,
            PiiRetentionDays = 90,
            MaxAttempts = 5,
            ArticlesPerRun = 1000,
            PriceStockPerRun = 5000,
            StoreUrl = (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Url
        });

        // Adds each name that is missing and overwrites each that exists. Running install again
        // therefore resets the English texts to the values in GetResources, replacing any edits
        // made in the admin area.
        await _localizationService.AddOrUpdateLocaleResourceAsync(GetResources());

        // Each period comes from CdonDefaults through ScheduleTasks. The class in the third item
        // is discarded here because GetTaskType looks it up again from the name.
        foreach (var (name, seconds, _) in ScheduleTasks)
        {
            // A task already stored with the same type string is left untouched, keeping its
            // period, enabled flag and name. Reinstalling therefore never adds a second copy of a
            // task.
            if (await _scheduleTaskService.GetTaskByTypeAsync(GetTaskType(name)) != null)
                continue;

            // New tasks start enabled. StopOnError false keeps a task running on schedule after a
            // failed run, so a single error does not switch it off. The task's Type must equal the
            // string the lookup above searched for, so both call GetTaskType.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = name,
                Seconds = seconds,
                Type = GetTaskType(name),
                Enabled = true,
                StopOnError = false
            });
        }

        // Runs only after the settings, resources and tasks have been added. If any earlier call
        // throws, this line is not reached.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Removes every stored value of CdonMarketplaceSettings, including the licence serial
        // number and store URL. A later install starts again from the defaults above.
        await _settingService.DeleteSettingAsync<CdonMarketplaceSettings>();

        // Deletes resources by name prefix rather than by the exact keys of GetResources. Any
        // resource whose name starts with one of these prefixes is removed, including ones added
        // after install under the same prefix.
        foreach (var prefix in ResourceNamePrefixes)
            await _localizationService.DeleteLocaleResourcesAsync(prefix);

        // Tasks are found by the same type string used at install, not by name. A task renamed in
        // the admin area is still removed.
        foreach (var (name, _, _) in ScheduleTasks)
        {
            var task = await _scheduleTaskService.GetTaskByTypeAsync(GetTaskType(name));
            // A task that is already gone from the database is skipped, so uninstall can run after
            // a partial install without failing here.
            if (task != null)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        // Runs last, once the plugin's settings, resources and tasks have been removed.
        await base.UninstallAsync();
    }

    #endregion
}
