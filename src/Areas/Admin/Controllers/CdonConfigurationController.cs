/*
 * Admin page for the plugin's settings: a GET renders the form, and every button posts to the same
 * Configure action, where FormValueRequired picks save, clear-cache or one of four run-now
 * handlers by the name of the pressed button. PrepareModelAsync builds the view model from saved
 * settings, the licence service, the account list, the schedule task records and the current
 * admin's hidden-block preferences, and it also refills a posted model after failed validation.
 * The run-now handlers pass a manager call to RunTaskAsync, which turns the returned result into a
 * notification and redirects back to the page. Every action requires the ManageConfiguration
 * permission.
 */
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Controllers;

/// <summary>
/// Configuration page: plugin settings, licence block, account counts and the schedule tasks with their run-now buttons
/// </summary>
public class CdonConfigurationController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly IWorkContext _workContext;
    protected readonly CdonAccountService _accountService;
    protected readonly CdonManager _cdonManager;
    protected readonly CdonModelFactory _modelFactory;
    /// <summary>
    /// Holds a TestDataPlugin; the page reads licence status, trial end and the licence message
    /// from it.
    /// </summary>
    protected readonly TestDataPlugin _licenseService;

    protected const string ViewPath = CdonDefaults.AdminViewPath + "/CdonConfiguration/Configure.cshtml";

    #endregion

    #region Ctor

    public CdonConfigurationController(IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IWorkContext workContext,
        CdonAccountService accountService,
        CdonManager cdonManager,
        CdonModelFactory modelFactory,
        TestDataPlugin licenseService)
    {
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _workContext = workContext;
        _accountService = accountService;
        _cdonManager = cdonManager;
        _modelFactory = modelFactory;
        _licenseService = licenseService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The plugin's schedule tasks with the form name of their run-now button
    /// </summary>
    protected static (string RunButtonName, (string SystemName, string Schedule, int Seconds) Task)[] Tasks =>
    [
        ("run-upload-articles", CdonDefaults.UploadArticlesTask),
        ("run-import-orders", CdonDefaults.ImportOrdersTask),
        ("run-send-shipments", CdonDefaults.SendShipmentsTask),
        ("run-sync-price-stock", CdonDefaults.SyncPriceStockTask)
    ];

    /// <summary>
    /// Converts a stored UTC time to the admin's time zone and passes null through, so a task that
    /// never started or never succeeded shows no time.
    /// </summary>
    protected virtual async Task<DateTime?> ToUserTimeAsync(DateTime? utc) =>
        utc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc) : null;

    /// <summary>
    /// Prepares the configuration model; the posted model keeps its edited values
    /// </summary>
    /// <param name="model">Posted model, null to read the settings</param>
    /// <returns>Configuration model</returns>
    protected virtual async Task<ConfigurationModel> PrepareModelAsync(ConfigurationModel model = null)
    {
        // Loaded for a posted model too, because StoreUrl below is always taken from the settings.
        var settings = await _settingService.LoadSettingAsync<CdonMarketplaceSettings>();
        // Only a fresh GET fills the editable fields from settings; a posted model that failed
        // validation keeps what the admin entered.
        model ??= new ConfigurationModel
        {
            showDebugInfo = settings.showDebugInfo,
            SerialNumber = settings.SerialNumber,
            LogModeId = settings.LogModeId,
            LogRetentionDays = settings.LogRetentionDays,
            PiiRetentionDays = settings.PiiRetentionDays,
            MaxAttempts = settings.MaxAttempts,
            ArticlesPerRun = settings.ArticlesPerRun,
            PriceStockPerRun = settings.PriceStockPerRun
        };
        // StoreUrl is not among the fields the POST handler saves, so it is set from settings on
        // every call and a posted value is replaced.
        model.StoreUrl = settings.StoreUrl;

        // Licence values, counts, option lists and task rows are not posted back, so they are
        // recomputed for a GET and for an invalid POST alike.
        model.LicenseStatus = await _licenseService.GetLicenseStatusAsync();
        model.TrialPeriodEnd = await _licenseService.GetTrialPeriodEndAsync();
        ViewBag.LicenseMessage = await _licenseService.GetMessageAboutLicenceAsync();

        var accounts = await _accountService.GetAllAccountsAsync();
        model.AccountCount = accounts.Count;
        // Example: three accounts of which two have Active set give AccountCount 3 and
        // ActiveAccountCount 2.
        model.ActiveAccountCount = accounts.Count(account => account.Active);

        // Enum items are deduplicated by value, copied into plain SelectListItems and headed by an
        // "All" entry with value "0"; false keeps Low from being marked selected, so Low only
        // fixes the enum type.
        model.AvailableLogModes = (await CdonLogLevel.Low.ToSelectListAsync(false))
            .DistinctBy(item => item.Value)
            .Select(item => new SelectListItem(item.Text, item.Value))
            .Prepend(new SelectListItem(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Common.All"), "0"))
            .ToList();

        // Cleared first so a posted model that already carried task rows does not end up listing
        // each task twice.
        model.ScheduleTasks.Clear();
        // Each RunButtonName equals the FormValueRequired name of one run action below; renaming
        // one side without the other breaks the link between a task row and its handler.
        foreach (var (runButtonName, (systemName, _, seconds)) in Tasks)
        {
            // A missing task record is not an error: the row falls back to the system name, Exists
            // and Enabled false, and the default seconds from Tasks.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(CdonPlugin.GetTaskType(systemName));
            // IntervalMinutes uses integer division, so 3600 seconds show as 60 and 90 seconds as
            // 1.
            model.ScheduleTasks.Add(new ScheduleTaskInfoModel
            {
                Name = task?.Name ?? systemName,
                Exists = task != null,
                Enabled = task?.Enabled ?? false,
                IntervalMinutes = (task?.Seconds ?? seconds) / 60,
                LastStart = await ToUserTimeAsync(task?.LastStartUtc),
                LastSuccess = await ToUserTimeAsync(task?.LastSuccessUtc),
                RunButtonName = runButtonName
            });
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        // Collapse state of each page block is stored per admin as a generic attribute and reads
        // as false when it was never stored.
        model.HideGeneralBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, CdonDefaults.HideGeneralBlock);
        model.HideTasksBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, CdonDefaults.HideTasksBlock);
        model.HideLicenseBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, CdonDefaults.HideLicenseBlock);

        return model;
    }

    /// <summary>
    /// Runs a task now, waiting for a running one, and shows its result
    /// </summary>
    /// <param name="run">Manager call</param>
    /// <returns>Redirect to the configuration page</returns>
    protected virtual async Task<IActionResult> RunTaskAsync(Func<Task<CdonRunResult>> run)
    {
        // The manager call is awaited first, then its result is turned into a message and a
        // success flag under the given resource name.
        var (message, success) = await _modelFactory.FormatRunResultAsync(await run(), "Admin.MelveVo.Plugin.Marketplace.Cdon.Configuration.Task.Done");
        if (success)
            _notificationService.SuccessNotification(message);
        else
            _notificationService.ErrorNotification(message);

        // Redirecting instead of rendering means a browser refresh reloads the page rather than
        // posting the run again.
        return RedirectToAction(nameof(Configure));
    }

    #endregion

    #region Methods

    /// <summary>
    /// Shows the configuration page
    /// </summary>
    [CheckPermission(CdonPermissionProvider.ManageConfiguration)]
    public async Task<IActionResult> Configure()
    {
        return View(ViewPath, await PrepareModelAsync());
    }

    /// <summary>
    /// Saves the settings
    /// </summary>
    /// <param name="model">Configuration model</param>
    [HttpPost, FormValueRequired("save")]
    [CheckPermission(CdonPermissionProvider.ManageConfiguration)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // Invalid input saves nothing; the page is rendered again from the posted model.
        if (!ModelState.IsValid)
            return View(ViewPath, await PrepareModelAsync(model));

        var settings = await _settingService.LoadSettingAsync<CdonMarketplaceSettings>();
        settings.showDebugInfo = model.showDebugInfo;
        // Trimmed before saving, with a null serial number staying null.
        settings.SerialNumber = model.SerialNumber?.Trim();
        settings.LogModeId = model.LogModeId;
        settings.LogRetentionDays = model.LogRetentionDays;
        settings.PiiRetentionDays = model.PiiRetentionDays;
        settings.MaxAttempts = model.MaxAttempts;
        settings.ArticlesPerRun = model.ArticlesPerRun;
        settings.PriceStockPerRun = model.PriceStockPerRun;
        await _settingService.SaveSettingAsync(settings);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Configuration.Saved"));

        return RedirectToAction(nameof(Configure));
    }

    /// <summary>
    /// Clears the plugin's cached CDON answers
    /// </summary>
    [HttpPost, ActionName("Configure"), FormValueRequired("clear-cache")]
    [CheckPermission(CdonPermissionProvider.ManageConfiguration)]
    public async Task<IActionResult> ClearCache()
    {
        // Clears the plugin's cached answers through the manager, then reports it and reloads the
        // page.
        await _cdonManager.ClearCacheAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Cdon.Configuration.CacheCleared"));

        return RedirectToAction(nameof(Configure));
    }

    /// <summary>
    /// Runs the article upload now
    /// </summary>
    [HttpPost, ActionName("Configure"), FormValueRequired("run-upload-articles")]
    [CheckPermission(CdonPermissionProvider.ManageConfiguration)]
    public Task<IActionResult> RunUploadArticles() => RunTaskAsync(() => _cdonManager.UploadArticlesAsync(waitForRun: true));

    /// <summary>
    /// Runs the order import now
    /// </summary>
    [HttpPost, ActionName("Configure"), FormValueRequired("run-import-orders")]
    [CheckPermission(CdonPermissionProvider.ManageConfiguration)]
    public Task<IActionResult> RunImportOrders() => RunTaskAsync(() => _cdonManager.ImportOrdersAsync(waitForRun: true));

    /// <summary>
    /// Sends the pending shipments now
    /// </summary>
    [HttpPost, ActionName("Configure"), FormValueRequired("run-send-shipments")]
    [CheckPermission(CdonPermissionProvider.ManageConfiguration)]
    public Task<IActionResult> RunSendShipments() => RunTaskAsync(() => _cdonManager.SendShipmentsAsync(waitForRun: true));

    /// <summary>
    /// Runs the price and stock sync now
    /// </summary>
    [HttpPost, ActionName("Configure"), FormValueRequired("run-sync-price-stock")]
    [CheckPermission(CdonPermissionProvider.ManageConfiguration)]
    public Task<IActionResult> RunSyncPriceStock() => RunTaskAsync(() => _cdonManager.SyncPriceStockAsync(waitForRun: true));

    #endregion
}
