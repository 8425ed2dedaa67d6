namespace MelveVo.Plugin.Misc.Mintsoft.Domain;

/// <summary>
/// Represents the way orders are queued for the upload
/// </summary>
public enum OrderUploadMode
{
    /// <summary>
    /// Paid orders are queued by the upload task
    /// </summary>
    Automatic = 10,

    /// <summary>
    /// Orders are queued by the administrator
    /// </summary>
    Manual = 20
}
