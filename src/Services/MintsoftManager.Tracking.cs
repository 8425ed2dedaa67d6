using MelveVo.Plugin.Misc.Mintsoft.Api;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Newtonsoft.Json;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Provides the Mintsoft integration functionality.
/// </summary>
public partial class MintsoftManager
{
    #region Shipment

    /// <summary>
    /// Saves the tracking URL and the courier service reported by Mintsoft (if any), and keeps them visible
    /// too – in the admin comment of the shipment.
    /// </summary>
    /// <param name="shipment">Shipment</param>
    /// <param name="trackingUrl">Tracking URL (empty if not received from Mintsoft)</param>
    /// <param name="courierService">Courier service (empty if not received from Mintsoft)</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected async Task SaveShipmentDetailsAsync(Shipment shipment, string? trackingUrl, string? courierService)
    {
        if (!string.IsNullOrEmpty(trackingUrl))
            await _genericAttributeService.SaveAttributeAsync(shipment, MintsoftDefaults.ShipmentTrackingUrlAttribute,
                trackingUrl);
        if (!string.IsNullOrEmpty(courierService))
            await _genericAttributeService.SaveAttributeAsync(shipment, MintsoftDefaults.ShipmentCourierServiceAttribute,
                courierService);
        var details = new List<string>();
        if (!string.IsNullOrEmpty(courierService))
            details.Add("Courier service: " + courierService);
        if (!string.IsNullOrEmpty(trackingUrl))
            details.Add("Tracking URL: " + trackingUrl);
        if (!details.Any())
            return;
        var note = "Mintsoft despatch – " + string.Join(", ", details);
        if ((shipment.AdminComment ?? string.Empty).Contains(note, StringComparison.InvariantCultureIgnoreCase))
            return;
        shipment.AdminComment = string.IsNullOrWhiteSpace(shipment.AdminComment)
             ? note : shipment.AdminComment + Environment.NewLine + note;
        await _shipmentService.UpdateShipmentAsync(shipment);
    }

    #endregion

    #region Tracking download

    /// <summary>
    /// Applies the Mintsoft order status to the synchronization record and applies the despatch
    /// once the Mintsoft order has been reported shipped; a cancelled Mintsoft order is recorded as cancelled.
    /// </summary>
    /// <param name="record">Synchronization record</param>
    /// <param name="mintsoftOrder">Mintsoft order</param>
    /// <param name="settings">Mintsoft settings</param>
    /// <param name="statuses">Mintsoft order statuses</param>
    /// <returns>Whether the despatch was applied, and the error message in case applying it failed</returns>
    protected virtual async Task<(bool Despatched, string? Error)> ApplyMintsoftOrderAsync(MintsoftOrderSync record,
        MintsoftOrder mintsoftOrder, MintsoftSettings settings, IList<MintsoftOrderStatus> statuses)
    {
        string? statusName = GetStatusName(statuses, mintsoftOrder.OrderStatusId);
        bool statusChanged = !string.Equals(record.MintsoftStatus, statusName, StringComparison.InvariantCultureIgnoreCase);
        record.MintsoftStatus = statusName;
        if (IsCancelledStatus(statusName))
        {
            record.Status = MintsoftSyncStatus.Cancelled;
            record.CancelledOnUtc ??= DateTime.UtcNow;
            await _orderSyncService.UpdateAsync(record);
            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            string number = order?.CustomOrderNumber ?? $"#{record.OrderId}";
            await AddOrderNoteAsync(record.OrderId, $"The Mintsoft order {mintsoftOrder.ID} has been cancelled in Mintsoft.");
            await _logService.LogAsync(settings, record.StoreId, MintsoftLogType.Tracking, MintsoftLogLevel.Warning,
                $"Mintsoft order cancelled in Mintsoft – order {number} will not be marked as shipped.", null, record.OrderId);
            return (false, null);
        }
        if (!IsDespatched(mintsoftOrder, statusName))
        {
            //the stored status must always correspond to the Mintsoft status shown in the order list and details
            if (statusChanged || !string.IsNullOrEmpty(record.LastError))
            {
                record.LastError = null;
                await _orderSyncService.UpdateAsync(record);
            }
            return (false, null);
        }
        string? error = await SyncOrderAsync(record, settings, mintsoftOrder, await _orderService.GetOrderByIdAsync(record.OrderId)!);
        if (string.IsNullOrEmpty(error))
        {
            //the despatch is applied (or there is nothing left to apply), so the record no longer awaits it
            record.Status = MintsoftSyncStatus.Despatched;
            record.DespatchedOnUtc ??= DateTime.UtcNow;
            await _orderSyncService.UpdateAsync(record);
        }
        return (string.IsNullOrEmpty(error), error);
    }

