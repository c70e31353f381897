/*
 * Manages the customer and connection side of the CDON marketplace integration: filtering
 * configured accounts, picking retry delays, finding or creating the nopCommerce customer an
 * imported order is booked to, logging HTTP 429 rejections, and checking an account's connection.
 * GetOrCreateCustomerAsync and IsCdonCustomerAsync share one rule: a customer counts as a CDON
 * customer only if mapped to the CDON role, and that mapping is added when the customer is
 * created. TestConnectionAsync makes one required orders call, then optional shipping and carrier
 * calls, then a local currency check. It stores a summary on the account and returns an error or
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    #region Helpers

    /// <summary>
    /// Gets active accounts.
    /// </summary>
    /// <param name="accountId">Account identifier.</param>
    /// <param name="predicate">Predicate.</param>
    /// <returns>Active accounts.</returns>
    protected async Task<IList<CdonAccount>> GetActiveAccountsAsync(int? accountId = null, Func<CdonAccount, bool> predicate = null)
    {
        // Without an accountId, or with one of 0 or less, no account is filtered out, because the
        // lifted comparison null > 0 is false. A null predicate also lets every account through.
        return (await _accountService.GetAllAccountsAsync(true))
            .Where(account => !(accountId > 0) || account.Id == accountId.Value)
            .Where(account => predicate == null || predicate(account))
            .ToList();
    }

    /// <summary>
    /// Gets retry delay.
    /// </summary>
    /// <param name="attempts">Attempts.</param>
    /// <returns>Task result.</returns>
    protected static TimeSpan GetRetryDelay(int attempts)
    {
        // The attempt number is clamped into the table's range. With four delays, attempts 0 and 1
        // both pick index 0, and attempt 7 picks index 3, the last delay.
        var index = Math.Clamp(attempts, 1, CdonDefaults.RetryDelays.Length) - 1;
        return CdonDefaults.RetryDelays[index];
    }

    /// <summary>
    /// Determines whether is cdon customer.
    /// </summary>
    /// <param name="customer">Customer.</param>
    /// <returns>True when condition is met; otherwise false.</returns>
    protected virtual async Task<bool> IsCdonCustomerAsync(Customer customer)
    {
        // Passing false lets inactive roles count too, so switching the CDON role off does not
        // stop its members from being recognised.
        return await _customerService.IsInCustomerRoleAsync(customer, CdonDefaults.CustomerRoleSystemName, false);
    }

    /// <summary>
    /// Gets or creates customer.
    /// </summary>
    /// <param name="email">Email.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>Task result.</returns>
    protected virtual async Task<Customer> GetOrCreateCustomerAsync(string email, int storeId)
    {
        // Every blank or whitespace email maps to the one shared default address, so such orders
        // all land on the same customer.
        email = string.IsNullOrWhiteSpace(email)
            ? CdonDefaults.DefaultVirtualCustomerEmail
            : email.Trim();

        var customer = await _customerService.GetCustomerByEmailAsync(email);
        if (customer != null)
        {
            if (!await IsCdonCustomerAsync(customer))
            {
                // An existing shop customer not in the CDON role is refused rather than reused, so
                // marketplace orders are never attached to a regular account by email match alone.
                throw new NopException($"Existing nopCommerce customer with email '{email}' (CustomerId={customer.Id}) is not marked as a CDON customer. Manual review is required before using it for CDON imports.");
            }

            if (customer.Deleted)
            {
                // A soft-deleted CDON customer is restored rather than duplicated, because the
                // email lookup still returns it.
                customer.Deleted = false;
                await _customerService.UpdateCustomerAsync(customer);
            }

            return customer;
        }

        var utcNow = DateTime.UtcNow;
        customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = email,
            Username = email,
            VendorId = 0,
            AdminComment = "Created automatically by the CDON marketplace plugin.",
            IsTaxExempt = false,
            Active = true,
            CreatedOnUtc = utcNow,
            LastActivityDateUtc = utcNow,
            RegisteredInStoreId = storeId,
        };

        // The customer must be inserted first: the password record and both role mappings below
        // need the Id assigned here.
        await _customerService.InsertCustomerAsync(customer);

        // The generated 12-digit password is neither returned nor stored anywhere but the password
        // record.
        var password = CommonHelper.GenerateRandomDigitCode(12);
        var customerPassword = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = utcNow,
        };

        // A password format not listed here leaves Password unset on the stored record.
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                customerPassword.Password = password;
                break;
            case PasswordFormat.Encrypted:
                customerPassword.Password = _encryptionService.EncryptText(password);
                break;
            case PasswordFormat.Hashed:
                var saltKey = _encryptionService.CreateSaltKey(5);
                customerPassword.PasswordSalt = saltKey;
                // Hashed format stores a fresh 5-byte salt next to the hash, using the configured
                // hash algorithm.
                customerPassword.Password = _encryptionService.CreatePasswordHash(password, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(customerPassword);

        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName)
            ?? throw new NopException("Customer role 'Registered' cannot be loaded.");

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = registeredRole.Id,
        });

        // The Guests mapping is removed if present, since nopCommerce treats Registered and Guests
        // as exclusive roles.
        var guestsRole = (await _customerService.GetCustomerRolesAsync(customer, false))
            .FirstOrDefault(role => role.SystemName == NopCustomerDefaults.GuestsRoleName);
        if (guestsRole != null)
        {
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestsRole);
        }

        // The CDON role is created on first use as a system role, so later lookups by system name
        // find it.
        var cdonRole = await _customerService.GetCustomerRoleBySystemNameAsync(CdonDefaults.CustomerRoleSystemName);
        if (cdonRole == null)
        {
            cdonRole = new CustomerRole
            {
                Name = CdonDefaults.CustomerRoleName,
                Active = true,
                IsSystemRole = true,
                SystemName = CdonDefaults.CustomerRoleSystemName,
            };

            await _customerService.InsertCustomerRoleAsync(cdonRole);
        }

        // This mapping is what makes IsCdonCustomerAsync true, so later imports with the same
        // email reuse this customer instead of throwing.
        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = cdonRole.Id,
        });

        return customer;
    }

    /// <summary>
    /// Logs rate limit.
    /// </summary>
    /// <param name="account">Account.</param>
    /// <param name="logType">Log type.</param>
    /// <param name="policy">Policy.</param>
    /// <param name="details">Details.</param>
    /// <returns>Task result.</returns>
    protected async Task<string> LogRateLimitAsync(CdonAccount account, CdonLogType logType, string policy, string details)
    {
        // The rejection is logged as a warning, not an error, because the request is retried
        // later.
        var message = $"CDON rejected the request because its {policy} rate limit was reached (HTTP 429). The system will retry automatically.";
        await _logService.LogAsync(account, logType, CdonLogLevel.Warning, message, details);

        // The returned text is prefixed with the account name so callers can gather messages from
        // several accounts.
        return $"{account.Name}: {message}";
    }

    #endregion

    #region Connection and settings

    /// <summary>
    /// Loads settings asynchronously.
    /// </summary>
    /// <returns>Task result.</returns>
    public virtual async Task<CdonMarketplaceSettings> LoadSettingsAsync()
    {
        return await _settingService.LoadSettingAsync<CdonMarketplaceSettings>();
    }

    /// <summary>
    /// Tests connection asynchronously.
    /// </summary>
    /// <param name="account">Account.</param>
    /// <returns>Task result.</returns>
    public virtual async Task<(int ShippingConfigurationCount, string Error, string Warning)> TestConnectionAsync(CdonAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        // Missing credentials are reported as an error without any network call.
        if (!CdonAccountService.HasCredentials(account))
        {
            return (0, "Credentials are not configured.", null);
        }

        // A minimal orders request proves that the credentials work. Its failure is the only hard
        // error, and it returns before any other check.
        var ordersResponse = await _cdonHttpClient.GetOrdersAsync(account, null, 1, 1);
        if (!ordersResponse.IsSuccess)
        {
            await _logService.LogAsync(account, CdonLogType.Connection, CdonLogLevel.Error, "Connection error: " + ordersResponse.Error, ordersResponse.FormatDetails());
            return (0, ordersResponse.Error, null);
        }

        var info = new List<string>();
        var warnings = new List<string>();

        var shippingResponse = await _cdonHttpClient.GetShippingConfigurationsAsync(account);
        // Null data is treated as an empty list, so a failed shipping call still yields a count of
        // 0.
        var configurations = shippingResponse.Data ?? [];
        if (shippingResponse.IsSuccess)
        {
            // Each configuration is written as Id/Market/Name -> carrier code, with a note when it
            // is shown by default, or as "none" if the list is empty.
            info.Add($"Shipping configurations: {(configurations.Any() ? string.Join("; ", configurations.Select(configuration => $"{configuration.Id}/{configuration.Market}/{configuration.ShippingConfigName} -> {configuration.CarrierServiceCode}{(configuration.ShowByDefault == true ? ", default at checkout" : string.Empty)}")) : "none")}.");
        }
        else
        {
            // Shipping and carrier failures only add warnings and log entries, and the test still
            // counts as succeeded.
            warnings.Add("Shipping configurations could not be validated: " + shippingResponse.Error);
            await _logService.LogAsync(account, CdonLogType.Connection, CdonLogLevel.Warning, warnings.Last(), shippingResponse.FormatDetails());
        }

        var carrierResponse = await _cdonHttpClient.GetCarrierServicesAsync(account);
        if (carrierResponse.IsSuccess)
        {
            var carriers = carrierResponse.Data ?? [];
            info.Add($"Available carrier services: {(carriers.Any() ? string.Join("; ", carriers.Select(carrier => $"{carrier.Code}={carrier.Name}")) : "none")}.");
        }
        else
        {
            warnings.Add("Carrier services could not be validated: " + carrierResponse.Error);
            await _logService.LogAsync(account, CdonLogType.Connection, CdonLogLevel.Warning, warnings.Last(), carrierResponse.FormatDetails());
        }

        var missingCurrencies = new List<string>();
        // Every market's currency code must exist in nopCommerce, or orders in that currency
        // cannot be imported.
        foreach (var market in CdonAccountService.GetMarkets(account))
        {
            var currency = await _currencyService.GetCurrencyByCodeAsync(market.CurrencyCode);
            if (currency == null)
            {
                missingCurrencies.Add(market.CurrencyCode);
            }
        }
        if (missingCurrencies.Any())
        {
            warnings.Add($"The following nopCommerce currencies are missing: {string.Join(", ", missingCurrencies)}. Configure them before importing orders.");
        }

        // The summary keeps only the successful info parts. It is saved only for accounts that
        // already exist (Id above 0); an unsaved account keeps it in memory only.
        account.ConnectionInfo = string.Join(" ", info);
        if (account.Id > 0)
        {
            await _accountService.UpdateAccountAsync(account);
        }

        var warning = warnings.Any() ? string.Join(" ", warnings) : null;
        // A success entry is logged even when warnings were collected, and it includes the sandbox
        // or production mode and the trimmed merchant id.
        await _logService.LogAsync(account, CdonLogType.Connection, CdonLogLevel.Information, $"Connection test succeeded ({(account.UseSandbox ? "Sandbox" : "Production")}, merchant={account.MerchantId?.Trim()}). {account.ConnectionInfo}", ordersResponse.FormatDetails());

        // A null error signals success. The warning is null when nothing went wrong, and the count
        // is 0 if shipping configurations could not be read.
        return (configurations.Count, null, warning);
    }

    #endregion
}
