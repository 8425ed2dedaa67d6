using Nop.Core;

namespace MelveVo.Plugin.Misc.Mintsoft.Domain;

/// <summary>
/// Represents an extension log entry
/// </summary>
public class MintsoftLog : BaseEntity
{
    /// <summary>
    /// Gets or sets the store identifier
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the log type identifier
    /// </summary>
    public int LogTypeId { get; set; }

    /// <summary>
    /// Gets or sets the log level identifier
    /// </summary>
    public int LogLevelId { get; set; }

    /// <summary>
    /// Gets or sets the order identifier
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the SKU
    /// </summary>
    public string? Sku { get; set; }

    /// <summary>
    /// Gets or sets the message
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Gets or sets the details
    /// </summary>
    public string? Details { get; set; }

    /// <summary>
    /// Gets or sets the date of creation (UTC)
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the log type
    /// </summary>
    public MintsoftLogType LogType
    {
        get => (MintsoftLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    /// <summary>
    /// Gets or sets the log level
    /// </summary>
    public MintsoftLogLevel LogLevel
    {
        get => (MintsoftLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
