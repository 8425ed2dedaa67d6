using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.Mintsoft.Api;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Synchronizes product stock quantities from Mintsoft into nopCommerce.
///
/// For every product SKU the manager fetches the current stock level from Mintsoft and writes
/// it into the matching product, or combination override stock quantity in nopCommerce. When
/// <see cref="MintsoftSettings.DeductNotUploadedOrders"/> is enabled the quantities of orders not yet
/// uploaded to Mintsoft are deducted from the Mintsoft level.
/// </summary>
public partial class MintsoftManager
{
    private async Task SyncStockLevelsAsync(IList<(Store Store, MintsoftSettings Settings)> stores, MintsoftRunResult result,
        bool filterByStore, IList<StockItem> items, HashSet<int> handledCombinationIds, HashSet<int> handledProductIds)
    {
        var (primaryStore, primarySettings) = stores.First();

        var storeList = string.Join(", ", stores.Select(item => $"\"{item.Store.Name}\""));

        //minsoft returns a list with all skus in stock
        var stockResponse = await _mintsoftHttpClient.GetStockLevelsAsync(primarySettings);
        if (!stockResponse.IsSuccess)
        {
            result.Failed++;
            result.Errors.Add($"{storeList}: {stockResponse.Error}");

            await _logService.LogAsync(primarySettings,
                primaryStore.Id,
                MintsoftLogType.Stock,
                MintsoftLogLevel.Error,
                $"Stock sync failed for stores {storeList}: {stockResponse.Error}",
                stockResponse.FormatDetails(),
                0,
                null);
            return;
        }

        var stockLevels = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase); // sku => stock level in mintsoft
        foreach (var stockLevel in stockResponse.Data ?? [])
        {
            var sku = stockLevel.SKU?.Trim();
            if (string.IsNullOrEmpty(sku))
                continue;

            var level = primarySettings.StockLevelType == StockLevelType.Total
                ? stockLevel.TotalStockLevel
                : stockLevel.Level;

            stockLevels[sku] = stockLevels.GetValueOrDefault(sku) + level;
        }

        //products that are limited to any of the configured stores -- only those may be updated
        var limitedProductIds = new HashSet<int>();
        if (filterByStore)
        {
            //resolve the stores by ids to filter products by
            var storeIds = stores.Select(item => item.Store.Id).ToArray();

            limitedProductIds = (await _storeMappingRepository.Table
                .Where(mapping => mapping.EntityName == nameof(Product) && storeIds.Contains(mapping.StoreId))
                .Select(mapping => mapping.EntityId)
                .ToListAsync()).ToHashSet();
        }

        //quantities of orders that were not uploaded to Mintsoft yet
        var (notUploadedProductQuantities, notUploadedCombinationQuantities) = primarySettings.DeductNotUploadedOrders
            ? await GetPendingOrderItemsWithoutShipmentAsync(stores)
            : (new Dictionary<int, int>(), new Dictionary<int, int>());

        //cache the log message resources, sync runs for every configured item
        var stockChangeMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Stock.MissingInMintsoft");

        var changedSkuLogs = new List<string>();    //skus whose stock quantity was changed
        var missingInMintsoft = new List<string>(); //skus absent from mintsoft inventory
        var multipleWarehouseSkus = new List<string>(); //skus of products that use multiple warehouses
        var failedSkus = new List<string>();        //skus that failed to update in nopCommerce

        var processed = 0;

        //items, collected for sync, are not distinct -- a sku can appear both as a product and as a combination,
        //and configs of several stores may intersect. Every product and combination is updated at most once,
        //the first matching config wins
        foreach (var stockItem in items)
        {
            if (filterByStore && stockItem.LimitedToStores && !limitedProductIds.Contains(stockItem.ProductId))
                continue;

            var sku = stockItem.Sku.Trim();

            if (!stockLevels.TryGetValue(sku, out var mintsoftStockLevel)) //not in mintsoft inventory, leave the product untouched
            {
                missingInMintsoft.Add(sku);
                continue;
            }

            //the first matching synced item can be taken if another config uses the same combination id
            var isAlreadyHandled = stockItem.CombinationId is null
                ? !handledProductIds.Add(stockItem.ProductId)
                : !handledCombinationIds.Add(stockItem.CombinationId.Value);

            if (isAlreadyHandled)
                continue;

            processed++;

            if (stockItem.CombinationId is null && stockItem.UseMultipleWarehouses)
            {
                //nopCommerce must then modify quantities on warehouses, not only the overall stock
                multipleWarehouseSkus.Add(sku);
                continue;
            }

            var notUploadedQuantity = stockItem.CombinationId is null
                ? notUploadedProductQuantities.GetValueOrDefault(stockItem.ProductId)
                : notUploadedCombinationQuantities.GetValueOrDefault(stockItem.CombinationId.Value);

            //the quantity is absolute in mintsoft, deducting the not uploaded orders is done on this side
            var synchronizedStockQuantity = Math.Max(0, mintsoftStockLevel - notUploadedQuantity);

            if (synchronizedStockQuantity == stockItem.StockQuantity)
                continue;

            try
            {
                await SetStockQuantityAsync(stockItem, synchronizedStockQuantity, stockChangeMessage);

                result.Succeeded++;

                changedSkuLogs.Add($"{sku}: {stockItem.StockQuantity} -> {synchronizedStockQuantity}" +
                    (notUploadedQuantity > 0 ? $" (mintsoft {mintsoftStockLevel} - not uploaded {notUploadedQuantity})" : string.Empty));
            }
            catch (Exception exception)
            {
                result.Failed++;
                failedSkus.Add($"{sku}: {exception.Message}");
            }
        }