    /// <summary>
    /// Checks the awaiting despatch records one by one (each Mintsoft order is requested separately).
    /// </summary>
    /// <param name="store">Store</param>
    /// <param name="settings">Mintsoft settings</param>
    /// <param name="statuses">Mintsoft order statuses</param>
    /// <param name="records">Records awaiting despatch</param>
    /// <param name="result">Result</param>
    /// <returns>True in case all the Mintsoft orders could be read, otherwise false</returns>
    protected virtual async Task<bool> CheckOrdersOneByOneAsync(Store store, MintsoftSettings settings,
        IList<MintsoftOrderStatus> statuses, IList<MintsoftOrderSync> records, MintsoftRunResult result)
    {
        string? firstError = null;
        int failedCount = 0;
        foreach (var record in records)
        {
            var response = await _mintsoftHttpClient.GetOrderAsync(settings, record.MintsoftOrderId!.Value);
            if (response.StatusCode == 404)
            {
                //the order no longer exists in Mintsoft – the problem is logged once so that it is noticed
                string message = $"The Mintsoft order {record.MintsoftOrderId} does not exist in Mintsoft – despatch allocation problem, the order cannot be uploaded again.";
                if (!string.Equals(record.LastError, message))
                {
                    record.LastError = message;
                    await _logService.LogAsync(settings, store.Id, MintsoftLogType.Tracking, MintsoftLogLevel.Warning,
                        $"Order #{record.OrderId}: {message}", response.FormatDetails(), record.OrderId);
                }
                await _orderSyncService.UpdateAsync(record);
            }
            else if (!response.IsSuccess || response.Data == null)
            {
                failedCount++;
                firstError ??= response.Error ?? "The Mintsoft order could not be read";
            }
            else
            {
                result.Processed++;
                var (despatched, error) = await ApplyMintsoftOrderAsync(record, response.Data, settings, statuses);
                if (despatched)
                    result.Succeeded++;
                if (!string.IsNullOrEmpty(error))
                    result.Failed++;
                if (record.Status == MintsoftSyncStatus.Uploaded)
                    await _orderSyncService.UpdateAsync(record);
            }
        }
        if (failedCount == 0)
            return true;
        result.Failed += failedCount;
        await _logService.LogAsync(settings, store.Id, MintsoftLogType.Tracking, MintsoftLogLevel.Error,
            $"{failedCount} uploaded order synchronization records of store {store.Name}: the Mintsoft orders could not be read, the records will be checked again. {firstError}");
        return false;
    }

