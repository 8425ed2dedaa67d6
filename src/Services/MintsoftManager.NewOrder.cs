/*
 * Turns a store order into a new-order request for Mintsoft without sending it. It first builds
 * the lines from the shippable items, and aborts if any product is missing or has no SKU. It then
 * resolves the shipping and contact addresses, the destination country, the courier service and
 * the warehouse. Totals are converted with the order's currency rate and rounded. Billing details
 * and payment information are added as extra name/value entries. Each return sets exactly one of
 * the three tuple values: the request, an error, or a short message when nothing needs syncing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Mintsoft.Api;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.Mintsoft.Services
{
    /// <summary>
    /// Manager-class for methods in Mintsoft
    /// </summary>
    public partial class MintsoftManager
    {
        /// <summary>
        /// Create new order
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="settings">Settings</param>
        /// <returns>The task result contains the new order; or an error message and a short message,in case of error</returns>
        public async Task<(MintsoftNewOrder request, string errorMessage, string shortMessage)> CreateNewOrderAsync(Order order, MintsoftSettings settings)
        {
            // A zero or negative rate falls back to 1, so amounts stay unconverted instead of
            // becoming zero.
            var currencyRate = order.CurrencyRate > decimal.Zero ? order.CurrencyRate : decimal.One;
            var orderItems = new List<MintsoftNewOrderItem>();
            var invalidProducts = new List<string>();

            // prepare order items.
            var items = await _orderService.GetOrderItemsAsync(order.Id, isShipEnabled: true);
            foreach (var item in items)
            {
                // Skipping non-positive quantities also keeps the per-unit divisions below from
                // dividing by zero.
                if (item.Quantity <= 0)
                    continue;

                // get product.
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                // Missing products are collected rather than ending the loop, so the error lists
                // every bad item at once.
                if (product is null)
                {
                    invalidProducts.Add($"Product #{item.ProductId} not found.");
                    continue;
                }

                // get full product sku (with attributes text).
                var sku = (await _productService.FormatSkuAsync(product, item.AttributesXml))?.Trim();
                // The SKU includes attribute-specific formatting. An empty result makes the item
                // invalid and fails the whole order below.
                if (string.IsNullOrEmpty(sku))
                {
                    invalidProducts.Add($"Product {product.Name} [#{product.Id}] does not have a SKU and will not be synced.");
                    continue;
                }

                // item details
                var details = ToPlainText(item.AttributeDescription);

                // Unit prices come from line totals divided by quantity after conversion. Example:
                // PriceExclTax 30, PriceInclTax 36, rate 1.2, quantity 4 give UnitPrice 9 and
                // UnitPriceVat 1.8, both rounded to 4 places. Details holds the product name plus
                // any attribute text in brackets, capped at 1000 characters.
                orderItems.Add(new MintsoftNewOrderItem
                {
                    SKU = sku,
                    Quantity = item.Quantity,
                    Details = CommonHelper.EnsureMaximumLength(string.IsNullOrEmpty(details) ? product.Name : $"{product.Name} ({details})", 1000),
                    UnitPrice = Math.Round(item.PriceExclTax * currencyRate / item.Quantity, 4, MidpointRounding.AwayFromZero),
                    UnitPriceVat = Math.Round((item.PriceInclTax - item.PriceExclTax) * currencyRate / item.Quantity, 4, MidpointRounding.AwayFromZero)
                });
            }

            // One invalid item rejects the whole order, even when other items are valid.
            if (invalidProducts.Any())
                return (null, $"Order items not found for current order: {string.Join(", ", invalidProducts)}", null);

            // With no shippable lines this is reported through the short message, not as an error.
            if (!orderItems.Any())
                return (null, null, $"No order items found to sync.");

            // get addresses
            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);

            // defines shipping address for orders from POS & from site.
            var shippingAddress = order.PickupInStore
                ? (order.PickupAddressId.HasValue ? await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value) : null)
                : (order.ShippingAddressId.HasValue ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value) : null);
            // Pickup orders ship to the pickup address and others to the shipping address; if that
            // is missing, the billing address is used.
            shippingAddress ??= billingAddress;

            // validate shipping address.
            if (shippingAddress is null)
                return (null, $"Cannot create new order #{order.Id}, shipping address not found.", null);

            // get Mintsoft destination country 
            var destCountry = shippingAddress.CountryId > 0 ? await _countryService.GetCountryByIdAsync(shippingAddress.CountryId.Value) : null;
            // A null or zero CountryId, or a country without an ISO code, stops the order, because
            // the request needs the two-letter code.
            if (string.IsNullOrEmpty(destCountry?.TwoLetterIsoCode))
                return (null, $"Cannot create new order #{order.Id}, shipping country not found.", null);

            // resolve courier service and warehouse
            var (courierService, courierServiceId) = ResolveCourierService(settings, order);
            // Either a courier service name or an id is enough.
            if (string.IsNullOrEmpty(courierService) && !courierServiceId.HasValue)
                return (null, $"Cannot create new order #{order.Id}, courier service for shipping method \"{order.ShippingMethod}\" not configured.", null);

            // An error from the warehouse lookup is passed back unchanged.
            var (warehouseId, errorMessage) = await GetWarehouseIdAsync(settings);
            if (!string.IsNullOrEmpty(errorMessage))
                return (null, errorMessage, null);

            // get customer
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

            // contact details come from the billing address for pickup orders
            var contactAddress = order.PickupInStore && billingAddress is not null ? billingAddress : shippingAddress;

            // get email
            var email = !string.IsNullOrWhiteSpace(contactAddress.Email)
                ? contactAddress.Email
                : customer?.Email;

            // handle discount & vat
            var discountExclTax = order.OrderSubTotalDiscountExclTax + order.OrderDiscount;
            // The ex-VAT discount adds the subtotal discount and the order discount, but the VAT
            // part comes from the subtotal discount only. Example: subtotal discount 10 ex / 12
            // inc plus an order discount of 5 gives 15 ex-VAT and 2 VAT. Totals that are not
            // positive are sent as null.
            var discountVat = order.OrderSubTotalDiscountInclTax - order.OrderSubTotalDiscountExclTax;

            // handle checkout attributes
            var checkoutAttributes = ToPlainText(order.CheckoutAttributeDescription);

            // create new order request
            var newOrder = new MintsoftNewOrder
            {
                OrderNumber = CommonHelper.EnsureMaximumLength(settings.OrderNumberPrefix?.Trim() + order.CustomOrderNumber, 250),
                ExternalOrderReference = order.Id.ToString(CultureInfo.InvariantCulture),
                FirstName = contactAddress.FirstName,
                LastName = contactAddress.LastName,
                CompanyName = contactAddress.Company,
                Address1 = shippingAddress.Address1,
                Address2 = shippingAddress.Address2,
                Town = shippingAddress.City,
                County = await GetCountyAsync(shippingAddress, destCountry),
                PostCode = CommonHelper.EnsureMaximumLength(shippingAddress.ZipPostalCode, 20),
                Country = destCountry.TwoLetterIsoCode,
                Email = email,
                Phone = CommonHelper.EnsureMaximumLength(contactAddress.PhoneNumber, 50),
                CourierService = courierService,
                CourierServiceId = courierServiceId,
                ChannelId = settings.ChannelId > 0 ? settings.ChannelId : null,
                WarehouseId = warehouseId,
                ClientId = settings.ClientId > 0 ? settings.ClientId : null,
                Currency = order.CustomerCurrencyCode,
                Comments = string.IsNullOrEmpty(checkoutAttributes) ? null : checkoutAttributes,
                VATNumber = string.IsNullOrWhiteSpace(order.VatNumber) ? null : CommonHelper.EnsureMaximumLength(order.VatNumber.Trim(), 50),
                OrderValue = RoundAmount(order.OrderTotal * currencyRate),
                ShippingTotalExVat = RoundAmount(order.OrderShippingExclTax * currencyRate),
                ShippingTotalVat = RoundAmount((order.OrderShippingInclTax - order.OrderShippingExclTax) * currencyRate),
                DiscountTotalExVat = discountExclTax > decimal.Zero ? RoundAmount(discountExclTax * currencyRate) : null,
                DiscountTotalVat = discountVat > decimal.Zero ? RoundAmount(discountVat * currencyRate) : null,
                TotalVat = RoundAmount(order.OrderTax * currencyRate),
                OrderItems = orderItems
            };

            // send billing address
            if (settings.SendBillingDetails && billingAddress is not null)
            {
                // Billing details are added only when the setting is on and a billing address
                // exists. The email falls back to the customer's email when the address has none.
                var billingCountry = billingAddress.CountryId > 0 ? await _countryService.GetCountryByIdAsync(billingAddress.CountryId.Value) : null;
                var billingEmail = string.IsNullOrWhiteSpace(billingAddress.Email) ? customer?.Email : billingAddress.Email;
                var billingCounty = await GetCountyAsync(billingAddress, billingCountry);

                // The country id is looked up by a case-insensitive ISO code match in the country
                // list. No match, or an id that is not positive, sends a null CountryId.
                var (countries, _) = await GetCountriesAsync(settings);
                var countryId = countries.FirstOrDefault(country => country.TwoLetterIsoCode.Equals(billingCountry?.TwoLetterIsoCode, StringComparison.OrdinalIgnoreCase))?.ID;

                newOrder.BillingAddress = new MintsoftAddress()
                {
                    FirstName = billingAddress.FirstName,
                    LastName = billingAddress.LastName,
                    CompanyName = billingAddress.Company,
                    Address1 = billingAddress.Address1,
                    Address2 = billingAddress.Address2,
                    Town = billingAddress.City,
                    County = billingCounty,
                    PostCode = CommonHelper.EnsureMaximumLength(billingAddress.ZipPostalCode, 20),
                    CountryId = countryId > 0 ? countryId : null,
                    Country = billingCountry?.TwoLetterIsoCode,
                    Email = billingEmail,
                    Phone = CommonHelper.EnsureMaximumLength(billingAddress.PhoneNumber, 50)
                };

                // The billing fields are also copied into the order's name/value list. Empty
                // values are left out, and the post code here is not truncated.
                AddNameValue("billing.firstname", billingAddress.FirstName, ref newOrder);
                AddNameValue("billing.lastname", billingAddress.LastName, ref newOrder);
                AddNameValue("billing.company", billingAddress.Company, ref newOrder);
                AddNameValue("billing.address1", billingAddress.Address1, ref newOrder);
                AddNameValue("billing.address2", billingAddress.Address2, ref newOrder);
                AddNameValue("billing.town", billingAddress.City, ref newOrder);
                AddNameValue("billing.county", billingCounty, ref newOrder);
                AddNameValue("billing.postCode", billingAddress.ZipPostalCode, ref newOrder);
                AddNameValue("billing.country", billingCountry?.TwoLetterIsoCode, ref newOrder);
                AddNameValue("billing.email", billingEmail, ref newOrder);
                AddNameValue("billing.phone", billingAddress.PhoneNumber, ref newOrder);
                AddNameValue("billing.vatnumber", order.VatNumber, ref newOrder);
            }

            // Add payment method info
            if (!string.IsNullOrEmpty(order.PaymentMethodSystemName))
            {
                // The payment plugin's friendly name is used when it loads; otherwise the system
                // name is sent.
                var paymentPlugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
                newOrder.OrderNameValues.Add(new MintsoftNameValue { Name = "Payment Method", Value = paymentPlugin?.PluginDescriptor.FriendlyName ?? order.PaymentMethodSystemName });
            }
            // The fee is converted, rounded and written with two decimals using the invariant
            // culture.
            if (order.PaymentMethodAdditionalFeeInclTax > decimal.Zero)
                newOrder.OrderNameValues.Add(new MintsoftNameValue { Name = "Payment Fee", Value = RoundAmount(order.PaymentMethodAdditionalFeeInclTax * currencyRate).ToString("F2", CultureInfo.InvariantCulture) });

            // This is the only return that carries a request.
            return (newOrder, null, null);
        }

        /// <summary>
        /// Adds a name/value to the order when the value is not empty
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="value">Value</param>
        /// <param name="order">New order</param>
        protected static void AddNameValue(string name, string value, ref MintsoftNewOrder order)
        {
            if (!string.IsNullOrEmpty(value))
                order.OrderNameValues.Add(new MintsoftNameValue { Name = name, Value = value });
        }
    }
}
