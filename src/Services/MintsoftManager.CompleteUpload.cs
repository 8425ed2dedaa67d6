/*
 * Marks an order's sync record as uploaded, clears its retry state, and writes an order note and
 * an information log entry. It then reloads the order and runs an automatic Mintsoft cancellation
 * if the order was cancelled meanwhile. Finally it checks the billing address when billing details
 * are sent.
 */
using System;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using MelveVo.Plugin.Misc.Mintsoft.Domain;

namespace MelveVo.Plugin.Misc.Mintsoft.Services
{
    public partial class MintsoftManager
    {
        /// <summary>
        /// Records the order as uploaded to Mintsoft, notes and logs it, cancels it in Mintsoft when the order has been
        /// cancelled meanwhile and checks its billing address
        /// </summary>
        public async Task CompleteUploadAsync(Order order, MintsoftSettings settings, MintsoftOrderSync record, int mintsoftOrderId, string mintsoftStatus, string comment, string details)
        {
            record.MintsoftOrderId = mintsoftOrderId;
            record.Status = MintsoftSyncStatus.Uploaded;
            record.MintsoftStatus = mintsoftStatus;
            record.Attempts = 0;
            record.LastError = null;
            record.NextAttemptOnUtc = null;
            record.UploadedOnUtc = DateTime.UtcNow;
            await _orderSyncService.UpdateAsync(record);

            // An empty status adds nothing; otherwise a dash and the status are appended to the
            // note and the log message.
            var statusText = string.IsNullOrEmpty(mintsoftStatus) ? string.Empty : $" - {mintsoftStatus}";

            await AddOrderNoteAsync(order.Id, $"Order uploaded to Mintsoft. ID: {mintsoftOrderId} - {record.MintsoftOrderNumber}{statusText} - Auto");

            // TrimEnd removes the trailing space left when comment is empty.
            await _logService.LogAsync(settings, order.StoreId, MintsoftLogType.OrderUpload, MintsoftLogLevel.Information, $"Order {order.CustomOrderNumber} uploaded! MintsoftOrderId: {mintsoftOrderId}{statusText} {comment}".TrimEnd(), details, order.Id);

            // The order is reloaded to catch a cancellation made during the upload. Passing manual
            // false means nothing happens when automatic cancellation is off.
            var freshOrder = await _orderService.GetOrderByIdAsync(order.Id);
            if (freshOrder?.OrderStatus == OrderStatus.Cancelled)
                await CancelOrderInMintsoftAsync(freshOrder, false);

            if (settings.SendBillingDetails)
            {
                try
                {
                    // A billing-address failure is only logged and does not undo the upload.
                    await CheckBillingAddressAsync(settings, order, mintsoftOrderId);
                }
                catch (Exception ex)
                {
                    await LogMessageAsync(settings, $"Order {order.CustomOrderNumber} uploaded! Failed to upload Billing Address info - {ex.Message}");
                }
            }
        }
    }
}