    /// <summary>
    /// Checks the orders awaiting despatch in Mintsoft of a single store and applies the despatch information when the order has been shipped.
    /// </summary>
    /// <param name="store">Store</param>
    /// <param name="settings">Mintsoft settings</param>
    /// <param name="result">Result</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected virtual async Task CheckStoreDespatchesAsync(Store store, MintsoftSettings settings, MintsoftRunResult result)
    {
        var checkStartedOnUtc = DateTime.UtcNow;
        var records = await _orderSyncService.GetAwaitingDespatchAsync(store.Id);
        if (!records.Any())
        {
            //without records the list of despatched orders does not need to be checked
            await SaveLastTrackingCheckAsync(store, checkStartedOnUtc);
            return;
        }
        var (statuses, _) = await GetOrderStatusesAsync(settings);
        if (records.Count <= MintsoftDefaults.PerOrderTrackingCheckLimit)
        {
            //a small number of records can be easily checked one by one (each order is requested separately)
            if (await CheckOrdersOneByOneAsync(store, settings, statuses, records, result))
                await SaveLastTrackingCheckAsync(store, checkStartedOnUtc);
            return;
        }
        //when there is a large number of records to check, only the list of orders despatched since the latest
        //check (with some overlap) is fetched, the pages are fetched one by one
        //every record is processed no more than once (the list may contain the same record on several pages)
        var lastCheckedOnUtc = await GetLastTrackingCheckAsync(store);
        var oldestUpdate = records.Min(record => record.UploadedOnUtc ?? record.CreatedOnUtc);
        var since = (lastCheckedOnUtc is { } lastChecked && lastChecked > oldestUpdate ? lastChecked : oldestUpdate)
             .Subtract(MintsoftDefaults.TrackingCheckOverlap);
        var recordsByMintsoftId = records.GroupBy(record => record.MintsoftOrderId!.Value)
            .ToDictionary(group => group.Key, group => group.First());
        bool listRead = false;
        for (int page = 1; page <= MintsoftDefaults.MaxOrderListPages; page++)
        {
            var response = await _mintsoftHttpClient.GetDespatchedOrdersAsync(settings, since, page);
            if (!response.IsSuccess)
            {
                result.Failed++;
                await _logService.LogAsync(settings, store.Id, MintsoftLogType.Tracking, MintsoftLogLevel.Error,
                     $"The list of despatched orders could not be read (store {store.Name}) – {response.Error}", response.FormatDetails());
                break;
            }
            var mintsoftOrders = response.Data ?? new List<MintsoftOrder>();
            foreach (var mintsoftOrder in mintsoftOrders)
            {
                if (recordsByMintsoftId.Remove(mintsoftOrder.ID, out var record))
                {
                    result.Processed++;
                    var (despatched, error) = await ApplyMintsoftOrderAsync(record, mintsoftOrder, settings, statuses);
                    if (despatched)
                        result.Succeeded++;
                    if (!string.IsNullOrEmpty(error))
                        result.Failed++;
                }
            }
            if (mintsoftOrders.Count < MintsoftDefaults.OrderListPageSize)
            {
                listRead = true;
                break;
            }
            if (page == MintsoftDefaults.MaxOrderListPages)
            {
                await _logService.LogAsync(settings, store.Id, MintsoftLogType.Tracking, MintsoftLogLevel.Warning,
                    $"Only the first {MintsoftDefaults.MaxOrderListPages * MintsoftDefaults.OrderListPageSize} despatched orders were checked for store {store.Name}." +
                    " The remaining despatched orders will be checked during the next run.");
            }
        }
        //records not reported shipped in the despatched order list (a cancelled order for example) are checked
        //individually, the least recently updated ones first
        var remainingRecords = recordsByMintsoftId.Values.OrderBy(record => record.UpdatedOnUtc)
            .Take(MintsoftDefaults.PerOrderTrackingCheckLimit).ToList();
        if (remainingRecords.Any())
            await CheckOrdersOneByOneAsync(store, settings, statuses, remainingRecords, result);
        if (listRead)
            await SaveLastTrackingCheckAsync(store, checkStartedOnUtc);
    }

    /// <summary>
    /// Checks the orders despatched (shipped) in Mintsoft and applies the despatch information for the orders awaiting despatch in nopCommerce.
    /// </summary>
    /// <param name="storeId">Filter by store; pass null to process all enabled stores</param>
    /// <param name="waitForRun">True to wait until an ongoing run finishes; false to skip the run when one is already in progress</param>
    /// <returns>A task that represents the asynchronous operation with the run result</returns>
    public virtual async Task<MintsoftRunResult> DownloadTrackingAsync(int? storeId = null, bool waitForRun = false)
    {
        var result = new MintsoftRunResult();
        if (!await _lockTracking.WaitAsync(waitForRun ? MintsoftDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }
        try
        {
            string? licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }
            var stores = await GetEnabledStoresAsync(storeId, settings => settings.DownloadTrackingNumbers);
            foreach (var (store, settings) in stores)
            {
                try
                {
                    await CheckStoreDespatchesAsync(store, settings, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add(store.Name + ": " + exception.Message);
                    await _logService.LogAsync(settings, store.Id, MintsoftLogType.Tracking, MintsoftLogLevel.Error,
                        $"The tracking download of store {store.Name} failed – {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _lockTracking.Release();
        }
        return result;
    }

    #endregion
}
