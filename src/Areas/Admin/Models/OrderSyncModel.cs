using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models;

/// <summary>
/// Represents an order sync row
/// </summary>
public record OrderSyncModel : BaseNopEntityModel
{
    /// <summary>
    /// Gets or sets the order id (nop)
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the custom order number
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.OrderId")]
    public string CustomOrderNumber { get; set; }

    /// <summary>
    /// Gets or sets store name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets status identifier
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets status name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Status")]
    public string Status { get; set; }

    /// <summary>
    /// Gets or sets Mintsoft Id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.MintsoftOrderId")]
    public int? MintsoftOrderId { get; set; }

    /// <summary>
    /// Gets or sets Mintsoft order number
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.MintsoftOrderNumber")]
    public string MintsoftOrderNumber { get; set; }

    /// <summary>
    /// Gets or sets Mintsoft status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.MintsoftStatus")]
    public string MintsoftStatus { get; set; }

    /// <summary>
    /// Gets or sets tracking number
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.TrackingNumber")]
    public string TrackingNumber { get; set; }

    /// <summary>
    /// Gets or sets tracking URL
    /// </summary>
    public string TrackingUrl { get; set; }

    /// <summary>
    /// Gets or sets courier service
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.CourierService")]
    public string CourierService { get; set; }

    /// <summary>
    /// Gets or sets Mintsoft shipment Id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.ShipmentId")]
    public int? ShipmentId { get; set; }

    /// <summary>
    /// Gets or sets attempts count
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Attempts")]
    public int Attempts { get; set; }

    /// <summary>
    /// Gets or sets last error
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets next attempt
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.NextAttemptOn")]
    public DateTime? NextAttemptOn { get; set; }

    /// <summary>
    /// Gets or sets uploaded on
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.UploadedOn")]
    public DateTime? UploadedOn { get; set; }

    /// <summary>
    /// Gets or sets despatched on
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.DespatchedOn")]
    public DateTime? DespatchedOn { get; set; }

    /// <summary>
    /// Gets or sets updated on
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the order is enabled
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the order can be edited
    /// </summary>
    public bool CanEdit { get; set; }

    /// <summary>
    /// Gets or sets a value indicating the number of logs for the order
    /// </summary>
    public int LogCount { get; set; }
}
