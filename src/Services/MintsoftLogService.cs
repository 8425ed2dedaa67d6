using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Writes, searches and deletes the extension log entries
/// </summary>
public class MintsoftLogService
{
    #region Fields

    protected readonly IRepository<MintsoftLog> _logRepository;

    #endregion

    #region Ctor

    public MintsoftLogService(IRepository<MintsoftLog> logRepository)
    {
        _logRepository = logRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes a log entry when the log mode of the settings includes its level
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="logType">Log type</param>
    /// <param name="logLevel">Log level</param>
    /// <param name="message">Message</param>
    /// <param name="details">Details</param>
    /// <param name="orderId">Identifier of the order the entry is about</param>
    /// <param name="sku">SKU the entry is about</param>
    /// <param name="shipmentId">Identifier of the shipment the entry is about; the message names it</param>
    public virtual async Task LogAsync(MintsoftSettings settings, int storeId, MintsoftLogType logType, MintsoftLogLevel logLevel,
        string message, string? details = null, int orderId = 0, string? sku = null, int? shipmentId = null)
    {
        var logged = settings.LogMode switch
        {
            IntegrationLogMode.ErrorsOnly => logLevel == MintsoftLogLevel.Error,
            IntegrationLogMode.ErrorsAndWarnings => logLevel is MintsoftLogLevel.Error or MintsoftLogLevel.Warning,
            _ => true
        };

        if (!logged)
            return;

        await _logRepository.InsertAsync(new MintsoftLog
        {
            StoreId = storeId,
            LogType = logType,
            LogLevel = logLevel,
            OrderId = orderId,
            Sku = sku,
            Message = message,
            Details = details,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Searches the log entries, newest first
    /// </summary>
    public virtual async Task<IPagedList<MintsoftLog>> SearchAsync(DateTime? createdFromUtc, DateTime? createdToUtc, int? storeId,
        int? logTypeId, int? logLevelId, int? orderId, string? searchText, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(entry => entry.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(entry => entry.CreatedOnUtc < createdToUtc.Value);
        if (storeId.HasValue)
            query = query.Where(entry => entry.StoreId == storeId.Value);
        if (logTypeId.HasValue)
            query = query.Where(entry => entry.LogTypeId == logTypeId.Value);
        if (logLevelId.HasValue)
            query = query.Where(entry => entry.LogLevelId == logLevelId.Value);
        if (orderId.HasValue)
            query = query.Where(entry => entry.OrderId == orderId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
            query = query.Where(entry => (entry.Message ?? string.Empty).Contains(searchText) ||
                (entry.Details ?? string.Empty).Contains(searchText) || (entry.Sku ?? string.Empty).Contains(searchText));

        query = query.OrderByDescending(entry => entry.CreatedOnUtc).ThenByDescending(entry => entry.Id);

        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets a log entry
    /// </summary>
    public virtual async Task<MintsoftLog?> GetByIdAsync(int id)
    {
        return await _logRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Gets the number of log entries about an order
    /// </summary>
    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        return await _logRepository.Table.CountAsync(entry => entry.OrderId == orderId);
    }

    /// <summary>
    /// Deletes a log entry
    /// </summary>
    public virtual async Task DeleteAsync(MintsoftLog entry)
    {
        await _logRepository.DeleteAsync(entry);
    }

    /// <summary>
    /// Deletes the log entries by identifiers
    /// </summary>
    public virtual async Task DeleteAsync(int[] ids)
    {
        await _logRepository.DeleteAsync(entry => ids.Contains(entry.Id));
    }

    /// <summary>
    /// Deletes all log entries
    /// </summary>
    public virtual async Task ClearAsync()
    {
        await _logRepository.DeleteAsync(entry => true);
    }

    /// <summary>
    /// Deletes the log entries created before the date
    /// </summary>
    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc)
    {
        await _logRepository.DeleteAsync(entry => entry.CreatedOnUtc < olderThanUtc);
    }

    #endregion
}
