/*
 * Applies a despatched remote order to the store order. It copies the tracking details onto the
 * sync record and then finds or creates a matching shipment. The shipment is matched first by
 * tracking number; otherwise a new one is built from the remaining shippable quantities; otherwise
 * an existing unshipped or untracked shipment is reused. The shipment is marked shipped if needed,
 * and an order note and a log entry are added. Skips and successes return null. An exception
 * returns its message and stores it as the record's last error.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.Mintsoft.Api;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

public partial class MintsoftManager
{
    /// <summary>
    /// On non-error paths the record is changed in memory only; it is saved here only in the catch
    /// block.
    /// </summary>
    public async Task<string> SyncOrderAsync(MintsoftOrderSync record, MintsoftSettings settings, MintsoftOrder mintsoftOrder, Order? order)
    {
        Task LogTrackingAsync(int? shipmentId, MintsoftLogLevel logLevel, string message) =>
            _logService.LogAsync(settings, record.StoreId, MintsoftLogType.Tracking, logLevel, message, orderId: record.OrderId, shipmentId: shipmentId);

        // Tracking numbers are trimmed and capped at 400 characters; a missing one becomes an
        // empty string.
        var trackingNumber = CommonHelper.EnsureMaximumLength(mintsoftOrder.TrackingNumber?.Trim() ?? string.Empty, 400);
        var trackingUrl = mintsoftOrder.TrackingUrl?.Trim();
        var courierService = mintsoftOrder.CourierServiceName?.Trim();

        // The tracking details are set before the order checks, so they are kept on the record
        // even when the order is skipped.
        record.TrackingNumber = trackingNumber;
        record.TrackingUrl = trackingUrl;
        record.CourierService = courierService;

        // A missing, deleted or pickup order is logged as a warning and returns null, not as an
        // error.
        if (order is null || order.Deleted)
        {
            await LogTrackingAsync(null, MintsoftLogLevel.Warning, $"Order #{record.OrderId} has not been found");
            return null;
        }

        if (order.PickupInStore)
        {
            await LogTrackingAsync(null, MintsoftLogLevel.Warning, $"Pickup in store {order.CustomOrderNumber}");
            return null;
        }

        try
        {
            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);

            // Matching uses exact ordinal comparison. An empty tracking number never matches, so
            // the code goes on to build a new shipment.
            var shipment = string.IsNullOrEmpty(trackingNumber) ? null : shipments.FirstOrDefault(item => string.Equals(item.TrackingNumber, trackingNumber));

            if (shipment is null)
            {
                List<(int OrderItemId, int Quantity, int WarehouseId, decimal TotalWeight)> shipmentData = new();

                var orderItems = await _orderService.GetOrderItemsAsync(order.Id, isShipEnabled: true);

                foreach (var orderItem in orderItems)
                {
                    // Only items with quantity still shippable are included, so fully shipped
                    // items add nothing.
                    if (await _orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem) is var quantity and > 0)
                    {
                        var product = await _productService.GetProductByIdAsync(orderItem.ProductId);

                        // Each line gets a warehouse picked for that quantity. Its weight is the
                        // item weight times the quantity, e.g. 0.5 × 3 = 1.5, with a missing
                        // weight counted as 0.
                        shipmentData.Add((
                            orderItem.Id,
                            quantity,
                            await GetProductWarehouseIdAsync(product, quantity),
                            (orderItem.ItemWeight ?? 0) * quantity
                        ));
                    }
                }

                if (shipmentData.Any())
                {
                    shipment = new Shipment
                    {
                        OrderId = order.Id,
                        TrackingNumber = trackingNumber,
                        TotalWeight = shipmentData.Sum(item => item.TotalWeight),
                        CreatedOnUtc = DateTime.UtcNow
                    };

                    // The shipment is inserted first so that its Id exists for the shipment items.
                    await _shipmentService.InsertShipmentAsync(shipment);

                    try
                    {
                        foreach (var data in shipmentData)
                        {
                            await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
                            {
                                ShipmentId = shipment.Id,
                                OrderItemId = data.OrderItemId,
                                Quantity = data.Quantity,
                                WarehouseId = data.WarehouseId
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // If any item insert fails, the items already saved and the shipment are
                        // deleted. The exception is then rethrown, so no partial shipment remains
                        // and the outer catch records the error.
                        var shipmentItems = await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id);
                        foreach (var shipmentItem in shipmentItems)
                        {
                            await _shipmentService.DeleteShipmentItemAsync(shipmentItem);
                        }

                        await _shipmentService.DeleteShipmentAsync(shipment);

                        throw;
                    }
                }
                else
                {
                    // With nothing left to ship, the first unshipped shipment is reused, or else
                    // the first one without tracking. Its tracking number is filled in only when
                    // it is blank and an incoming one exists.
                    shipment = shipments.FirstOrDefault(item => !item.ShippedDateUtc.HasValue) ??
                               shipments.FirstOrDefault(item => string.IsNullOrWhiteSpace(item.TrackingNumber));

                    if (shipment is not null && string.IsNullOrWhiteSpace(shipment.TrackingNumber) && !string.IsNullOrEmpty(trackingNumber))
                    {
                        shipment.TrackingNumber = trackingNumber;
                        await _shipmentService.UpdateShipmentAsync(shipment);
                    }
                }
            }

            // No shipment was created or found, so the order is only logged.
            if (shipment is null)
            {
                await LogTrackingAsync(null, MintsoftLogLevel.Warning, $"No items to ship in order {order.CustomOrderNumber}, tracking {trackingNumber}");

                return null;
            }

            record.ShipmentId = shipment.Id;
            await SaveShipmentDetailsAsync(shipment, trackingUrl, courierService);

            // Shipments that already have a shipped date are not shipped again.
            if (!shipment.ShippedDateUtc.HasValue)
               await _orderProcessingService.ShipAsync(shipment, settings.NotifyCustomerAboutShipment);

            var trackingText = string.IsNullOrEmpty(trackingNumber) ? "No tracking number" : $"tracking {trackingNumber}";

            var courierServiceText = string.IsNullOrEmpty(courierService) ? string.Empty : $", courier {courierService}";

            await AddOrderNoteAsync(order.Id, $"Shipment #{shipment.Id} ({trackingText}{courierServiceText}) created by Mintsoft extension");

            await LogTrackingAsync(shipment.Id, MintsoftLogLevel.Information,
                $"Shipping for the order #{order.CustomOrderNumber} was created, shipment #{shipment.Id} {trackingText}{courierServiceText}" + (settings.NotifyCustomerAboutShipment ? ", the customer was notified" : string.Empty));

            return null;
        }
        catch (Exception exception)
        {
            var lastError = $"Cannot create shipment for order {order.CustomOrderNumber}, {exception.Message}";

            // An error identical to the last one stored is not logged again, but LastError is
            // still saved, capped at 4000 characters.
            if (!string.Equals(record.LastError, lastError))
            {
                await _logService.LogAsync(settings, record.StoreId, MintsoftLogType.Tracking, MintsoftLogLevel.Error, lastError, exception.ToString(), orderId: order.Id);
                await _logger.ErrorAsync($"{MintsoftDefaults.SystemName} - {lastError}", exception);
            }

            record.LastError = CommonHelper.EnsureMaximumLength(lastError, 4000);
            await _orderSyncService.UpdateAsync(record);

            return lastError;
        }
    }
}
