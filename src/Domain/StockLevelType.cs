namespace MelveVo.Plugin.Misc.Mintsoft.Domain;

/// <summary>
/// Represents the Mintsoft stock level used for the store stock
/// </summary>
public enum StockLevelType
{
    /// <summary>
    /// Available stock level
    /// </summary>
    Available = 10,

    /// <summary>
    /// Total stock level
    /// </summary>
    Total = 20
}
