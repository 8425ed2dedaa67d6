/*
 * Holds the fixed values the plugin shares: scheduled task descriptors, Mintsoft API connection
 * settings, paging and batch limits, cache keys, attribute names, URL tokens, view paths and admin
 * block names. Every member is static and has no setup or call order. Most are expression-bodied
 * properties, so each read builds a fresh value. RetryDelays and ListSeparators are instead
 * get-only auto-properties created once, so every reader gets the same array instance.
 */
using System;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.Mintsoft;

public class MintsoftDefaults
{
    public static string SystemName => "Mintsoft";

    public static string ConfigurationRouteName => "ZENDATRAMintsoft.Configuration";

    /// <summary>
    /// The Upload Orders scheduled task: name, type, default interval in seconds.
    /// </summary>
    public static (string Name, string Type, int Seconds) UploadOrdersTask =>
        ("ZENDATRAMintsoft.UploadOrders task for " + SystemName + " plugin", 
         "MelveVo.Plugin.Misc.Mintsoft.Services.UploadOrdersTask, MelveVo.Plugin.Misc.Mintsoft", 300);

    /// <summary>
    /// Each task tuple's Type is an assembly-qualified name ("namespace.Type, Assembly"), so it can
    /// be resolved with Type.GetType. Seconds is the default interval: 900 here is 15 minutes, and
    /// the stock task's 1800 is 30 minutes.
    /// </summary>
    public static (string Name, string Type, int Seconds) DownloadTrackingTask => ("ZENDATRAMintsoft.DownloadTracking task for " + SystemName
        + " plugin",
        "MelveVo.Plugin.Misc.Mintsoft.Services.DownloadTrackingTask, MelveVo.Plugin.Misc.Mintsoft", 900);

    public static (string Name, string Type, int Seconds) DownloadStockTask => ("ZENDATRAMintsoft.DownloadStock task for " + SystemName
        + " plugin",
        "MelveVo.Plugin.Misc.Mintsoft.Services.DownloadStockTask, MelveVo.Plugin.Misc.Mintsoft", 1800);

    public static string DefaultApiUrl => "https://api.mintsoft.co.uk/api/";

    public static string ApiKeyHeader => "ms-apikey";

    /// <summary>
    /// Built on every read from SystemName and PluginLog.ReleaseVersion, so the agent string tracks
    /// the release value without a restart.
    /// </summary>
    public static string UserAgent => "Mozilla/5.0 (compatible; " + SystemName + " plugin for " + PluginLog.ReleaseVersion;

    public static int RequestTimeoutSeconds => 90;

    public static int MaxAttemptsPerRequest => 3;

    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

    public static TimeSpan ApiKeyLifetime => TimeSpan.FromHours(23);

    public static int MaxLoggedBodyLength => 100_000;

    public static int OrderListPageSize => 100;

    public static int MaxOrderListPages => 50;

    public static int ReferenceDataCacheTime => 60;

    /// <summary>
    /// The {0} and {1} slots are filled when a concrete key is made. ReferenceDataCacheKeyPrefix
    /// equals the template's text before the first slot, so a prefix match selects every
    /// reference-data entry whatever its arguments.
    /// </summary>
    public static CacheKey ReferenceDataCacheKey => new CacheKey("MelveVo.Mintsoft.referencedata.{0}.{1}");
    public static string ReferenceDataCacheKeyPrefix => "MelveVo.Mintsoft.referencedata";

    public static string WarehousesResourceName => "warehouses";

    public static string ChannelsResourceName => "channels";

    public static string CourierServicesResourceName => "courierservices";

    public static string OrderStatusesResourceName => "orderstatuses";

    public static string CountriesResourceName => "countries";

    public static string ClientsResourceName => "clients";

    public static int UploadBatchSize => 50;

    public static int PerOrderTrackingCheckLimit => 25;

    public static TimeSpan TrackingCheckOverlap => TimeSpan.FromDays(1);

    public static TimeSpan NotUploadedOrdersWindow => TimeSpan.FromDays(30);

    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Nine escalating steps, from 5 minutes up to 24 hours.
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } = [TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1),
        TimeSpan.FromHours(2), TimeSpan.FromHours(4), TimeSpan.FromHours(8), TimeSpan.FromHours(12), TimeSpan.FromHours(24)];

    public static string DefaultCancellableOrderStatuses => "Open As Packed Do Not Pick";

    public static string DespatchedStatusName => "Despatched";

    public static string CancelledStatusName => "Cancelled";

    public static int MaxLoggedSkus => 500;

    /// <summary>
    /// Comma, semicolon, CR and LF all split lists, so entries can sit on one line or one per line.
    /// Space is not a separator, so a multi-word name such as a status stays whole.
    /// </summary>
    public static char[] ListSeparators { get; } = [',', ';', '\r', '\n'];

    public static string ShipmentTrackingUrlAttribute => "MelveVo.Mintsoft.TrackingUrl";

    public static string ShipmentCourierServiceAttribute => "MelveVo.Mintsoft.CourierService";

    public static string StoreLastTrackingCheckAttribute => "ZENDATRAMintsoftLastTrackingCheck";

    public static string StoreMissingSkusHashAttribute => "ZENDATRAMintsoftMissingSkusHash";

    public static string TrackingUrlToken => "{trackingNumber}";

    public static string CourierServiceToken => "{courierService}";

    /// <summary>
    /// This differs from TrackingUrlToken only by the case of its first letter, and ordinal string
    /// replacement treats the two as distinct tokens.
    /// </summary>
    public static string NopTrackingUrlToken => "{TrackingNumber}";

    public static string OrderSyncViewComponent => "~/Plugins/Misc.Mintsoft/Areas/Admin/Views/Components/OrderSync.cshtml";

    public static string OrderListButtonsView => "~/Plugins/Misc.Mintsoft/Areas/Admin/Views/Components/OrderListButtons.cshtml";

    /// <summary>
    /// The trial period, counted from the first installation
    /// </summary>
    public static TimeSpan TrialPeriod => TimeSpan.FromDays(30);

    /// <summary>
    /// Store attribute key under which the trial start is kept, so TrialPeriod can be measured from
    /// it.
    /// </summary>
    public static string StoreTrialStartAttribute => "ZENDATRAMintsoftTrialStart";

    /// <summary>
    /// This and the following Hide names identify collapsible admin panel blocks.
    /// </summary>
    public static string HideGeneralBlock => "Mintsoft.General";

    public static string HideSyncSearchBlock => "Mintsoft.SyncSearch";

    public static string HideLogSearchBlock => "Mintsoft.LogSearch";

    public static string HideLicenseBlock => "Mintsoft.License";

    public static string HideOrderBlock => "Mintsoft.Order";

    public static class LocaleResources
    {
        /// <summary>
        /// The prefix ends in a dot, so resource names are appended directly to form full keys.
        /// </summary>
        public static string PluginResourceNamePrefix => "Plugins.MelveVo.Mintsoft.";
    }
}
