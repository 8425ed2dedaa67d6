namespace MelveVo.Plugin.Misc.Mintsoft.Domain;

/// <summary>
/// Represents the synchronization status of an order
/// </summary>
public enum MintsoftSyncStatus
{
    /// <summary>
    /// Queued for the upload
    /// </summary>
    Pending = 10,

    /// <summary>
    /// Uploaded to Mintsoft and awaiting despatch
    /// </summary>
    Uploaded = 20,

    /// <summary>
    /// The upload failed and is retried
    /// </summary>
    Failed = 30,

    /// <summary>
    /// The upload failed too many times
    /// </summary>
    Abandoned = 40,

    /// <summary>
    /// Not uploaded
    /// </summary>
    Skipped = 50,

    /// <summary>
    /// Despatched by Mintsoft
    /// </summary>
    Despatched = 60,

    /// <summary>
    /// Cancelled in Mintsoft
    /// </summary>
    Cancelled = 70
}
