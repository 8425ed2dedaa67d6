/*
 * Cancels uploaded orders in Mintsoft and applies Mintsoft stock levels to nopCommerce products.
 * Cancellation reads the order's sync record and, when the Mintsoft ID is missing, searches for it
 * by order number. It then reloads the Mintsoft order to check its status and only then sends the
 * cancel request, saving the outcome on the record, in an order note and in the log. Stock
 * download runs under the _lockStock semaphore, groups the enabled stores by Mintsoft account and
 * stock options, and passes each group to SyncStockLevelsAsync with shared sets of handled product
 * and combination IDs. SetStockQuantityAsync turns an absolute quantity into a change, and the
 * tracking-check helpers store a per-store UTC time as a generic attribute.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.Mintsoft.Api;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Coordinates bi-directional Mintsoft synchronisation
/// </summary>
public partial class MintsoftManager
{
    #region Utilities

    /// <summary>
    /// Cancels a Nop order in Mintsoft when allowed by the current Mintsoft status
    /// </summary>
    /// <param name="order">Nop order</param>
    /// <returns>Cancellation error, if any</returns>
    public virtual async Task<string> CancelOrderInMintsoftAsync(Order order, bool manual)
    {
        ArgumentNullException.ThrowIfNull(order);

        var settings = await LoadSettingsAsync(order.StoreId);

        // A null result means no error. Automatic calls return silently when the integration or
        // automatic cancellation is off, while manual calls fall through so the next check can
        // report why nothing was done.
        if (!manual && (!settings.Enabled || !settings.CancelOrdersInMintsoft))
            return null;

        if (!settings.Enabled || !MintsoftHttpClient.HasCredentials(settings))
            return "Mintsoft is not enabled or the API credentials are not configured.";

        var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
        // An order without a sync record is only reported as an error for manual calls.
        if (record == null)
            return manual ? "The order has not been uploaded to Mintsoft." : null;

        // The license is checked only after the local settings and record checks have passed.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return licenseError;

        // A record can hold a Mintsoft order number without an ID. The order is then looked up by
        // that number and, when found, the record is repaired as uploaded with its retry state
        // reset before cancelling.
        if (!record.MintsoftOrderId.HasValue && !string.IsNullOrEmpty(record.MintsoftOrderNumber))
        {
            var (existingOrderId, searchError) = await FindMintsoftOrderIdAsync(settings, record.MintsoftOrderNumber, order);
            // Any search error stops the cancellation; it is logged, added as an order note and
            // returned.
            if (!string.IsNullOrEmpty(searchError))
            {
                var duplicateSearchError = "Order " + order.CustomOrderNumber + " could not be cancelled because several Mintsoft orders were found: " + searchError;
                await _logService.LogAsync(settings, order.StoreId, MintsoftLogType.OrderCancel, MintsoftLogLevel.Error,
                    duplicateSearchError, orderId: order.Id);
                await AddOrderNoteAsync(order.Id, duplicateSearchError);
                return duplicateSearchError;
            }

            if (existingOrderId.HasValue)
            {
                record.MintsoftOrderId = existingOrderId;
                record.Status = MintsoftSyncStatus.Uploaded;
                // ??= keeps an existing upload time and fills it only when it is missing.
                record.UploadedOnUtc ??= DateTime.UtcNow;
                record.Attempts = 0;
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);
            }
        }

        if (!record.MintsoftOrderId.HasValue)
        {
            // A Nop order cancelled while its record is still Pending, Failed or Abandoned is
            // marked Skipped, with no next attempt time and the reason kept in LastError.
            if (order.OrderStatus == OrderStatus.Cancelled && (record.Status is MintsoftSyncStatus.Pending or MintsoftSyncStatus.Failed or MintsoftSyncStatus.Abandoned))
            {
                record.Status = MintsoftSyncStatus.Skipped;
                record.LastError = "The order was cancelled before it was uploaded to Mintsoft.";
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);
            }

            return manual ? "The order has not been uploaded to Mintsoft." : null;
        }

        // An order already cancelled in Mintsoft needs no request, so a repeated call ends here.
        if (record.Status == MintsoftSyncStatus.Cancelled)
            return manual ? "The order is already cancelled in Mintsoft." : null;

        var mintsoftOrderId = record.MintsoftOrderId.Value;
        // The Mintsoft order is reloaded because its status may have changed since the last sync.
        var orderResponse = await _mintsoftHttpClient.GetOrderAsync(settings, mintsoftOrderId);
        if (!orderResponse.IsSuccess || orderResponse.Data == null)
        {
            var error = "Order " + order.CustomOrderNumber + " could not be loaded from Mintsoft: " + orderResponse.Error;
            await _logService.LogAsync(settings, order.StoreId, MintsoftLogType.OrderCancel, MintsoftLogLevel.Error,
                error, orderResponse.FormatDetails(), order.Id);
            await AddOrderNoteAsync(order.Id, error);

            return error;
        }

        var (statuses, _) = await GetOrderStatusesAsync(settings);
        // The status ID is turned into a name using the list from GetOrderStatusesAsync. That name
        // drives the checks below and is stored on the record.
        var statusName = GetStatusName(statuses, orderResponse.Data.OrderStatusId);
        record.MintsoftStatus = statusName;

        // When the order is already cancelled in Mintsoft, the record is brought in line with no
        // note, log entry or cancel request.
        if (IsCancelledStatus(statusName))
        {
            record.Status = MintsoftSyncStatus.Cancelled;
            record.CancelledOnUtc = DateTime.UtcNow;
            await _orderSyncService.UpdateAsync(record);
            return null;
        }

        // Despatched orders, and orders whose status the settings do not allow to cancel, are left
        // alone. The update still saves the refreshed MintsoftStatus, and a warning asks for
        // manual cancellation.
        if (record.Status == MintsoftSyncStatus.Despatched || IsDespatched(orderResponse.Data, statusName) ||
            !IsCancellableStatus(settings, orderResponse.Data.OrderStatusId, statusName))
        {
            await _orderSyncService.UpdateAsync(record);
            var notCancellableError = $"Order {order.CustomOrderNumber} cannot be cancelled in Mintsoft because its status is {statusName}." +
                " Please cancel it in Mintsoft manually.";
            await _logService.LogAsync(settings, order.StoreId, MintsoftLogType.OrderCancel, MintsoftLogLevel.Warning,
                notCancellableError, orderResponse.FormatDetails(), order.Id);
            await AddOrderNoteAsync(order.Id, notCancellableError);
            return notCancellableError;
        }

        var cancelResponse = await _mintsoftHttpClient.CancelOrderAsync(settings, mintsoftOrderId);
        // Two cases count as failure: the call fails at HTTP level, or it succeeds but the body's
        // Success is not true.
        if (!cancelResponse.IsSuccess || cancelResponse.Data?.Success != true)
        {
            // An HTTP success with a rejection uses Mintsoft's message, or a default text when
            // that message is blank. An HTTP failure uses the client error.
            var failureMessage = cancelResponse.IsSuccess
                ? string.IsNullOrWhiteSpace(cancelResponse.Data?.Message)
                    ? "The cancellation was rejected by Mintsoft."
                    : cancelResponse.Data.Message
                : cancelResponse.Error;
            var error = "Order " + order.CustomOrderNumber + " could not be cancelled in Mintsoft: " + failureMessage;
            // LastError is capped at 4000 characters before it is saved.
            record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            await _orderSyncService.UpdateAsync(record);
            await _logService.LogAsync(settings, order.StoreId, MintsoftLogType.OrderCancel, MintsoftLogLevel.Error,
                error, cancelResponse.FormatDetails(), order.Id);
            await AddOrderNoteAsync(order.Id, error);

            return error;
        }

        // On success the stored status becomes the cancelled name, while the note and log still
        // quote the status seen before cancelling.
        record.Status = MintsoftSyncStatus.Cancelled;
        record.MintsoftStatus = MintsoftDefaults.CancelledStatusName;
        record.CancelledOnUtc = DateTime.UtcNow;
        record.LastError = null;
        await _orderSyncService.UpdateAsync(record);
        await AddOrderNoteAsync(order.Id,
            $"Mintsoft order #{mintsoftOrderId} was cancelled. Previous Mintsoft status: {statusName}.");
        await _logService.LogAsync(settings, order.StoreId, MintsoftLogType.OrderCancel, MintsoftLogLevel.Information,
            $"Order {order.CustomOrderNumber} was cancelled in Mintsoft. Previous status: {statusName}.",
            cancelResponse.FormatDetails(), order.Id);

        return null;
    }

    /// <summary>
    /// Sets the complete stock quantity for a product or combination
    /// </summary>
    protected virtual async Task SetStockQuantityAsync(StockItem item, int quantity, string message)
    {
        // The target is an absolute quantity. The method derives the change from the current stock
        // and returns when it is zero, so repeating a call with the same quantity writes nothing.
        // A missing product also returns at once.
        var product = await _productService.GetProductByIdAsync(item.ProductId);
        if (product == null)
            return;

        if (item.CombinationId.HasValue)
        {
            var combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(item.CombinationId.Value);
            // A missing combination falls back to the target quantity, which gives a change of 0
            // and an early return. Example: stock 5 and target 8 give a change of 3.
            var combinationChange = quantity - (combination?.StockQuantity ?? quantity);

            if (combinationChange == 0)
                return;

            // When no attribute value is associated to another product, the change goes through
            // AdjustInventoryAsync with the combination's attribute XML.
            if (!(await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml))
                .Any(static value => value.AttributeValueType == AttributeValueType.AssociatedToProduct))
            {
                await _productService.AdjustInventoryAsync(product, combinationChange, combination.AttributesXml, message);
                return;
            }

            // Otherwise the combination quantity is written directly, and the stock history entry
            // is added here with the change and the new quantity.
            combination.StockQuantity = quantity;
            await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
            await _productService.AddStockQuantityHistoryEntryAsync(product, combinationChange, quantity, 0, message,
                combination.Id);

            return;
        }

        var previousQuantity = product.StockQuantity;
        // For a product without a combination, previous -2 and target 3 give a change of 5.
        var change = quantity - previousQuantity;
        if (change == 0)
            return;

        await _productService.AdjustInventoryAsync(product, change, string.Empty, message);

        // Back-in-stock notifications go out only when stock moves from zero or below to above
        // zero. The product must be published and not deleted, allow subscriptions and have no
        // backorders. The example above qualifies.
        if (product.BackorderMode == BackorderMode.NoBackorders && product.AllowBackInStockSubscriptions &&
            previousQuantity <= 0 && quantity > 0 && product.Published && !product.Deleted)
        {
            await _backInStockSubscriptionService.SendNotificationsToSubscribersAsync(product);
        }
    }

    /// <summary>
    /// Downloads account-level stock from Mintsoft and applies it to all mapped stores
    /// </summary>
    /// <param name="storeId">Optional store ID</param>
    /// <param name="waitForRun">Whether to wait for a busy run</param>
    /// <returns>Run result</returns>
    public virtual async Task<MintsoftRunResult> DownloadStockAsync(int? storeId = null, bool waitForRun = false)
    {
        // Only stores with DownloadStock enabled are synced. Errors are collected in the result
        // instead of being thrown.
        var result = new MintsoftRunResult();

        // Without waitForRun the wait is zero, so the call returns IsBusy at once when another
        // stock run holds the lock; with it the call waits up to ManualRunWait. The finally block
        // releases the lock only after it was acquired.
        if (!await _lockStock.WaitAsync(waitForRun ? MintsoftDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;

            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var stores = await GetEnabledStoresAsync(storeId, settings => settings.DownloadStock);
            if (!stores.Any())
                return result;

            var allStores = await _storeService.GetAllStoresAsync();
            // Filtering by store is passed on only when the installation has more than one store.
            var filterByStore = allStores.Count > 1;
            var items = await GetProductsStockAsync();
            // These sets are created once and shared by all account groups instead of per group.
            var handledProductIds = new HashSet<int>();
            var handledCombinationIds = new HashSet<int>();
            // Stores with the same account key, stock warehouse, stock level type and
            // DeductNotUploadedOrders flag form one group, and each group is synced once. Example:
            // two stores on one account and warehouse with equal options make a single group.
            var accounts = stores
                .GroupBy(static item => $"{MintsoftHttpClient.GetAccountKey(item.Settings)}|{item.Settings.StockWarehouseId}|{(int)item.Settings.StockLevelType}|{item.Settings.DeductNotUploadedOrders}")
                .Select(static group => group.ToList())
                .ToList();

            foreach (var account in accounts)
            {
                // A failure in one group is recorded against its first store and its settings, and
                // the remaining groups still run.
                try
                {
                    await SyncStockLevelsAsync(account, result, filterByStore, items, handledCombinationIds, handledProductIds);
                }
                catch (Exception ex)
                {
                    var (store, settings) = account.First();
                    result.Errors.Add($"{store.Name}: {ex.Message}");
                    await _logService.LogAsync(settings, store.Id, MintsoftLogType.Stock, MintsoftLogLevel.Error,
                        "Stock synchronisation failed for store " + store.Name + ": " + ex.Message, ex.ToString());
                }
            }
        }
        finally
        {
            _lockStock.Release();
        }

        return result;
    }

    /// <summary>
    /// Gets the last check time for one store
    /// </summary>
    protected async Task<DateTime?> GetLastTrackingCheckAsync(Store store)
    {
        // A missing or unparsable attribute gives null; parsed values are read and returned as
        // UTC.
        return DateTime.TryParse(await _genericAttributeService.GetAttributeAsync<string>(store,
            MintsoftDefaults.StoreLastTrackingCheckAttribute), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ? value : null;
    }

    /// <summary>
    /// Saves the last check time for one store
    /// </summary>
    protected async Task SaveLastTrackingCheckAsync(Store store, DateTime checkedOnUtc)
    {
        // The round-trip "O" format with the invariant culture lets the reader above parse the
        // value back exactly.
        await _genericAttributeService.SaveAttributeAsync(store, MintsoftDefaults.StoreLastTrackingCheckAttribute,
            checkedOnUtc.ToString("O", CultureInfo.InvariantCulture));
    }

    #endregion
}
