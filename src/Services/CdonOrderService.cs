using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

/// <summary>
/// CDON order records service
/// </summary>
public class CdonOrderService
{
    #region Fields

    protected readonly IRepository<CdonOrder> _orderRepository;

    #endregion

    #region Ctor

    public CdonOrderService(IRepository<CdonOrder> orderRepository)
    {
        _orderRepository = orderRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets CDON order records by identifiers
    /// </summary>
    /// <param name="recordIds">Record identifiers</param>
    /// <returns>The records</returns>
    public virtual async Task<IList<CdonOrder>> GetByIdsAsync(IList<int> recordIds)
    {
        var ids = recordIds?.Distinct().ToList() ?? new List<int>();
        if (!ids.Any())
            return new List<CdonOrder>();

        return await _orderRepository.Table.Where(record => ids.Contains(record.Id)).OrderBy(record => record.Id).ToListAsync();
    }

    /// <summary>
    /// Gets the CDON order record of a store order
    /// </summary>
    /// <param name="orderId">Store order identifier</param>
    /// <returns>The record</returns>
    public virtual async Task<CdonOrder> GetByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return null;

        return await _orderRepository.Table.Where(record => record.OrderId == orderId).OrderBy(record => record.Id).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets a CDON order record by CDON order ID
    /// </summary>
    /// <param name="cdonOrderId">CDON order ID</param>
    /// <returns>The record</returns>
    public virtual async Task<CdonOrder> GetByCdonOrderIdAsync(string cdonOrderId)
    {
        cdonOrderId = cdonOrderId?.Trim();
        if (string.IsNullOrEmpty(cdonOrderId))
            return null;

        return await _orderRepository.Table.Where(record => record.CdonOrderId == cdonOrderId).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets CDON order records by CDON order IDs
    /// </summary>
    /// <param name="cdonOrderIds">CDON order IDs</param>
    /// <returns>The records by CDON order ID</returns>
    public virtual async Task<IDictionary<string, CdonOrder>> GetByCdonOrderIdsAsync(IList<string> cdonOrderIds)
    {
        var ids = cdonOrderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct().ToList();
        var records = ids.Any()
            ? await _orderRepository.Table.Where(record => ids.Contains(record.CdonOrderId)).ToListAsync()
            : new List<CdonOrder>();

        return records.GroupBy(record => record.CdonOrderId).ToDictionary(group => group.Key, group => group.First());
    }

    /// <summary>
    /// Gets the other CDON order records of the same customer checkout (customer order ID)
    /// </summary>
    /// <param name="record">CDON order record</param>
    /// <returns>The records</returns>
    public virtual async Task<IList<CdonOrder>> GetSameCheckoutOrdersAsync(CdonOrder record)
    {
        if (string.IsNullOrEmpty(record?.CustomerOrderId))
            return new List<CdonOrder>();

        return await _orderRepository.Table
            .Where(item => item.AccountId == record.AccountId && item.CustomerOrderId == record.CustomerOrderId && item.Id != record.Id)
            .OrderBy(item => item.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the imported orders still to accept on CDON
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="maxAttempts">Records with this many failed accept attempts are left out</param>
    /// <param name="count">Maximum number of records</param>
    /// <returns>The records</returns>
    public virtual async Task<IList<CdonOrder>> GetOrdersToAcceptAsync(int accountId, int maxAttempts, int count)
    {
        var created = CdonDefaults.OrderStateCreated;

        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.OrderId > 0 && record.CdonState == created &&
                record.AcceptedOnUtc == null && record.AcceptAttempts < maxAttempts)
            .OrderBy(record => record.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the imported orders whose shipment is due: pending, waiting for the store shipment,
    /// or failed with the retry time come; pending and failed ones first
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="utcNow">Current time (UTC)</param>
    /// <param name="count">Maximum number of records</param>
    /// <returns>The records</returns>
    public virtual async Task<IList<CdonOrder>> GetOrdersForShipmentAsync(int accountId, DateTime utcNow, int count)
    {
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.OrderId > 0 &&
                (record.ShipmentStatusId == (int)CdonShipmentStatus.Pending ||
                    record.ShipmentStatusId == (int)CdonShipmentStatus.WaitingForShipment ||
                    record.ShipmentStatusId == (int)CdonShipmentStatus.Failed) &&
                (record.NextShipmentAttemptOnUtc == null || record.NextShipmentAttemptOnUtc <= utcNow))
            .OrderBy(record => record.ShipmentStatusId == (int)CdonShipmentStatus.WaitingForShipment ? 1 : 0)
            .ThenBy(record => record.UpdatedOnUtc)
            .ThenBy(record => record.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the imported orders in an open CDON state which the current run has not seen in the CDON order list
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="runStartUtc">Start of the current run (UTC)</param>
    /// <param name="count">Maximum number of records</param>
    /// <returns>The records, least recently updated first</returns>
    public virtual async Task<IList<CdonOrder>> GetOrdersToReconcileAsync(int accountId, DateTime runStartUtc, int count)
    {
        var openStates = CdonDefaults.OpenStates;

        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.OrderId > 0 && openStates.Contains(record.CdonState) &&
                (record.LastSeenOnUtc == null || record.LastSeenOnUtc < runStartUtc))
            .OrderBy(record => record.UpdatedOnUtc)
            .ThenBy(record => record.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the imported orders whose personal data is to delete
    /// </summary>
    /// <param name="createdBeforeUtc">Records imported before this time (UTC)</param>
    /// <param name="count">Maximum number of records</param>
    /// <returns>The records</returns>
    public virtual async Task<IList<CdonOrder>> GetOrdersForPiiCleanupAsync(DateTime createdBeforeUtc, int count)
    {
        return await _orderRepository.Table
            .Where(record => record.OrderId > 0 && record.PiiDeletedOnUtc == null && record.CreatedOnUtc < createdBeforeUtc)
            .OrderBy(record => record.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Searches CDON order records
    /// </summary>
    /// <param name="accountId">Account identifier; 0 to load all</param>
    /// <param name="importStatusId">Import status identifier; 0 to load all</param>
    /// <param name="shipmentStatusId">Shipment status identifier; 0 to load all</param>
    /// <param name="cdonOrderId">CDON order ID or customer order ID (part of)</param>
    /// <param name="orderId">Store order identifier</param>
    /// <param name="placedFromUtc">Placed from (UTC)</param>
    /// <param name="placedToUtc">Placed to (UTC)</param>
    /// <param name="notAcceptedOnly">Whether to load only the imported orders not accepted yet</param>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>The records, newest first</returns>
    public virtual async Task<IPagedList<CdonOrder>> SearchOrdersAsync(int accountId = 0, int importStatusId = 0, int shipmentStatusId = 0,
        string cdonOrderId = null, int? orderId = null, DateTime? placedFromUtc = null, DateTime? placedToUtc = null,
        bool notAcceptedOnly = false, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        IQueryable<CdonOrder> query = _orderRepository.Table;

        if (accountId > 0)
            query = query.Where(record => record.AccountId == accountId);
        if (importStatusId > 0)
            query = query.Where(record => record.ImportStatusId == importStatusId);
        if (shipmentStatusId > 0)
            query = query.Where(record => record.ShipmentStatusId == shipmentStatusId);

        cdonOrderId = cdonOrderId?.Trim();
        if (!string.IsNullOrEmpty(cdonOrderId))
            query = query.Where(record => record.CdonOrderId.Contains(cdonOrderId) || record.CustomerOrderId.Contains(cdonOrderId));

        if (orderId > 0)
            query = query.Where(record => record.OrderId == orderId.Value);
        if (placedFromUtc.HasValue)
            query = query.Where(record => record.OrderPlacedUtc >= placedFromUtc.Value);
        if (placedToUtc.HasValue)
            query = query.Where(record => record.OrderPlacedUtc <= placedToUtc.Value);
        if (notAcceptedOnly)
            query = query.Where(record => record.OrderId > 0 && record.AcceptedOnUtc == null);

        return await query.OrderByDescending(record => record.OrderPlacedUtc).ThenByDescending(record => record.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Inserts a CDON order record
    /// </summary>
    /// <param name="record">Record</param>
    public virtual async Task InsertAsync(CdonOrder record)
    {
        await _orderRepository.InsertAsync(record, false);
    }

    /// <summary>
    /// Updates a CDON order record
    /// </summary>
    /// <param name="record">Record</param>
    public virtual async Task UpdateAsync(CdonOrder record)
    {
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _orderRepository.UpdateAsync(record, false);
    }

    /// <summary>
    /// Deletes a CDON order record
    /// </summary>
    /// <param name="record">Record</param>
    public virtual async Task DeleteAsync(CdonOrder record)
    {
        await _orderRepository.DeleteAsync(record, false);
    }

    #endregion
}
