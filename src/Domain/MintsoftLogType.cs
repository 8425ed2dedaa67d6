namespace MelveVo.Plugin.Misc.Mintsoft.Domain;

/// <summary>
/// Represents the log entry type
/// </summary>
public enum MintsoftLogType
{
    /// <summary>
    /// Connection
    /// </summary>
    Connection = 10,

    /// <summary>
    /// Order upload
    /// </summary>
    OrderUpload = 20,

    /// <summary>
    /// Order cancellation
    /// </summary>
    OrderCancel = 30,

    /// <summary>
    /// Tracking download
    /// </summary>
    Tracking = 40,

    /// <summary>
    /// Stock download
    /// </summary>
    Stock = 50
}
