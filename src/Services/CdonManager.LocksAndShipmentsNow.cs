/*
 * Keeps each kind of CDON sync from running twice at once through process-wide locks. Also holds
 * small helpers for messages, SKU checks, market status and address anonymising, plus the manual
 * shipment send. SendShipmentsNowAsync checks the license, filters and caps the selected records,
 * then takes the shipment lock, waiting up to the manual-run timeout. It passes each record of an
 * active account to FulfilOrderAsync and tallies the outcomes in a CdonRunResult. The nested
 * classes carry article data, prices and stock between the steps that use them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;

namespace MelveVo.Plugin.Marketplace.Cdon.Services
{
    /// <summary>
    /// Represents implementation of the service to synchronize products, orders and statuses with CDON Marketplace
    /// </summary>
    public partial class CdonManager
    {
        #region Fields

        /// <summary>
        /// Each semaphore is static and starts with a count of one, so it admits a single holder
        /// across every CdonManager instance in the process; the callers shown release it in a
        /// finally block.
        /// </summary>
        private static readonly SemaphoreSlim _articleSyncLock = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim _orderSyncLock = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim _priceStockLock = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim _shipmentLock = new SemaphoreSlim(1, 1);

        #endregion

        #region Utilities

        /// <summary>
        /// Gets a short description of the article for messages
        /// </summary>
        /// <param name="article">Article</param>
        /// <returns>Description</returns>
        internal static string GetArticleDescription(CdonArticle article)
        {
            // For example, ProductId 12 with CombinationId 0 gives "#12", and with CombinationId 5
            // gives "#12 (combination #5)"; any id of zero or below is left out.
            return $"#{article.ProductId}{(article.CombinationId <= 0 ? string.Empty : $" (combination #{article.CombinationId})")}";
        }

        /// <summary>
        /// Validates the SKU of an article
        /// </summary>
        /// <param name="sku">SKU</param>
        /// <param name="account">Account</param>
        /// <returns>Error text; null if the SKU is valid</returns>
        private static string ValidateSku(string sku, CdonAccount account)
        {
            // A null or empty SKU is reported with the account's product key, since there is no
            // SKU text to show.
            if (string.IsNullOrEmpty(sku))
                return $"No SKU found for product key '{account.ProductKey}'";

            // A SKU of exactly MaxSkuLength characters is still valid; null tells the caller there
            // is no error.
            if (sku.Length <= CdonDefaults.MaxSkuLength)
                return null;

            return $"SKU '{sku}' exceeds the maximum length of {CdonDefaults.MaxSkuLength} characters";
        }

        /// <summary>
        /// Checks whether the market has the passed status
        /// </summary>
        /// <param name="market">Market status</param>
        /// <param name="value">Status value</param>
        /// <returns>Result</returns>
        internal static bool IsMarketStatus(MarketStatus market, string value)
        {
            // Compares case-insensitively with the invariant culture, so "Active" and "ACTIVE"
            // match, and two null values also count as equal.
            return string.Equals(market.Status, value, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Removes the personal data from the address
        /// </summary>
        /// <param name="addressId">Address identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        private async Task RemoveAddressPersonalDataAsync(int? addressId)
        {
            // A null or non-positive id skips the lookup, because the lifted comparison with a
            // null int is false.
            var address = addressId > 0 ? await _addressService.GetAddressByIdAsync(addressId.Value) : null;
            if (address == null)
                return;

            // Names and the first address line get the placeholder text while the other personal
            // lines are cleared; fields not set here, such as city, postal code and country, are
            // kept.
            address.FirstName = CdonDefaults.PiiRemovedText;
            address.LastName = CdonDefaults.PiiRemovedText;
            address.Address1 = CdonDefaults.PiiRemovedText;
            address.Address2 = null;
            address.Company = null;
            address.PhoneNumber = null;
            address.FaxNumber = null;
            await _addressService.UpdateAddressAsync(address);
        }

        #endregion

        #region Global methods

        /// <summary>
        /// Send the shipments and tracking information of specific CDON orders immediately, regardless of the configured sending window
        /// </summary>
        /// <param name="recordIds">Identifiers of CDON order records selected in the admin area</param>
        /// <returns>A task that represents run result</returns>
        public virtual async Task<CdonRunResult> SendShipmentsNowAsync(IList<int> recordIds)
        {
            var result = new CdonRunResult();

            // The license is checked before any record is loaded or the lock is taken, so a
            // license failure returns without touching anything.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            // Keeps only records linked to a store order whose shipment status is neither Off nor
            // Sent, and at most MaxRowsPerAdminRequest of them.
            var selected = (await _cdonOrderService.GetByIdsAsync(recordIds))
                .Where(rec => rec.OrderId > 0 && rec.ShipmentStatus is not (CdonShipmentStatus.Off or CdonShipmentStatus.Sent))
                .Take(CdonDefaults.MaxRowsPerAdminRequest)
                .ToList();
            // Filtered-out and capped ids count as skipped up front; for example, 5 ids with 3
            // eligible records give Skipped = 2 before the loop adds more.
            result.Skipped = recordIds.Count - selected.Count;

            // If another send holds the lock for longer than ManualRunWait, the result is flagged
            // busy and nothing is sent.
            if (!await _shipmentLock.WaitAsync(CdonDefaults.ManualRunWait))
            {
                result.IsBusy = true;
                return result;
            }

            try
            {
                // Active accounts are loaded once and keyed by id; a record whose account is
                // missing or inactive is counted as skipped.
                var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);
                foreach (var record in selected)
                {
                    if (!accounts.TryGetValue(record.AccountId, out var account))
                    {
                        result.Skipped++;
                        continue;
                    }

                    result.Processed++;
                    // Resetting the attempt counter makes the manual send start its count afresh,
                    // whatever earlier automatic attempts left behind.
                    record.ShipmentAttempts = 0;

                    try
                    {
                        var (success, error, stop) = await FulfilOrderAsync(account, record, true);
                        // The success value is nullable: true counts as succeeded, false as failed
                        // with the error prefixed by the CDON order id, and null as skipped.
                        if (success == true)
                        {
                            result.Succeeded++;
                        }
                        else if (success == false)
                        {
                            result.Failed++;
                            result.Errors.Add($"{record.CdonOrderId}: {error}");
                        }
                        else
                        {
                            result.Skipped++;
                        }

                        // A stop signal from FulfilOrderAsync ends the whole loop, and the
                        // remaining records are not tallied.
                        if (stop)
                            break;
                    }
                    catch (Exception exception)
                    {
                        result.Failed++;
                        result.Errors.Add($"{record.CdonOrderId}: {exception.Message}");
                        // An exception affects only this record: it is counted, recorded through
                        // FailShipmentAsync, and the loop goes on.
                        await FailShipmentAsync(record, exception.Message);
                    }
                }
            }
            finally
            {
                // Releasing in finally frees the lock even when account loading or the loop
                // throws.
                _shipmentLock.Release();
            }

            return result;
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// Groups an article with the request body, hash, prices, stock and warnings prepared for
        /// it; Warnings starts as an empty list so entries can be added without a null check.
        /// </summary>
        protected class PreparedArticle
        {
            public CdonArticle Article { get; set; }

            public UpdateArticleBody Body { get; set; }

            public string Hash { get; set; }

            public IList<ArticlePrice> Prices { get; set; }

            public int? Stock { get; set; }

            public IList<string> Warnings { get; set; } = new List<string>();
        }

        /// <summary>
        /// Pairs an article with the prices and the optional stock figure to send for it; Stock is
        /// nullable, so an update can carry prices alone.
        /// </summary>
        protected class PriceStockUpdate
        {
            public CdonArticle Article { get; set; }

            public IList<ArticlePrice> Prices { get; set; }

            public int? Stock { get; set; }
        }

        #endregion
    }
}
