namespace MelveVo.Plugin.Misc.Mintsoft;

/// <summary>
/// Represents the licence status of the plugin
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Within the trial period
    /// </summary>
    Trial = 10,

    /// <summary>
    /// The serial number is confirmed by the licence server
    /// </summary>
    Licensed = 20,

    /// <summary>
    /// The trial period has ended
    /// </summary>
    TrialExpired = 30,

    /// <summary>
    /// The licence has expired
    /// </summary>
    Expired = 40
}
