/*
 * Turns one CDON API order into a paid nopCommerce order with a single order item. Prices, tax and
 * currency come from the CDON price block, and the result is used to resolve the product. Then, in
 * this order, it creates two address copies, the order, the CDON order record, the custom number,
 * notes, the item and a stock decrease, before publishing the placed and paid events. When no
 * product matches, only the record is saved, with a no-product status. A local function converts
 * CDON amounts to the primary store currency.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Stores;
using Nop.Services.Logging;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public partial class CdonManager
{
    #region Methods

    /// <summary>
    /// Imports an order from a CDON API order object
    /// </summary>
    /// <param name="account">The CDON account</param>
    /// <param name="record">The CDON order record (taken if it exits, otherwise the new one is to be persist)</param>
    /// <param name="apiOrder">The order object from API</param>
    public async Task<CdonOrder> ImportCdonOrderAsync(CdonAccount account, CdonOrder record, CdonApiOrder apiOrder)
    {
        // The trimmed id is the one used in notes, the inventory message and the log.
        var apiOrderId = apiOrder.Id.Trim();
        var market = CdonDefaults.GetMarket(apiOrder.Market);
        // Price is preferred, then TotalPrice; when both are missing, a new OrderPrice is used.
        var orderPrice = apiOrder.Price ?? apiOrder.TotalPrice ?? new OrderPrice();
        // A quantity below one becomes one, which also keeps the per-unit divisions below from
        // dividing by zero.
        var quantity = Math.Max(1, apiOrder.Quantity);
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // The primary rate is a divisor in the exchange rate, so a missing currency or a zero rate
        // stops the import with an exception.
        if (primaryCurrency == null || primaryCurrency.Rate == decimal.Zero)
            throw new NopException("Primary store currency is not configured.");

        // The code comes from the price block or else from the market, trimmed and upper-cased; it
        // is null when neither has one.
        var apiCurrencyCode = (orderPrice.Currency ?? market?.CurrencyCode)?.Trim().ToUpperInvariant();
        var currency = string.IsNullOrEmpty(apiCurrencyCode) ? null : await _currencyService.GetCurrencyByCodeAsync(apiCurrencyCode);
        // With a primary rate of 1.0 and an order currency rate of 10.5, the rate is 10.5; an
        // unknown currency or a non-positive rate gives 1.
        var exchangeRate = currency != null && currency.Rate > decimal.Zero ? currency.Rate / primaryCurrency.Rate : decimal.One;
        // For Amount 250.00, VatAmount 50.00 and quantity 2, unitPrice is 125.00 and
        // unitPriceExclTax is 100.00, both still in the CDON currency.
        var unitPrice = Math.Round(orderPrice.Amount / quantity, 2);
        var unitPriceExclTax = Math.Round((orderPrice.Amount - orderPrice.VatAmount) / quantity, 2);

        // The product lookup gets the unit price already converted to the primary currency.
        var (product, combination) = await ResolveOrderProductAsync(apiOrder, account, await ConvertMarketPriceAsync(unitPrice));

        // With no matching product, the record is saved with order id 0 and the
        // waiting-for-shipment status, and no address, order or stock change is made.
        if (product == null)
            return await SaveOrderRecordAsync(account, record, apiOrder, CdonOrderImportStatus.NoProductOnStore, 0, CdonShipmentStatus.WaitingForShipment,
                $"No product matches article {apiOrder.ArticleSku}, {apiOrder.Title}.");

        #region Save order data

        var customer = await GetOrCreateCustomerAsync(account.VirtualCustomerEmail, account.StoreId);
        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        // Tax is the difference of the converted subtotals, so inclusive always equals exclusive
        // plus tax.
        var orderSubtotalInclTax = await ConvertMarketPriceAsync(orderPrice.Amount);
        var orderSubtotalExclTax = await ConvertMarketPriceAsync(orderPrice.Amount - orderPrice.VatAmount);
        var orderTax = orderSubtotalInclTax - orderSubtotalExclTax;
        // With Amount 250 and VatAmount 50, the rate is 50 / 200 * 100 = 25.00; a net amount of
        // zero or below gives 0.
        var orderTaxRate = orderPrice.Amount - orderPrice.VatAmount > decimal.Zero ? Math.Round(orderPrice.VatAmount / (orderPrice.Amount - orderPrice.VatAmount) * 100, 2) : decimal.Zero;

        var shippingAddress = await PrepareAddressAsync(apiOrder.ShippingAddress, customer.Email, market);
        await _addressService.InsertAddressAsync(shippingAddress);

        // The billing address will be the same as the shipping address for CDON orders
        // NOTE: A separate address instance is prepared, because we can't have two 
        // references to the same address id the database.
        var billingAddress = await PrepareAddressAsync(apiOrder.ShippingAddress, customer.Email, market);
        await _addressService.InsertAddressAsync(billingAddress);

        // The language is chosen from the store and the market's culture, which may be null for an
        // unknown market.
        var orderLanguage = await GetOrderLanguageAsync(account.StoreId, market?.Culture);
        // An unparseable or missing CreatedAt falls back to the current time, which then serves as
        // both the paid and the created date.
        var orderDate = ParseDate(apiOrder.CreatedAt) ?? DateTime.UtcNow;
        // Builds the shipping prefix and the market code (or the raw market value when the market
        // is unknown), trimmed; " / " and the trimmed delivery name follow only when a name is
        // given.
        var shippingMethod = string.Concat(
            $"{CdonDefaults.ShippingMethodPrefix} {market?.Code ?? apiOrder.Market}".Trim(),
            string.IsNullOrWhiteSpace(apiOrder.Delivery?.Name) ? string.Empty : $" / {apiOrder.Delivery.Name.Trim()}");

        // Created as processing, paid and not yet shipped, with no shipping, discount or fee, so
        // the total equals the inclusive subtotal; TaxRates gets "rate:amount;" in invariant
        // culture, e.g. "25.00:50.00;", only when both are positive.
        var order = new Order
        {
            StoreId = account.StoreId,
            OrderGuid = Guid.NewGuid(),
            CustomerId = customer.Id,
            CustomerLanguageId = orderLanguage.Id,
            CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
            CustomerIp = "127.0.0.1",
            OrderSubtotalInclTax = orderSubtotalInclTax,
            OrderSubtotalExclTax = orderSubtotalExclTax,
            OrderSubTotalDiscountInclTax = decimal.Zero,
            OrderSubTotalDiscountExclTax = decimal.Zero,
            OrderShippingInclTax = decimal.Zero,
            OrderShippingExclTax = decimal.Zero,
            PaymentMethodAdditionalFeeInclTax = decimal.Zero,
            PaymentMethodAdditionalFeeExclTax = decimal.Zero,
            TaxRates = orderTaxRate > decimal.Zero && orderTax > decimal.Zero
                ? $"{orderTaxRate.ToString(CultureInfo.InvariantCulture)}:{orderTax.ToString(CultureInfo.InvariantCulture)};"
                : string.Empty,
            OrderTax = orderTax,
            OrderTotal = orderSubtotalInclTax,
            RefundedAmount = decimal.Zero,
            OrderDiscount = decimal.Zero,
            CheckoutAttributeDescription = string.Empty,
            CheckoutAttributesXml = string.Empty,
            CustomerCurrencyCode = apiCurrencyCode ?? primaryCurrency.CurrencyCode,
            CurrencyRate = exchangeRate,
            AffiliateId = 0,
            OrderStatus = OrderStatus.Processing,
            AllowStoringCreditCardNumber = false,
            CardType = string.Empty,
            CardName = string.Empty,
            CardNumber = string.Empty,
            MaskedCreditCardNumber = string.Empty,
            CardCvv2 = string.Empty,
            CardExpirationMonth = string.Empty,
            CardExpirationYear = string.Empty,
            PaymentMethodSystemName = CdonDefaults.PaymentMethodSystemName,
            PaymentStatus = PaymentStatus.Paid,
            PaidDateUtc = orderDate,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            ShippingStatus = ShippingStatus.NotYetShipped,
            ShippingMethod = CommonHelper.EnsureMaximumLength(shippingMethod, 400),
            PickupInStore = false,
            ShippingRateComputationMethodSystemName = CdonDefaults.ShippingRateComputationMethodSystemName,
            CustomValuesXml = null,
            VatNumber = string.Empty,
            CreatedOnUtc = orderDate,
            CustomOrderNumber = string.Empty
        };

        // The order is inserted first so that its Id exists for the record, custom number, notes
        // and item that follow.
        await _orderService.InsertOrderAsync(order);

        // The record is linked to the order before the item exists, so a later failure still
        // leaves the record pointing at this order.
        record = await SaveOrderRecordAsync(account, record, apiOrder, CdonOrderImportStatus.Imported, order.Id, CdonShipmentStatus.WaitingForShipment, null);

        // The custom number is generated once the order is stored and is saved with a second
        // update.
        order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
        await _orderService.UpdateOrderAsync(order);

        // Create a note
        var fulfillmentDeadline = ParseDate(apiOrder.FulfillmentDeadline);
        // The deadline shows only its date part, in invariant format; the delivery part is added
        // only when a delivery name exists.
        await AddOrderNoteAsync(order.Id, $"CDON order {apiOrderId} / {apiOrder.CustomerOrderId}, market {apiOrder.Market}" +
            (fulfillmentDeadline.HasValue ? $", ship before {fulfillmentDeadline.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} UTC" : string.Empty) +
            (string.IsNullOrWhiteSpace(apiOrder.Delivery?.Name) ? string.Empty : $" (delivery: {apiOrder.Delivery.Name}, {apiOrder.Delivery.CarrierServiceCode})") +
            ".");

        // Without a matching store currency, the amounts above stayed in CDON figures, and the
        // note says so.
        if (currency == null)
            await AddOrderNoteAsync(order.Id, $"Currency {apiCurrencyCode} was not configured in the store. The CDON amount was taken in primary store currency.");

        // A shipping address without a country means PrepareAddressAsync found no store country
        // for the market.
        if (!shippingAddress.CountryId.HasValue)
            await AddOrderNoteAsync(order.Id, $"Configured shipping country {market?.CountryCode ?? apiOrder.Market} was not available in nopCommerce countries.");

        // The note is added only when the CDON country text matches neither the market's country
        // name nor its code, case-insensitively.
        if (!string.IsNullOrWhiteSpace(apiOrder.ShippingAddress?.Country) &&
            !string.Equals(apiOrder.ShippingAddress.Country.Trim(), market?.CountryName, StringComparison.InvariantCultureIgnoreCase) &&
            !string.Equals(apiOrder.ShippingAddress.Country.Trim(), market?.CountryCode, StringComparison.InvariantCultureIgnoreCase))
            await AddOrderNoteAsync(order.Id, $"CDON shipping country needs manual address adjustment if required by the store: {apiOrder.ShippingAddress.Country.Trim()}.");

        // A plain product has no combination, so the attributes stay null and the description
        // stays empty.
        var attributesXml = combination?.AttributesXml;
        var attributeDescription = string.IsNullOrEmpty(attributesXml)
            ? string.Empty
            : await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml, customer, store, "<br />", true, true, true, true, true);
        // One item carries the whole quantity; its line totals are the full subtotals, while the
        // unit prices are the rounded per-unit figures converted separately.
        var orderItem = new OrderItem
        {
            OrderItemGuid = Guid.NewGuid(),
            OrderId = order.Id,
            ProductId = product.Id,
            UnitPriceInclTax = await ConvertMarketPriceAsync(unitPrice),
            UnitPriceExclTax = await ConvertMarketPriceAsync(unitPriceExclTax),
            PriceInclTax = orderSubtotalInclTax,
            PriceExclTax = orderSubtotalExclTax,
            OriginalProductCost = product.ProductCost,
            AttributeDescription = attributeDescription,
            AttributesXml = attributesXml,
            Quantity = quantity,
            DiscountAmountInclTax = decimal.Zero,
            DiscountAmountExclTax = decimal.Zero,
            DownloadCount = 0,
            IsDownloadActivated = false,
            LicenseDownloadId = 0,
            ItemWeight = product.Weight,
            RentalStartDateUtc = null,
            RentalEndDateUtc = null
        };

        await _orderService.InsertOrderItemAsync(orderItem);
        // The item id is stored on the record only after the item insert has assigned it.
        record.OrderItemId = orderItem.Id;
        await _cdonOrderService.UpdateAsync(record);

        // Stock goes down by the ordered quantity; a product without attributes passes an empty
        // string.
        await _productService.AdjustInventoryAsync(product, -quantity, attributesXml ?? string.Empty, $"CDON order {apiOrderId}");

        #endregion

        // Event failures are only logged; the order and record stay in place and the method still
        // returns the record.
        try
        {
            // NOTE: Raise this event to enable "order placed" notifications to the store owner and tasks that are registered to handle this event.
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));

            // The order was created as Paid, so this check passes unless its status was changed in
            // between.
            if (order.PaymentStatus == PaymentStatus.Paid)
            {
                // NOTE: Raise this event to enable "order paid" notifications to the store owner
                // and tasks that are registered to handle this event.
                await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
            }
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{CdonDefaults.SystemName} : error occurred getting order {order.Id} related notification to admin and warehouse employee, {ex.Message}", ex);
        }

        await _logService.LogAsync(account, CdonLogType.Information, CdonLogLevel.Low, $"CDON order {apiOrderId} imported as {order.CustomOrderNumber}, {apiOrder.Market} (SKU {apiOrder.ArticleSku}, quantity {quantity})", null, order.Id, 0, apiOrderId);
        return record;

        async Task<decimal> ConvertMarketPriceAsync(decimal amount)
        {
            // The local function uses the currency found above; with no currency, the amount is
            // returned unchanged as a primary-currency figure.
            return currency != null ? await _currencyService.ConvertToPrimaryStoreCurrencyAsync(amount, currency) : amount;
        }
    }

    #endregion
}
