/*
 * Works out how much stock is held by orders that are not yet uploaded, and picks a warehouse for
 * a shipped quantity. For the first, it takes the given stores, queries their open, unshipped
 * orders inside a time window, and drops pickup orders where a store's settings skip them. It then
 * removes orders the sync service reports as uploaded. The remaining orders' items are read in
 * batches and their quantities are summed per product or per attribute combination. The warehouse
 * helper is separate: it reads only the product and its warehouse inventory records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Mintsoft;
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Microsoft.Extensions.Http;
using Nop.Core.Domain.Shipping;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using MelveVo.Plugin.Misc.Mintsoft.Services;

namespace MelveVo.Plugin.Misc.Mintsoft.Services
{
    public partial class MintsoftManager
    {
        /// <summary>
        /// Returns two maps: product id to quantity for products managed by stock, and combination
        /// id to quantity for products managed by attributes. Example: pending orders holding 2 and
        /// 3 of stock-managed product 7 give simpleProducts[7] = 5. Products with any other
        /// inventory method add nothing, and both maps are empty when no order qualifies.
        /// </summary>
        private async Task<(Dictionary<int, int>, Dictionary<int, int>)> GetPendingOrderItemsWithoutShipmentAsync(IList<(Store Store, MintsoftSettings Settings)> stores)
        {
            Dictionary<int, int> simpleProducts = new Dictionary<int, int>();
            Dictionary<int, int> attributedProducts = new Dictionary<int, int>();

            var storeIds = stores.Select((item) => item.Store.Id).ToArray();
            // Each store must appear once in stores, because ToDictionary throws ArgumentException
            // on a duplicate store id.
            var settingsByStore = stores.ToDictionary((item) => item.Store.Id, (item) => item.Settings);

            // The enums are cast to int so the query compares the stored id columns directly.
            var cancelledId = (int)OrderStatus.Cancelled;
            var completeId = (int)OrderStatus.Complete;
            var notYetShippedId = (int)ShippingStatus.NotYetShipped;

            // Orders created before this point are not counted, even if they are still pending.
            var fromUtc = DateTime.UtcNow.Subtract(MintsoftDefaults.NotUploadedOrdersWindow);
            var pendingOrders = await _orderRepository.Table
                .Where((order) => storeIds.Contains(order.StoreId) &&
                                  !order.Deleted &&
                                  order.CreatedOnUtc >= fromUtc &&
                                  order.OrderStatusId != cancelledId &&
                                  order.OrderStatusId != completeId &&
                                  order.ShippingStatusId == notYetShippedId)
                .Select((order) => new
                {
                    order.Id,
                    order.StoreId,
                    order.PickupInStore,
                    order.CreatedOnUtc
                })
                .ToListAsync();

            // This filter runs in memory after the query because it needs each order's store
            // settings. An order is kept unless it is a pickup order and its store skips pickup
            // orders.
            var uploadableOrderIds = pendingOrders
                .Where((order) =>
                {
                    // The key always exists, because the query only returned orders whose StoreId
                    // is in storeIds.
                    var settings = settingsByStore[order.StoreId];
                    return !order.PickupInStore || !settings.SkipPickupInStoreOrders;
                })
                .Select((order) => order.Id)
                .ToList();

            // Returning early here avoids asking the sync service about an empty id list.
            if (!uploadableOrderIds.Any())
            {
                return (simpleProducts, attributedProducts);
            }

            var uploadedOrderIds = await _orderSyncService.GetUploadedOrderIdsAsync(uploadableOrderIds);
            // Only orders with no upload record are counted, so orders already uploaded are not
            // deducted a second time.
            var notUploadedOrderIds = uploadableOrderIds.Where((orderId) => !uploadedOrderIds.Contains(orderId)).ToList();

            // Batches of 1000 keep the id list in each Contains query bounded.
            foreach (var chunk in notUploadedOrderIds.Chunk(1000))
            {
                var orderItems = await _orderItemRepository.Table
                    .Where((orderItem) => chunk.Contains(orderItem.OrderId))
                    .Select((orderItem) => new
                    {
                        orderItem.ProductId,
                        orderItem.Quantity,
                        orderItem.AttributesXml
                    })
                    .ToListAsync();

                foreach (var orderItem in orderItems)
                {
                    var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                    // Items whose product can no longer be loaded are skipped.
                    if (product == null)
                    {
                        continue;
                    }

                    if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
                    {
                        // GetValueOrDefault starts at 0, so quantities add up across items and
                        // orders.
                        simpleProducts[product.Id] = simpleProducts.GetValueOrDefault(product.Id) + orderItem.Quantity;
                    }
                    else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
                    {
                        var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, orderItem.AttributesXml);

                        // If no combination matches the item's attributes XML, its quantity is
                        // dropped.
                        if (combination != null)
                        {
                            attributedProducts[combination.Id] = attributedProducts.GetValueOrDefault(combination.Id) + orderItem.Quantity;
                        }
                    }
                }
            }

            return (simpleProducts, attributedProducts);
        }

        /// <summary>
        /// Gets product warehouse id
        /// </summary>
        /// <param name="product">Product</param>
        /// <param name="quantity">Quantity</param>
        /// <returns>Product warehouse id</returns>
        /// <remarks>
        /// If product multiple warehouses setting is disabled, acts as wrapper for Product.WarehouseId and quantity is ignored.
        /// </remarks>
        private async Task<int> GetProductWarehouseIdAsync(Product product, int quantity)
        {
            // A null product makes the first test true and yields 0. Otherwise the product's own
            // WarehouseId is used unless it manages stock across several warehouses.
            if (product?.ManageInventoryMethod != ManageInventoryMethod.ManageStock || !product.UseMultipleWarehouses)
            {
                return product?.WarehouseId ?? 0;
            }

            var result = await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id);
            // The first record whose free stock (stock minus reserved) covers the quantity wins,
            // and failing that the record with the most free stock. Example: free 2 and 10 with
            // quantity 5 picks the second; quantity 12 also picks it, being the largest. With no
            // records the product's WarehouseId is returned.
            var record = result.FirstOrDefault((record) => record.StockQuantity - record.ReservedQuantity >= quantity)
                ?? result.OrderByDescending((record) => record.StockQuantity - record.ReservedQuantity).FirstOrDefault();

            return record?.WarehouseId ?? product.WarehouseId;
        }
    }
}
