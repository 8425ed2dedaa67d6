using Nop.Core;

namespace MelveVo.Plugin.Misc.Mintsoft.Domain;

/// <summary>
/// Represents the synchronization record of an order (one row per order)
/// </summary>
public class MintsoftOrderSync : BaseEntity
{
    /// <summary>
    /// Gets or sets the order identifier
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the store identifier
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the synchronization status identifier
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the number of upload attempts
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Gets or sets the last error
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>
    /// Gets or sets the date of the next upload attempt (UTC)
    /// </summary>
    public DateTime? NextAttemptOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the Mintsoft order identifier
    /// </summary>
    public int? MintsoftOrderId { get; set; }

    /// <summary>
    /// Gets or sets the Mintsoft order number
    /// </summary>
    public string? MintsoftOrderNumber { get; set; }

    /// <summary>
    /// Gets or sets the Mintsoft order status name
    /// </summary>
    public string? MintsoftStatus { get; set; }

    /// <summary>
    /// Gets or sets the tracking number
    /// </summary>
    public string? TrackingNumber { get; set; }

    /// <summary>
    /// Gets or sets the tracking URL
    /// </summary>
    public string? TrackingUrl { get; set; }

    /// <summary>
    /// Gets or sets the courier service
    /// </summary>
    public string? CourierService { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the shipment created for the despatch
    /// </summary>
    public int? ShipmentId { get; set; }

    /// <summary>
    /// Gets or sets the date of creation (UTC)
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date of the last update (UTC)
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date of the upload (UTC)
    /// </summary>
    public DateTime? UploadedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date of the despatch (UTC)
    /// </summary>
    public DateTime? DespatchedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date of the cancellation (UTC)
    /// </summary>
    public DateTime? CancelledOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the synchronization status
    /// </summary>
    public MintsoftSyncStatus Status
    {
        get => (MintsoftSyncStatus)StatusId;
        set => StatusId = (int)value;
    }
}
