/*
 * Queues orders for Mintsoft and uploads them, tracking each order's progress in a single sync
 * record. UploadOrdersAsync holds the upload lock and, for each enabled store, may first enqueue
 * new orders; it then passes each due record to UploadRecordAsync. UploadRecordAsync validates the
 * order and builds the request. It then searches Mintsoft for the order number before creating an
 * order, and searches again after a stock-related rejection. Every failure goes through
 * FailUploadAsync, which counts the attempt and either schedules a retry or abandons the record.
 * QueueOrdersAsync clears a record's retry state so that a later run picks it up again.
 */
using System.Net;
using System.Net.Http;
using MelveVo.Plugin.Misc.Mintsoft.Api;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

public partial class MintsoftManager
{
    #region Utilities

    /// <summary>
    /// Emits a warning log entry when an order has no billing address in Mintsoft.
    /// </summary>
    protected virtual async Task CheckBillingAddressAsync(MintsoftSettings settings, Order order, int mintsoftOrderId)
    {
        // The warning is issued once per account key, not once per order; after the flag is set,
        // later orders on the same account skip the billing lookup entirely.
        var accountKey = MintsoftHttpClient.GetAccountKey(settings);

        if (_loggedWarnings.ContainsKey(accountKey))
            return;

        var response = await _mintsoftHttpClient.GetBillingAddressAsync(settings, mintsoftOrderId);

        // Other failed responses leave the flag unset, so the check is repeated for a later order;
        // a 404 counts as an answer and is treated as "no billing address".
        if (!response.IsSuccess && response.StatusCode != (int)HttpStatusCode.NotFound)
            return;

        _loggedWarnings[accountKey] = true;

        var billing = response.Data;

        // When Data is null, as after a 404, both null-conditional checks see an empty value, so
        // the manual-update warning is logged.
        if (!string.IsNullOrWhiteSpace(billing?.Address1) || !string.IsNullOrWhiteSpace(billing?.PostCode))
            await LogMessageAsync(settings, $"Order {order.CustomOrderNumber}: Mintsoft returned a billing address; the plugin does not write these for Mintsoft 'enhanced' orders.");
        else
            await _logService.LogAsync(settings, order.StoreId, MintsoftLogType.OrderUpload, MintsoftLogLevel.Warning,
                $"Order {order.CustomOrderNumber} needs its billing address updating in Mintsoft manually.",
                response.FormatDetails(), order.Id);
    }

    /// <summary>
    /// Returns the order's existing record unchanged; the status argument applies only when a new
    /// record is inserted.
    /// </summary>
    protected virtual async Task<MintsoftOrderSync> GetOrCreateRecordAsync(Order order, MintsoftSyncStatus status)
    {
        var record = await _orderSyncService.GetByOrderIdAsync(order.Id);

        if (record != null)
            return record;

        var now = DateTime.UtcNow;

        record = new MintsoftOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            Status = status,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };

        // Any exception from the insert is handled by reading the record again. If a record now
        // exists it is returned; otherwise a NopException is thrown and the original exception is
        // not rethrown.
        try
        {
            await _orderSyncService.InsertAsync(record);
        }
        catch
        {
            record = await _orderSyncService.GetByOrderIdAsync(order.Id)
                ?? throw new NopException($"No Mintsoft record exists for order #{order.Id}");
        }

