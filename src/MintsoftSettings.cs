using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.Mintsoft;

/// <summary>
/// Represents plugin settings
/// </summary>
public class MintsoftSettings : ISettings
{
    #region Connection

    /// <summary>
    /// Gets or sets a value indicating whether the plugin is enabled
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets or sets the Mintsoft API base URL
    /// </summary>
    public string? ApiUrl { get; set; }

    /// <summary>
    /// Gets or sets the Mintsoft API key
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Gets or sets the Mintsoft username
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Gets or sets the Mintsoft password
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Gets or sets the Mintsoft client identifier
    /// </summary>
    public int ClientId { get; set; }

    #endregion

    #region Orders upload

    /// <summary>
    /// Gets or sets the order upload mode
    /// </summary>
    public OrderUploadMode OrderUploadMode { get; set; }

    /// <summary>
    /// Gets or sets the UTC date from which orders are uploaded
    /// </summary>
    public DateTime? UploadOrdersFromDateUtc { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to upload orders with the Authorized payment status
    /// </summary>
    public bool UploadAuthorizedOrders { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether pickup-in-store orders are skipped and not uploaded to Mintsoft
    /// </summary>
    public bool SkipPickupInStoreOrders { get; set; }

    /// <summary>
    /// Gets or sets the prefix added to the nopCommerce order number when uploaded as a Mintsoft Order Number
    /// </summary>
    public string? OrderNumberPrefix { get; set; }

    /// <summary>
    /// Gets or sets the warehouse identifier used for uploaded orders
    /// </summary>
    public int WarehouseId { get; set; }

    /// <summary>
    /// Gets or sets the sales channel identifier used for uploaded orders
    /// </summary>
    public int ChannelId { get; set; }

    /// <summary>
    /// Gets or sets the default courier service (service level) used for orders
    /// </summary>
    public string? DefaultCourierService { get; set; }

    /// <summary>
    /// Gets or sets the mapping between nopCommerce shipping method names and Mintsoft courier services
    /// </summary>
    public string? CourierServiceMapping { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether billing details are uploaded with the order
    /// </summary>
    public bool SendBillingDetails { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of upload attempts per order
    /// </summary>
    public int MaxUploadAttempts { get; set; }

    #endregion

    #region Orders download

    /// <summary>
    /// Gets or sets a value indicating whether tracking numbers are downloaded from Mintsoft
    /// </summary>
    public bool DownloadTrackingNumbers { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the customer is notified about shipment
    /// </summary>
    public bool NotifyCustomerAboutShipment { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether orders with cancelled status are cancelled in Mintsoft
    /// </summary>
    public bool CancelOrdersInMintsoft { get; set; }

    /// <summary>
    /// Gets or sets the nopCommerce order statuses that trigger cancellation in Mintsoft
    /// </summary>
    public string? CancellableOrderStatuses { get; set; }

    #endregion

    #region Stock levels

    /// <summary>
    /// Gets or sets a value indicating whether product stock levels are synchronized from Mintsoft
    /// </summary>
    public bool DownloadStock { get; set; }

    /// <summary>
    /// Gets or sets the stock level type used to update the nopCommerce stock
    /// </summary>
    public StockLevelType StockLevelType { get; set; }

    /// <summary>
    /// Gets or sets the warehouse identifier to get stock from
    /// </summary>
    public int StockWarehouseId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether orders which are not yet uploaded to Mintsoft
    /// are deducted from the stock level
    /// </summary>
    public bool DeductNotUploadedOrders { get; set; }

    #endregion

    #region Common

    /// <summary>
    /// Gets or sets the extension logging mode
    /// </summary>
    public IntegrationLogMode LogMode { get; set; }

    /// <summary>
    /// Gets or sets the number of days the extension log is kept
    /// </summary>
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether debug information is saved into the log
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the serial number / license key
    /// </summary>
    public string? SerialNumber { get; set; }

    /// <summary>
    /// Gets or sets the settings version
    /// </summary>
    public int Version { get; set; }

    #endregion
}
