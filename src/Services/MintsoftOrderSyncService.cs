using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Reads and writes the <see cref="MintsoftOrderSync"/> queue — which orders
/// still need to reach Mintsoft, their sync status and when they are next due.
/// </summary>
public class MintsoftOrderSyncService
{
    protected readonly IRepository<MintsoftOrderSync> _orderSyncRepository;
    protected readonly IRepository<Order> _orderRepository;

    public MintsoftOrderSyncService(
        IRepository<MintsoftOrderSync> orderSyncRepository,
        IRepository<Order> orderRepository)
    {
        _orderSyncRepository = orderSyncRepository;
        _orderRepository = orderRepository;
    }
    /// <summary>
    /// Gets the tracked sync record for a nopCommerce order (one row per order).
    /// </summary>
    /// <param name="orderId">nopCommerce order id.</param>
    public virtual async Task<MintsoftOrderSync?> GetByOrderIdAsync(int orderId)
    {
        if (orderId == 0)
            return null;

        return await _orderSyncRepository.Table
            .FirstOrDefaultAsync(x => x.OrderId == orderId);
    }

    /// <summary>
    /// Gets a sync record by its own id.
    /// </summary>
    /// <param name="id">Sync record id.</param>
    public virtual async Task<MintsoftOrderSync?> GetByIdAsync(int id)
    {
        return await _orderSyncRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Searches sync rows for the observability grid, with optional
    /// store/status/order filters and a page.
    /// </summary>
    /// <param name="storeId">Optional store filter.</param>
    /// <param name="statusId">Optional status filter.</param>
    /// <param name="orderId">Optional single-order filter.</param>
    /// <param name="pageIndex">Zero-based page index.</param>
    /// <param name="pageSize">Page size; pass <see cref="int.MaxValue"/> to disable paging.</param>
    public virtual async Task<IPagedList<MintsoftOrderSync>> SearchAsync(
        int? storeId = null,
        int? statusId = null,
        int? orderId = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        var query = _orderSyncRepository.Table;

        if (storeId.HasValue)
            query = query.Where(x => x.StoreId == storeId.Value);

        if (statusId.HasValue)
            query = query.Where(x => x.StatusId == statusId.Value);

        if (orderId.HasValue)
            query = query.Where(x => x.OrderId == orderId.Value);

        query = query.OrderByDescending(x => x.UpdatedOnUtc).ThenByDescending(x => x.Id);
        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets a chunk of sync rows that are due: <c>Status</c> is Pending or
    /// Failed, and <c>NextAttemptOnUtc</c> is either null or in the past.
    /// </summary>
    /// <param name="storeId">nopCommerce store id.</param>
    /// <param name="utcNow">Current UTC time.</param>
    /// <param name="batchSize">Maximum rows returned.</param>
    public virtual async Task<IList<MintsoftOrderSync>> GetDueAsync(
        int storeId,
        DateTime utcNow,
        int batchSize)
    {
        var pendingId = (int)MintsoftSyncStatus.Pending;
        var failedId = (int)MintsoftSyncStatus.Failed;

        // Order by order id ascending so older orders go first and the
        // batch cap limits each run.
        var query =
            from x in _orderSyncRepository.Table
            where x.StoreId == storeId
                && (x.StatusId == pendingId || x.StatusId == failedId)
                && (x.NextAttemptOnUtc == null || x.NextAttemptOnUtc <= utcNow)
            orderby x.OrderId
            select x;

        return await query.Take(batchSize).ToListAsync();
    }

    /// <summary>
    /// Gets the identifiers of the store's orders that have no sync row yet and are ready for the upload:
    /// not deleted or cancelled, paid (or authorized when asked), created on or after the date, oldest first.
    /// </summary>
    /// <param name="storeId">nopCommerce store id.</param>
    /// <param name="createdFromUtc">Upload orders created on or after this date; null for all.</param>
    /// <param name="includeAuthorized">Whether authorized orders are uploaded too.</param>
    /// <param name="skipPickupInStore">Whether pickup-in-store orders are left out.</param>
    /// <param name="batchSize">Maximum ids returned.</param>
    public virtual async Task<IList<int>> GetOrderIdsToUploadAsync(int storeId, DateTime? createdFromUtc,
        bool includeAuthorized, bool skipPickupInStore, int batchSize)
    {
        var cancelledId = (int)OrderStatus.Cancelled;
        var paidId = (int)PaymentStatus.Paid;
        var authorizedId = (int)PaymentStatus.Authorized;

        var query =
            from order in _orderRepository.Table
            where order.StoreId == storeId && !order.Deleted && order.OrderStatusId != cancelledId
                && (order.PaymentStatusId == paidId || (includeAuthorized && order.PaymentStatusId == authorizedId))
                && (!createdFromUtc.HasValue || order.CreatedOnUtc >= createdFromUtc.Value)
                && (!skipPickupInStore || !order.PickupInStore)
                && !_orderSyncRepository.Table.Any(x => x.OrderId == order.Id)
            orderby order.CreatedOnUtc, order.Id
            select order.Id;

        return await query.Take(batchSize).ToListAsync();
    }

    /// <summary>
    /// Filters a candidate order-id list down to those that already carry a
    /// <c>MintsoftOrderId</c>, in one round-trip per chunk of 1000 ids — avoids
    /// a per-order count query.
    /// </summary>
    /// <param name="orderIds">Candidate nopCommerce order ids.</param>
    public virtual async Task<HashSet<int>> GetUploadedOrderIdsAsync(IList<int> orderIds)
    {
        if (orderIds is null or { Count: 0 })
            return [];

        var uploaded = new HashSet<int>();
        foreach (var chunk in orderIds.Chunk(1000))
        {
            var ids = await _orderSyncRepository.Table
                .Where(x => chunk.Contains(x.OrderId)
                    && x.MintsoftOrderId.HasValue)
                .Select(x => x.OrderId)
                .ToListAsync();
            uploaded.UnionWith(ids);
        }

        return uploaded;
    }

    /// <summary>
    /// Group-by counts per status for a store (or all stores). Returns a dictionary keyed by
    /// <see cref="MintsoftSyncStatus"/>; missing statuses are absent from the dictionary.
    /// </summary>
    /// <param name="storeId">Optional store filter.</param>
    public virtual async Task<IReadOnlyDictionary<MintsoftSyncStatus, int>> CountByStatusAsync(int? storeId = null)
    {
        var query = _orderSyncRepository.Table;
        if (storeId.HasValue)
            query = query.Where(x => x.StoreId == storeId.Value);

        var counts = await query
            .GroupBy(x => x.StatusId)
            .Select(g => new { StatusId = g.Key, Count = g.Count() })
            .ToListAsync();

        return counts.ToDictionary(x => (MintsoftSyncStatus)x.StatusId, x => x.Count);
    }

    /// <summary>
    /// Gets the sync records that are <c>Uploaded</c> in a store and carry a Mintsoft order id —
    /// i.e. the orders the despatch poller should ask Mintsoft about.
    /// </summary>
    /// <param name="storeId">nopCommerce store identifier.</param>
    public virtual async Task<IList<MintsoftOrderSync>> GetAwaitingDespatchAsync(int storeId)
    {
        var uploadedId = (int)MintsoftSyncStatus.Uploaded;

        return await _orderSyncRepository.Table
            .Where(x => x.StoreId == storeId
                && x.StatusId == uploadedId
                && x.MintsoftOrderId.HasValue)
            .OrderBy(x => x.OrderId)
            .ToListAsync();
    }

    public virtual async Task InsertAsync(MintsoftOrderSync record)
    {
        ArgumentNullException.ThrowIfNull(record);
        await _orderSyncRepository.InsertAsync(record);
    }

    public virtual async Task UpdateAsync(MintsoftOrderSync record)
    {
        ArgumentNullException.ThrowIfNull(record);
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _orderSyncRepository.UpdateAsync(record);
    }
}
