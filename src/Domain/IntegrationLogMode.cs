namespace MelveVo.Plugin.Misc.Mintsoft.Domain;

/// <summary>
/// Represents the levels written to the extension log
/// </summary>
public enum IntegrationLogMode
{
    /// <summary>
    /// All entries
    /// </summary>
    All = 10,

    /// <summary>
    /// Errors and warnings
    /// </summary>
    ErrorsAndWarnings = 20,

    /// <summary>
    /// Errors only
    /// </summary>
    ErrorsOnly = 30
}
