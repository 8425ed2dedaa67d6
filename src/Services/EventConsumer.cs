using MelveVo.Plugin.Misc.Mintsoft.Logger;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;
using Nop.Services.Logging;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Represents plugin event consumer
/// </summary>
public class EventConsumer : IConsumer<OrderStatusChangedEvent>
{
    #region Fields

    protected readonly ILogger _logger;
    protected readonly MintsoftManager _mintsoftManager;

    #endregion

    #region Ctor

    public EventConsumer(ILogger logger, MintsoftManager mintsoftManager)
    {
        _logger = logger;
        _mintsoftManager = mintsoftManager;
    }

    #endregion

    /// <summary>
    /// Handle order status changed event
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage.Order;
        if (order?.OrderStatus != OrderStatus.Cancelled || eventMessage.PreviousOrderStatus == OrderStatus.Cancelled)
            return;

        //cancel order in Mintsoft if there are appropriated settings
        try
        {
            await _mintsoftManager.CancelOrderInMintsoftAsync(order, false);
        }
        catch (Exception exc)
        {
            //log full error
            try { await _logger.ErrorAsync($"{MintsoftDefaults.SystemName}: error while cancellation order #{order.Id} in Mintsoft. {exc.Message}", exc); } catch { }
        }
    }
}
