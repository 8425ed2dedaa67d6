using Nop.Core.Domain.Orders;
using MelveVo.Plugin.Misc.Mintsoft.Api;

using System.Globalization;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Represents the shipping by mintsoft manager
/// </summary>
public partial class MintsoftManager
{
    /// <summary>
    /// Find Mintsoft order ID for the given nopCommerce order number
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <param name="orderNumber">Order number to find</param>
    /// <param name="order">Order</param>
    /// <returns>Tuple containing the Mintsoft order ID (null if not found) and an optional error message</returns>
    public async Task<(int? MintsoftOrderId, string Error)> FindMintsoftOrderIdAsync(MintsoftSettings settings, string orderNumber, Order order)
    {
        var (orderId, error, statusCode) = await _mintsoftHttpClient.FindOrderIdAsync(settings, orderNumber);

        if (!string.IsNullOrEmpty(error))
        {
            // Connectivity and server errors are returned to the caller.
            // Other failures are written to the log and treated as not found.
            var isConnectivityOrServerError = statusCode == 0 || statusCode == 429 || statusCode >= 500;
            if (isConnectivityOrServerError)
                return (null, $"Error searching for order {orderNumber} in Mintsoft: {error}");

            await LogMessageAsync(settings, $"Mintsoft connectivity error for order {order.CustomOrderNumber} / {orderNumber}: {error}");
            return (null, null);//not found id, log already written
        }

        // If null is returned, the order was not found
        if (!orderId.HasValue)
            return (null, null);

        // Validate order exists in Mintsoft
        // In some cases, searching for a specific order number may return a different order
        // We validate the order ID matches the order number
        var mintsoftOrder = await _mintsoftHttpClient.GetOrderAsync(settings, orderId.Value);

        if (!mintsoftOrder.IsSuccess || mintsoftOrder.Data == null)
        {
            return (null, $"Error fetching Mintsoft order {orderId.Value} for order {orderNumber}: {mintsoftOrder.Error}");
        }

        // Check if ExternalOrderReference matches the order ID as expected
        var externalReference = mintsoftOrder.Data.ExternalOrderReference?.Trim();
        if (!string.IsNullOrEmpty(externalReference))
        {
            if (!externalReference.Equals(order.Id.ToString(CultureInfo.InvariantCulture),
                StringComparison.InvariantCultureIgnoreCase))
            {
                // The order number mismatch should be investigated
                // The ID returned may belong to a different empty Mintsoft order
                return (null, $"Order {orderNumber} returned ID {orderId.Value}, but that order has Order ID '{externalReference}' instead of CustomOrderNumber. This may be an empty Mintsoft order.");
            }
        }

        return (orderId.Value, null);
    }
}
