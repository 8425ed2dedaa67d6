/*
 * Keeps the plugin's English locale resources in one key-to-text table and writes it into the
 * store's localization service. GetResources builds that table fresh on every call. InstallAsync
 * writes it with the service's add-or-update call, and UpdateAsync repeats that same write, so
 * install and update share one path. UnInstallAsync deletes the same keys by exact name and then
 * every resource under a prefix given by the caller. The localization service is resolved from
 * EngineContext.Current at each call, so the engine must already be initialized when any of these
 * methods runs.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.Mintsoft.Logger;

/// <summary>
/// Installs, updates and removes the plugin locale resources (English)
/// </summary>
public static class InstallLocaleResources
{
    #region Utilities

    /// <summary>
    /// The table is rebuilt on every call, so each caller gets its own dictionary and can change it
    /// without affecting later calls. The initializer assigns through the indexer, so a key written
    /// twice keeps its last text instead of throwing as Add would. Keys fall under several roots
    /// (Admin.MelveVo, Plugins.MelveVo, Enum.MelveVo, MelveVo.Mintsoft and MelveVo.Plugin), so no
    /// single prefix covers them all. Enum keys join Enum., the namespace-qualified type name and
    /// the member name. Texts with {0}, {1} are composite format strings: Run.Upload.Result with
    /// 12, 9, 2, 1 reads "Order upload: 12 processed, 9 uploaded, 2 failed, 1 skipped."
    /// </summary>
    private static Dictionary<string, string> GetResources() => new()
    {
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Config.ApiUrl.Required"] = "Enter a valid http or https API URL.",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Config.LogRetentionDays.Nonnegative"] = "The number of days the log is kept cannot be negative.",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Config.MaxUploadAttempts.Range"] = "The maximum number of upload attempts must be between 1 and 100.",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.ApiKey"] = "API key",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.ApiUrl"] = "API URL",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.CancelOrdersInMintsoft"] = "Cancel orders in Mintsoft",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.CancellableOrderStatuses"] = "Mintsoft statuses that allow the cancellation",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.ChannelId"] = "Channel",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.ClientId"] = "Client",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.CourierServiceMapping"] = "Courier service mapping (shipping method=courier service, one per line)",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.DeductNotUploadedOrders"] = "Deduct orders not yet uploaded",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.DefaultCourierService"] = "Default courier service",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.DownloadStock"] = "Download stock levels",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.DownloadTrackingNumbers"] = "Download tracking numbers",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.Enabled"] = "Enabled",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.LogMode"] = "Log mode",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.LogRetentionDays"] = "Keep the log (days)",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.MaxUploadAttempts"] = "Maximum upload attempts",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.NotifyCustomerAboutShipment"] = "Notify the customer about the shipment",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.OrderNumberPrefix"] = "Order number prefix",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.OrderUploadMode"] = "Order upload mode",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.Password"] = "Password",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.SendBillingDetails"] = "Send billing details",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.SkipPickupInStoreOrders"] = "Skip pickup-in-store orders",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.StockLevelType"] = "Stock level",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.StockWarehouseId"] = "Stock warehouse",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.UploadAuthorizedOrders"] = "Upload authorized orders",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.UploadOrdersFromDate"] = "Upload orders created from",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.Username"] = "Username",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.WarehouseId"] = "Warehouse",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.CreatedOn"] = "Created on",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Details"] = "Details",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.LogLevel"] = "Level",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.LogType"] = "Type",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Message"] = "Message",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.OrderId"] = "Order",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.CreatedFrom"] = "Created from",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.CreatedTo"] = "Created to",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.LogLevel"] = "Level",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.LogType"] = "Type",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.OrderId"] = "Order ID",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.SearchText"] = "Text",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Sku"] = "SKU",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Settings.SerialNumber"] = "Serial number",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Settings.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Settings.showDebugInfo"] = "Write the debug log file",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Attempts"] = "Attempts",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.CourierService"] = "Courier service",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.DespatchedOn"] = "Despatched on",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.LastError"] = "Last error",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.MintsoftOrderId"] = "Mintsoft order ID",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.MintsoftOrderNumber"] = "Mintsoft order number",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.MintsoftStatus"] = "Mintsoft status",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.NextAttemptOn"] = "Next attempt on",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.OrderId"] = "Order",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Search.OrderId"] = "Order ID",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Search.Status"] = "Status",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Search.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.ShipmentId"] = "Shipment",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Status"] = "Status",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.TrackingNumber"] = "Tracking number",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.UpdatedOn"] = "Updated on",
        ["Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.UploadedOn"] = "Uploaded on",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.MintsoftSyncStatus.NotImported"] = "The order has not been uploaded to Mintsoft.",
        ["MelveVo.Plugin.Misc.Mintsoft.Logs.OrderFetchFailed"] = "The order could not be read from Mintsoft.",
        ["MelveVo.Plugin.Misc.Mintsoft.Logs.PluginInactive"] = "Mintsoft is not enabled or not configured for the store of the order.",
        ["MelveVo.Mintsoft.BulkQueue.Done"] = "{0} orders queued for the upload, {1} skipped.",
        ["MelveVo.Mintsoft.BulkQueue.NoSelection"] = "Select the orders to queue.",
        ["MelveVo.Mintsoft.CancelOffer.Error"] = "The order was not cancelled in Mintsoft: {0}",
        ["MelveVo.Mintsoft.CancelOffer.Success"] = "The order was cancelled in Mintsoft.",
        ["MelveVo.Mintsoft.RefreshError"] = "The order could not be refreshed: {0}",
        ["MelveVo.Mintsoft.Refreshed"] = "The order was refreshed. Mintsoft status: {0}, synchronization status: {1}.",
        ["MelveVo.Mintsoft.Retry.Done"] = "{0} orders queued again, {1} skipped.",
        ["MelveVo.Mintsoft.Retry.NoSelection"] = "Select the rows to retry.",
        ["MelveVo.Mintsoft.UploadError"] = "The order was not uploaded to Mintsoft: {0}",
        ["MelveVo.Mintsoft.Uploaded"] = "The order was uploaded to Mintsoft, Mintsoft order ID {0}.",
        ["Plugins.MelveVo.Mintsoft.Account.Connected"] = "Connected to Mintsoft: {0} warehouses.",
        ["Plugins.MelveVo.Mintsoft.Account.Failed"] = "Mintsoft connection failed: {0}",
        ["Plugins.MelveVo.Mintsoft.Fields.Channel.NotSelected"] = "Not selected",
        ["Plugins.MelveVo.Mintsoft.Fields.Client.All"] = "All clients",
        ["Plugins.MelveVo.Mintsoft.Fields.StockWarehouse.Aggregate"] = "All warehouses (aggregate)",
        ["Plugins.MelveVo.Mintsoft.Fields.Warehouse.NotSelected"] = "Not selected",
        ["Plugins.MelveVo.Mintsoft.Log.All"] = "All",
        ["Plugins.MelveVo.Mintsoft.Log.ClearFailed"] = "The debug log file could not be cleared: {0}",
        ["Plugins.MelveVo.Mintsoft.Log.Cleared"] = "The debug log file was cleared.",
        ["Plugins.MelveVo.Mintsoft.Log.Deleted"] = "The log entry was deleted.",
        ["Plugins.MelveVo.Mintsoft.Log.Empty"] = "The debug log file is empty.",
        ["Plugins.MelveVo.Mintsoft.Log.ReadFailed"] = "The debug log file could not be read: {0}",
        ["Plugins.MelveVo.Mintsoft.Run.AlreadyRunning"] = "The synchronization is already running, try again later.",
        ["Plugins.MelveVo.Mintsoft.Run.Stock.Result"] = "Stock download: {0} processed, {1} updated, {2} failed, {3} skipped.",
        ["Plugins.MelveVo.Mintsoft.Run.Tracking.Result"] = "Tracking download: {0} processed, {1} despatched, {2} failed, {3} skipped.",
        ["Plugins.MelveVo.Mintsoft.Run.Upload.Result"] = "Order upload: {0} processed, {1} uploaded, {2} failed, {3} skipped.",
        ["Plugins.MelveVo.Mintsoft.ScheduleTask.RunStockButton"] = "Run stock download",
        ["Plugins.MelveVo.Mintsoft.ScheduleTask.RunTrackingButton"] = "Run tracking download",
        ["Plugins.MelveVo.Mintsoft.ScheduleTask.RunUploadButton"] = "Run order upload",
        ["Plugins.MelveVo.Mintsoft.Stock.MissingInMintsoft"] = "Stock level downloaded from Mintsoft",
        ["Plugins.MelveVo.Mintsoft.Warning.NoCredentials"] = "The plugin is enabled but the Mintsoft API key, or username and password, are missing.",
        ["Plugins.MelveVo.Mintsoft.Warning.NoDefaultCourierService"] = "No default courier service is set: orders whose shipping method is not mapped cannot be uploaded.",
        ["Plugins.MelveVo.Mintsoft.Warning.NoWarehouse"] = "No warehouse is selected and the Mintsoft account has several active warehouses.",
        ["Plugins.MelveVo.Mintsoft.Common.Back"] = "Back to list",
        ["Plugins.MelveVo.Mintsoft.Common.ClearAll"] = "Clear all",
        ["Plugins.MelveVo.Mintsoft.Common.Confirm"] = "Are you sure?",
        ["Plugins.MelveVo.Mintsoft.Common.Delete"] = "Delete",
        ["Plugins.MelveVo.Mintsoft.Common.DeleteSelected"] = "Delete selected",
        ["Plugins.MelveVo.Mintsoft.Common.Next"] = "Next",
        ["Plugins.MelveVo.Mintsoft.Common.Previous"] = "Previous",
        ["Plugins.MelveVo.Mintsoft.Common.Save"] = "Save",
        ["Plugins.MelveVo.Mintsoft.Common.Search"] = "Search",
        ["Plugins.MelveVo.Mintsoft.Common.View"] = "View",
        ["Plugins.MelveVo.Mintsoft.Configure.AddChoice"] = "Add...",
        ["Plugins.MelveVo.Mintsoft.Configure.CheckConnection"] = "Check connection",
        ["Plugins.MelveVo.Mintsoft.Configure.ClearLogFile"] = "Clear debug log file",
        ["Plugins.MelveVo.Mintsoft.Configure.DownloadLogFile"] = "Download debug log file",
        ["Plugins.MelveVo.Mintsoft.Configure.ExtendTrial"] = "Extend trial",
        ["Plugins.MelveVo.Mintsoft.Configure.General"] = "General settings",
        ["Plugins.MelveVo.Mintsoft.Configure.License"] = "License",
        ["Plugins.MelveVo.Mintsoft.Configure.LicenseStatus"] = "License status",
        ["Plugins.MelveVo.Mintsoft.Configure.Log"] = "Mintsoft log",
        ["Plugins.MelveVo.Mintsoft.Configure.OrderSync"] = "Mintsoft order sync queue",
        ["Plugins.MelveVo.Mintsoft.Configure.OverrideForStore"] = "Override for store",
        ["Plugins.MelveVo.Mintsoft.Configure.ScheduleTasks"] = "Scheduled tasks",
        ["Plugins.MelveVo.Mintsoft.Configure.Task.Enabled"] = "Enabled",
        ["Plugins.MelveVo.Mintsoft.Configure.Task.Interval"] = "Interval (minutes)",
        ["Plugins.MelveVo.Mintsoft.Configure.Task.LastStart"] = "Last start",
        ["Plugins.MelveVo.Mintsoft.Configure.Task.LastSuccess"] = "Last success",
        ["Plugins.MelveVo.Mintsoft.Configure.Task.Name"] = "Name",
        ["Plugins.MelveVo.Mintsoft.Configure.Title"] = "Mintsoft",
        ["Plugins.MelveVo.Mintsoft.Configure.TrialPeriodEnd"] = "Trial period end",
        ["Plugins.MelveVo.Mintsoft.Sync.Cancel"] = "Cancel in Mintsoft",
        ["Plugins.MelveVo.Mintsoft.Sync.LogEntries"] = "Log entries ({0})",
        ["Plugins.MelveVo.Mintsoft.Sync.QueueSelected"] = "Queue selected orders for Mintsoft",
        ["Plugins.MelveVo.Mintsoft.Sync.Refresh"] = "Refresh from Mintsoft",
        ["Plugins.MelveVo.Mintsoft.Sync.Requeue"] = "Re-queue",
        ["Plugins.MelveVo.Mintsoft.Sync.RetrySelected"] = "Retry selected",
        ["Plugins.MelveVo.Mintsoft.Sync.Upload"] = "Upload to Mintsoft",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.OrderUploadMode.Automatic"] = "Automatic",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.OrderUploadMode.Manual"] = "Manual",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.StockLevelType.Available"] = "Available",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.StockLevelType.Total"] = "Total",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.IntegrationLogMode.All"] = "All",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.IntegrationLogMode.ErrorsAndWarnings"] = "Errors and warnings",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.IntegrationLogMode.ErrorsOnly"] = "Errors only",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftSyncStatus.Pending"] = "Pending",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftSyncStatus.Uploaded"] = "Uploaded",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftSyncStatus.Failed"] = "Failed",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftSyncStatus.Abandoned"] = "Abandoned",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftSyncStatus.Skipped"] = "Skipped",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftSyncStatus.Despatched"] = "Despatched",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftSyncStatus.Cancelled"] = "Cancelled",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftLogType.Connection"] = "Connection",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftLogType.OrderUpload"] = "Order upload",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftLogType.OrderCancel"] = "Order cancellation",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftLogType.Tracking"] = "Tracking",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftLogType.Stock"] = "Stock",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftLogLevel.Information"] = "Information",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftLogLevel.Success"] = "Success",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftLogLevel.Warning"] = "Warning",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.Domain.MintsoftLogLevel.Error"] = "Error",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.LicenseStatus.Trial"] = "Trial",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.LicenseStatus.Licensed"] = "Licensed",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.LicenseStatus.TrialExpired"] = "Trial expired",
        ["Enum.MelveVo.Plugin.Misc.Mintsoft.LicenseStatus.Expired"] = "Expired",
    };

    #endregion

    #region Methods

    /// <summary>
    /// Adds the locale resources
    /// </summary>
    public static async Task InstallAsync()
    {
        // Passes the whole table to the add-or-update call at once. Keys already stored get their
        // English text replaced and keys not yet stored are added. Rows stored under names that
        // are no longer in the table are left untouched.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(GetResources());
    }

    /// <summary>
    /// Adds the new locale resources and updates the others
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Update shares the install path because add-or-update both inserts keys that are new to
        // the table and overwrites texts that changed. It never deletes anything, so a key dropped
        // from the table stays stored until it is removed another way, for example by the prefix
        // deletion in UnInstallAsync when its name starts with that prefix.
        await InstallAsync();
    }

    /// <summary>
    /// Deletes the locale resources
    /// </summary>
    /// <param name="resourceNamePrefix">Prefix of the plugin resource names</param>
    public static async Task UnInstallAsync(string resourceNamePrefix)
    {
        // One resolved instance serves both deletions below.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

        // Deletes each key of the table by exact name, which reaches the keys that do not start
        // with resourceNamePrefix. The table is built again here, so the deletion covers the keys
        // in the current table, not the set that was installed earlier.
        await localizationService.DeleteLocaleResourcesAsync(GetResources().Keys.ToList());
        // Then deletes the resources whose names start with resourceNamePrefix, which also reaches
        // names that are not listed in the table.
        await localizationService.DeleteLocaleResourcesAsync(resourceNamePrefix);
    }

    #endregion
}
