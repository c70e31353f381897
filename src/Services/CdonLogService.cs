using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

/// <summary>
/// CDON log service
/// </summary>
public class CdonLogService
{
    #region Fields

    protected readonly IRepository<CdonLog> _logRepository;
    protected readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public CdonLogService(IRepository<CdonLog> logRepository,
        ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Cuts a text to a maximum length
    /// </summary>
    /// <param name="value">Text</param>
    /// <param name="maxLength">Maximum length</param>
    /// <returns>The text, cut when longer</returns>
    public static string Truncate(string value, int maxLength)
    {
        return CommonHelper.EnsureMaximumLength(value, maxLength);
    }

    /// <summary>
    /// Writes a log entry when its level is at least the configured log mode
    /// </summary>
    /// <param name="account">CDON account; null for entries of no account</param>
    /// <param name="type">Log type</param>
    /// <param name="level">Log level</param>
    /// <param name="message">Message</param>
    /// <param name="details">Details</param>
    /// <param name="orderId">Store order identifier</param>
    /// <param name="productId">Product identifier</param>
    /// <param name="sku">SKU (or another reference)</param>
    /// <param name="cdonOrderId">CDON order ID; kept as the reference when there is no SKU</param>
    public virtual async Task LogAsync(CdonAccount account, CdonLogType type, CdonLogLevel level, string message,
        string details = null, int orderId = 0, int productId = 0, string sku = null, string cdonOrderId = null)
    {
        var settings = await _settingService.LoadSettingAsync<CdonMarketplaceSettings>();
        if ((int)level < settings.LogModeId)
            return;

        await _logRepository.InsertAsync(new CdonLog
        {
            AccountId = account?.Id ?? 0,
            StoreId = account?.StoreId ?? 0,
            LogType = type,
            LogLevel = level,
            OrderId = orderId,
            ProductId = productId,
            Sku = sku ?? cdonOrderId,
            Message = message,
            Details = details,
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    /// <summary>
    /// Gets the number of log entries of a store order
    /// </summary>
    /// <param name="orderId">Store order identifier</param>
    /// <returns>Number of entries</returns>
    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        return orderId > 0 ? await _logRepository.Table.Where(log => log.OrderId == orderId).CountAsync() : 0;
    }

    /// <summary>
    /// Searches log entries
    /// </summary>
    /// <param name="createdFromUtc">Created from (UTC)</param>
    /// <param name="createdToUtc">Created to (UTC)</param>
    /// <param name="accountId">Account identifier; 0 to load all</param>
    /// <param name="logTypeId">Log type identifier; 0 to load all</param>
    /// <param name="logLevelId">Log level identifier; 0 to load all</param>
    /// <param name="orderId">Store order identifier</param>
    /// <param name="productId">Product identifier</param>
    /// <param name="searchText">Text in the message, details or SKU</param>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>The log entries, newest first</returns>
    public virtual async Task<IPagedList<CdonLog>> SearchLogsAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int accountId = 0, int logTypeId = 0, int logLevelId = 0, int? orderId = null, int? productId = null, string searchText = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        IQueryable<CdonLog> query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
        if (accountId > 0)
            query = query.Where(log => log.AccountId == accountId);
        if (logTypeId > 0)
            query = query.Where(log => log.LogTypeId == logTypeId);
        if (logLevelId > 0)
            query = query.Where(log => log.LogLevelId == logLevelId);
        if (orderId > 0)
            query = query.Where(log => log.OrderId == orderId.Value);
        if (productId > 0)
            query = query.Where(log => log.ProductId == productId.Value);

        searchText = searchText?.Trim();
        if (!string.IsNullOrEmpty(searchText))
            query = query.Where(log => log.Message.Contains(searchText) || log.Details.Contains(searchText) || log.Sku.Contains(searchText));

        return await query.OrderByDescending(log => log.CreatedOnUtc).ThenByDescending(log => log.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Deletes the log entries created before a time
    /// </summary>
    /// <param name="olderThanUtc">Time (UTC)</param>
    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc)
    {
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc, false);
    }

    #endregion
}