        result.Processed += processed;
        result.Skipped += missingInMintsoft.Count;

        var summary = $"Stores {storeList}: {stockLevels.Count} skus in mintsoft, {processed} matched in nopCommerce, " +
            $"{changedSkuLogs.Count} {(changedSkuLogs.Count == 1 ? "sku" : "skus")} changed, {missingInMintsoft.Count} skipped as out of mintsoft inventory";

        await LogMessageAsync(primarySettings, $"Stock sync. {summary}");

        if (changedSkuLogs.Any())
        {
            await _logService.LogAsync(primarySettings,
                primaryStore.Id,
                MintsoftLogType.Stock,
                MintsoftLogLevel.Information,
                summary,
                string.Join(Environment.NewLine, changedSkuLogs.Take(MintsoftDefaults.MaxLoggedSkus)) +
                    (changedSkuLogs.Count > MintsoftDefaults.MaxLoggedSkus
                        ? $"{Environment.NewLine}...and {changedSkuLogs.Count - MintsoftDefaults.MaxLoggedSkus} more"
                        : string.Empty),
                0,
                changedSkuLogs.Count == 1 ? changedSkuLogs[0].Split(':')[0] : null);
        }

        if (failedSkus.Any())
        {
            await _logService.LogAsync(primarySettings,
                primaryStore.Id,
                MintsoftLogType.Stock,
                MintsoftLogLevel.Error,
                $"Stock sync. {failedSkus.Count} skus were not updated in nopCommerce",
                string.Join(Environment.NewLine, failedSkus.Take(MintsoftDefaults.MaxLoggedSkus)),
                0,
                failedSkus.Count == 1 ? failedSkus[0].Split(':')[0] : null);
        }

        missingInMintsoft.Sort(StringComparer.InvariantCultureIgnoreCase);
        multipleWarehouseSkus.Sort(StringComparer.InvariantCultureIgnoreCase);

        var skusHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join(",", missingInMintsoft) + "|" + string.Join(",", multipleWarehouseSkus))));

        var lastHash = await _genericAttributeService.GetAttributeAsync<string>(primaryStore, MintsoftDefaults.StoreMissingSkusHashAttribute);
        if (string.Equals(skusHash, lastHash, StringComparison.Ordinal))
            return;

        await _genericAttributeService.SaveAttributeAsync(primaryStore, MintsoftDefaults.StoreMissingSkusHashAttribute, skusHash);

        if (missingInMintsoft.Any())
        {
            await _logService.LogAsync(primarySettings,
                primaryStore.Id,
                MintsoftLogType.Stock,
                MintsoftLogLevel.Warning,
                $"{missingInMintsoft.Count} skus were not found in mintsoft inventory" + (missingInMintsoft.Count == 1 ? $": {missingInMintsoft[0]}" : string.Empty),
                string.Join(Environment.NewLine, missingInMintsoft.Take(MintsoftDefaults.MaxLoggedSkus)) +
                    (missingInMintsoft.Count > MintsoftDefaults.MaxLoggedSkus
                        ? $"{Environment.NewLine}...and {missingInMintsoft.Count - MintsoftDefaults.MaxLoggedSkus} more" : string.Empty),
                0,
                missingInMintsoft.Count == 1 ? missingInMintsoft[0] : null);
        }

        if (multipleWarehouseSkus.Any())
        {
            await _logService.LogAsync(primarySettings,
                primaryStore.Id,
                MintsoftLogType.Stock,
                MintsoftLogLevel.Warning,
                $"{multipleWarehouseSkus.Count} skus of products that use multiple warehouses were not updated",
                string.Join(Environment.NewLine, multipleWarehouseSkus.Take(MintsoftDefaults.MaxLoggedSkus)),
                0,
                multipleWarehouseSkus.Count == 1 ? multipleWarehouseSkus[0] : null);
        }
    }
}
