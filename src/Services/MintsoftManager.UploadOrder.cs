/*
 * Uploads one order to Mintsoft on demand. It first checks that the order exists, that the store's
 * integration is enabled and has credentials, and that the license check passes. It then waits for
 * the shared upload lock, gets or creates the order's sync record and hands the record to
 * UploadRecordAsync. The caller gets back the record together with a message that explains any
 * refusal or failure.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Mintsoft.Api;
using MelveVo.Plugin.Misc.Mintsoft.Domain;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Mintsoft API manager service
/// </summary>
public partial class MintsoftManager
{
    public async Task<(MintsoftOrderSync record, string message)> UploadOrderAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);

        if (order is null || order.Deleted)
            return (null, $"Order {orderId} not found.");

        var settings = await LoadSettingsAsync(order.StoreId);

        if (!settings.Enabled)
            return (null, "Mintsoft integration is disabled for this store.");

        if (!MintsoftHttpClient.HasCredentials(settings))
            return (null, "Mintsoft API token and base URL must be configured.");

        var licenseMessage = await CheckLicenseAsync();

        if (!string.IsNullOrEmpty(licenseMessage))
            return (null, licenseMessage);

        // This is the same lock that UploadOrdersAsync takes, so a manual upload never runs
        // alongside a batch run; it waits up to ManualRunWait before reporting busy.
        if (!await _lockUpload.WaitAsync(MintsoftDefaults.ManualRunWait))
            return (null, "Mintsoft upload is busy, please try again.");

        try
        {
            var record = await GetOrCreateRecordAsync(order, MintsoftSyncStatus.Pending);

            if (record.MintsoftOrderId.HasValue)
                return (record, $"Order already exists in Mintsoft with ID {record.MintsoftOrderId}.");

            // Resetting Attempts gives an abandoned or skipped order a full new set of tries,
            // because FailUploadAsync abandons the record once Attempts reaches the configured
            // maximum.
            if (record.Status is MintsoftSyncStatus.Abandoned or MintsoftSyncStatus.Skipped)
                record.Attempts = 0;

            record.Status = MintsoftSyncStatus.Pending;
            // The message is null when the upload succeeded, because UploadRecordAsync returns
            // null for a linked or created Mintsoft order.
            var message = await UploadRecordAsync(record, settings);

            return (record, message);
        }
        finally
        {
            _lockUpload.Release();
        }
    }
}
