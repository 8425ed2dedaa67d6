namespace MelveVo.Plugin.Misc.Mintsoft.Domain;

/// <summary>
/// Represents the log entry level
/// </summary>
public enum MintsoftLogLevel
{
    /// <summary>
    /// Information
    /// </summary>
    Information = 10,

    /// <summary>
    /// Success
    /// </summary>
    Success = 20,

    /// <summary>
    /// Warning
    /// </summary>
    Warning = 30,

    /// <summary>
    /// Error
    /// </summary>
    Error = 40
}