        return record;
    }

    /// <summary>
    /// Records a failed upload attempt and schedules the next one.
    /// </summary>
    protected virtual async Task<string> FailUploadAsync(MintsoftOrderSync record, Order order, MintsoftSettings settings, string error, string details)
    {
        // A MaxUploadAttempts of zero or less is treated as 1, so the first failure abandons the
        // record.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

        record.Attempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        if (record.Attempts >= maxAttempts)
        {
            record.Status = MintsoftSyncStatus.Abandoned;
            record.NextAttemptOnUtc = null;
        }
        else
        {
            record.Status = MintsoftSyncStatus.Failed;
            // Attempt n uses RetryDelays[n-1], and later attempts reuse the last delay; with three
            // delays, attempt 2 uses index 1 and attempt 5 uses index 2.
            record.NextAttemptOnUtc = DateTime.UtcNow.Add(MintsoftDefaults.RetryDelays[Math.Min(record.Attempts, MintsoftDefaults.RetryDelays.Length) - 1]);
        }

        await _orderSyncService.UpdateAsync(record);

        // The order is null when it was deleted or when UploadOrdersAsync calls this method after
        // an exception, so the log falls back to the order ID.
        var orderNumber = order?.CustomOrderNumber ?? $"#{record.OrderId}";

        await _logService.LogAsync(settings, record.StoreId, MintsoftLogType.OrderUpload, MintsoftLogLevel.Error,
            $"Could not upload the order '{orderNumber}' to Mintsoft (attempt {record.Attempts} of {maxAttempts}): {error}", details, record.OrderId);

        if (record.Status == MintsoftSyncStatus.Abandoned)
            await AddOrderNoteAsync(record.OrderId, $"Uploading the order to Mintsoft failed {record.Attempts} times and has been abandoned. {error} To retry: open the order's Mintsoft section and click 'Re-queue the order'.");

        // The error is returned unchanged so callers can pass it straight on as their own result.
        return error;
    }

    /// <summary>
    /// Uploads a single order. Returns the error message, or null when the order was uploaded.
    /// </summary>
    protected virtual async Task<string> UploadRecordAsync(MintsoftOrderSync record, MintsoftSettings settings)
    {
        // A record that is already linked to a Mintsoft order needs nothing more and is reported
        // as a success.
        if (record.MintsoftOrderId != null)
            return null;

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);

        if (order == null || order.Deleted)
            return await FailUploadAsync(record, order, settings, "The order was deleted in nopCommerce.", null);

        if (order.OrderStatus == OrderStatus.Cancelled)
            return await FailUploadAsync(record, order, settings, "The order is cancelled.", null);

        // A non-empty value in either of the two error strings counts as a failed attempt before
        // anything is sent to Mintsoft.
        var (request, outcome, workflowError) = await CreateNewOrderAsync(order, settings);

        if (!string.IsNullOrEmpty(workflowError))
            return await FailUploadAsync(record, order, settings, workflowError, null);

        if (!string.IsNullOrEmpty(outcome))
            return await FailUploadAsync(record, order, settings, outcome, null);

        // The order number is stored before the search, so it is persisted even when a later step
        // fails, because FailUploadAsync also updates the record.
        record.MintsoftOrderNumber = request.OrderNumber;

        // If an order with this number is already found in Mintsoft, the record is linked to it
        // instead of a second order being created.
        var (existingOrderId, searchError) = await FindMintsoftOrderIdAsync(settings, request.OrderNumber, order);

        if (!string.IsNullOrEmpty(searchError))
            return await FailUploadAsync(record, order, settings, searchError, null);

        if (existingOrderId != null)
        {
            await CompleteUploadAsync(order, settings, record, existingOrderId.Value, null, "The order was already in Mintsoft.", null);
            return null;
        }

        var response = await _mintsoftHttpClient.CreateOrderAsync(settings, request);
        var results = ParseNewOrderResults(response.Data);
        // Only the first parsed result that reports success with a positive OrderId counts as
        // created.
        var result = results.FirstOrDefault(r => r.Success && r.OrderId > 0);

        if (response.IsSuccess && result != null)
        {
            await CompleteUploadAsync(order, settings, record, result.OrderId, result.OrderStatus, null, response.FormatDetails());
            return null;
        }

        // An HTTP failure uses the response error. Otherwise the first non-blank result message is
        // used, with a generic rejection text as the fallback.
        var uploadError = !response.IsSuccess
            ? response.Error
            : results.Select(result => result.Message).FirstOrDefault(message => !string.IsNullOrWhiteSpace(message)) ?? "Mintsoft rejected the order.";

        // An error that mentions "depleted" or "in stock" triggers a second search by order
        // number. A match is linked as uploaded; if the search itself fails, its error is appended
        // to the upload error.
        if (uploadError.Contains("depleted", StringComparison.InvariantCultureIgnoreCase) ||
            uploadError.Contains("in stock", StringComparison.InvariantCultureIgnoreCase))
        {
            var verification = await FindMintsoftOrderIdAsync(settings, request.OrderNumber, order);

            if (verification.MintsoftOrderId != null)
            {
                await CompleteUploadAsync(order, settings, record, verification.MintsoftOrderId.Value, null, "The order was found in Mintsoft after an uncertain response.", response.FormatDetails());
                return null;
            }

            if (!string.IsNullOrEmpty(verification.Error))
                uploadError += $" The confirmation check also failed: {verification.Error}";
        }

        return await FailUploadAsync(record, order, settings, uploadError, response.FormatDetails());
    }

    #endregion

    #region Methods

    /// <summary>
    /// Uploads the orders to Mintsoft that are queued or due for a retry, and queues the orders
    /// that have not been uploaded yet when the automatic method is selected.
    /// </summary>
    public virtual async Task<MintsoftRunResult> UploadOrdersAsync(int? storeId = null, bool waitForRun = false)
    {
        var result = new MintsoftRunResult();

        //A manual run waits a few seconds for an automatic run to finish rather than reporting
        //'busy' immediately, which a fast automatic run would otherwise cause
        if (!await _lockUpload.WaitAsync(waitForRun ? MintsoftDefaults.ManualRunWait : TimeSpan.Zero))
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

            // A failure in one store is caught and logged below, so the remaining stores are still
            // processed.
            foreach (var (store, settings) in await GetEnabledStoresAsync(storeId))
            {
                try
                {
                    //Queue the orders that have not been uploaded yet
                    if (settings.OrderUploadMode == OrderUploadMode.Automatic)
                    {
                        // In automatic mode each run enqueues at most UploadBatchSize orders as
                        // Pending records; orders that already have a record keep their current
                        // status.
                        var orderIds = await _orderSyncService.GetOrderIdsToUploadAsync(store.Id, settings.UploadOrdersFromDateUtc, settings.UploadAuthorizedOrders, settings.SkipPickupInStoreOrders, MintsoftDefaults.UploadBatchSize);

                        foreach (var order in await _orderService.GetOrdersByIdsAsync(orderIds.ToArray()))
                            await GetOrCreateRecordAsync(order, MintsoftSyncStatus.Pending);
                    }

                    var records = await _orderSyncService.GetDueAsync(store.Id, DateTime.UtcNow, MintsoftDefaults.UploadBatchSize);

                    if (!records.Any())
                        continue;

                    foreach (var record in records)
                    {
                        result.Processed++;

                        string error;
                        // An exception for a single record is turned into a failed attempt with a
                        // null order, so the rest of the batch still runs.
                        try
                        {
                            error = await UploadRecordAsync(record, settings);
                        }
                        catch (Exception exception)
                        {
                            error = await FailUploadAsync(record, null, settings, exception.Message, exception.ToString());
                        }

                        // An empty error counts as success. A Skipped record is counted
                        // separately, and everything else counts as failed, including abandoned
                        // records.
                        if (string.IsNullOrEmpty(error))
                            result.Succeeded++;
                        else if (record.Status == MintsoftSyncStatus.Skipped)
                            result.Skipped++;
                        else
                            result.Failed++;
                    }
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{store.Name} could not be synchronised: {exception.Message}");

                    await _logService.LogAsync(settings, store.Id, MintsoftLogType.OrderUpload, MintsoftLogLevel.Error,
                        $"The order synchronisation failed for the store '{store.Name}': {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _lockUpload.Release();
        }

        return result;
    }

    /// <summary>
    /// Queues orders for the automatic uploader.
    /// </summary>
    public virtual async Task<(int Queued, int Skipped)> QueueOrdersAsync(IList<int> orderIds)
    {
        var queued = 0;
        var settingsByStore = new Dictionary<int, MintsoftSettings>();
        // Duplicate IDs are removed so each order is handled once. For example, [5, 5, 7] becomes
        // two IDs, and if order 7 is cancelled the result is one queued and one skipped.
        var ids = orderIds.Distinct().ToArray();

        foreach (var order in await _orderService.GetOrdersByIdsAsync(ids))
        {
            if (order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
                continue;

            // Settings are cached in the dictionary, so each store's settings load only once per
            // call.
            if (!settingsByStore.TryGetValue(order.StoreId, out var settings))
            {
                settings = await LoadSettingsAsync(order.StoreId);
                settingsByStore[order.StoreId] = settings;
            }

            if (!settings.Enabled || !MintsoftHttpClient.HasCredentials(settings))
                continue;

            var record = await GetOrCreateRecordAsync(order, MintsoftSyncStatus.Pending);

            //An order that is already in Mintsoft is not queued again
            if (record.MintsoftOrderId != null)
                continue;

            // The retry state is cleared so the record starts over as a fresh pending upload with
            // no attempts and no scheduled retry time.
            record.Status = MintsoftSyncStatus.Pending;
            record.Attempts = 0;
            record.LastError = null;
            record.NextAttemptOnUtc = null;

            await _orderSyncService.UpdateAsync(record);
            queued++;
        }

        // Every distinct ID that was not queued is counted as skipped, whatever the reason.
        return (queued, ids.Length - queued);
    }

    #endregion
}
