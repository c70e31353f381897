/*
 * Holds the settings page state in one record: editable general, retention, retry and batch
 * values, each labelled through a display-name resource key, plus licence details, account counts
 * and a list of scheduled task rows. Each task row is its own record, carrying per-task status and
 * a run button name. The page's log mode options and task rows live in list properties rather than
 * being computed here.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

/// <summary>
/// Represents the plugin configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    public ConfigurationModel()
    {
        // Both collections start empty rather than null, so code that enumerates log modes or task
        // rows works even when none were added.
        AvailableLogModes = [];
        ScheduleTasks = [];
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    public string TrialPeriodEnd { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.LogMode")]
    public int LogModeId { get; set; }
    /// <summary>
    /// SelectListItem entries for the log mode choices offered for LogModeId.
    /// </summary>
    public IList<SelectListItem> AvailableLogModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.PiiRetentionDays")]
    public int PiiRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.MaxAttempts")]
    public int MaxAttempts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.ArticlesPerRun")]
    public int ArticlesPerRun { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Fields.PriceStockPerRun")]
    public int PriceStockPerRun { get; set; }

    public int AccountCount { get; set; }

    public int ActiveAccountCount { get; set; }

    public IList<ScheduleTaskInfoModel> ScheduleTasks { get; set; }

    /// <summary>
    /// The three Hide flags are independent and default to false, so every block stays visible
    /// unless one is set.
    /// </summary>
    public bool HideGeneralBlock { get; set; }

    public bool HideTasksBlock { get; set; }

    public bool HideLicenseBlock { get; set; }

    #endregion
}

/// <summary>
/// Represents the schedule task info model
/// </summary>
public record ScheduleTaskInfoModel : BaseNopModel
{
    #region Properties

    public string Name { get; set; }

    public bool Exists { get; set; }

    public bool Enabled { get; set; }

    public int IntervalMinutes { get; set; }

    /// <summary>
    /// Nullable: null means no recorded start or success time.
    /// </summary>
    public DateTime? LastStart { get; set; }

    public DateTime? LastSuccess { get; set; }

    public string RunButtonName { get; set; }

    #endregion
}
