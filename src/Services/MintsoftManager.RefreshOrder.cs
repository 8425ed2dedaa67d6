using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.Mintsoft.Api;
using MelveVo.Plugin.Misc.Mintsoft.Domain;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Core orchestrator for Mintsoft order import/export. Holds the run locks.
/// </summary>
public partial class MintsoftManager
{
    #region Fields

    private static readonly SemaphoreSlim _lockUpload = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim _lockTracking = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim _lockStock = new SemaphoreSlim(1, 1);
    private static readonly ConcurrentDictionary<string, bool> _loggedWarnings = new ConcurrentDictionary<string, bool>();

    #endregion

    #region Manual refresh

    /// <summary>
    /// Pulls the latest state for a single already-imported order from Mintsoft: refreshes the mapping's display
    /// status (e.g. after a manual change in the Mintsoft dashboard) and, once the order has been despatched,
    /// sends the tracking to nopCommerce.
    /// </summary>
    /// <param name="orderId">nopCommerce order id.</param>
    /// <returns>Updated record and an error message (null on success).</returns>
    public virtual async Task<(MintsoftOrderSync record, string error)> RefreshOrderAsync(int orderId)
    {
        var record = await _orderSyncService.GetByOrderIdAsync(orderId);
        if (record?.MintsoftOrderId == null)
            return (record, await _localizationService.GetResourceAsync("Enum.MelveVo.Plugin.Misc.Mintsoft.MintsoftSyncStatus.NotImported"));

        var settings = await LoadSettingsAsync(record.StoreId);
        if (!settings.Enabled || !MintsoftHttpClient.HasCredentials(settings))
            return (record, await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Mintsoft.Logs.PluginInactive"));

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (record, licenseError);

        //one refresh or tracking download at a time
        if (!await _lockTracking.WaitAsync(MintsoftDefaults.ManualRunWait))
            return (record, await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Mintsoft.Logs.OrderFetchFailed"));

        try
        {
            //the order and its current status
            var orderResponse = await _mintsoftHttpClient.GetOrderAsync(settings, record.MintsoftOrderId.Value);
            if (!orderResponse.IsSuccess || orderResponse.Data == null)
                return (record, await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Mintsoft.Logs.OrderFetchFailed") + " " + orderResponse.Error);

            var statuses = (await GetOrderStatusesAsync(settings)).Items;

            //an order that is not in the "Uploaded" state only gets its display status refreshed
            if (record.Status != MintsoftSyncStatus.Uploaded)
            {
                record.MintsoftStatus = GetStatusName(statuses, orderResponse.Data.OrderStatusId);
                await _orderSyncService.UpdateAsync(record);

                return (record, null);
            }

            var despatchError = (await ApplyMintsoftOrderAsync(record, orderResponse.Data, settings, statuses)).Error;

            return (record, despatchError);
        }
        finally
        {
            _lockTracking.Release();
        }
    }

    #endregion

    #region Nested classes

    protected class StockItem
    {
        public int ProductId { get; set; }

        public int? CombinationId { get; set; }

        public string Sku { get; set; }

        public int StockQuantity { get; set; }

        public bool UseMultipleWarehouses { get; set; }

        public bool LimitedToStores { get; set; }
    }

    #endregion
}
