/*
 * Serves the admin pages for the queue of order sync records kept by MintsoftOrderSyncService.
 * List renders the grid view with store and status filters, and the grid posts back to SyncList.
 * SyncList pages the records and joins them in memory with order numbers and store names.
 * UploadOrder, RefreshOrder and CancelOrder act on one order through MintsoftManager, raise a
 * success or error notification, and return a JSON Result flag. QueueSelected and RetrySelected
 * pass a batch of order ids to QueueOrdersAsync and return a message with the queued and skipped
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using MelveVo.Plugin.Misc.Mintsoft.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Controllers
{
    /// <summary>
    /// Admin controller for the Mintsoft order sync queue.
    /// </summary>
    public class MintsoftOrderSyncController : BaseAdminController
    {
        #region Fields

        /// <summary>
        /// Injected services are the controller's only state; every action reads and writes through
        /// them, so no data carries over between requests.
        /// </summary>
        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly ILocalizationService _localizationService;
        protected readonly INotificationService _notificationService;
        protected readonly IOrderService _orderService;
        protected readonly IStoreService _storeService;
        protected readonly MintsoftManager _mintsoftManager;
        protected readonly MintsoftOrderSyncService _orderSyncService;

        #endregion

        #region Ctor

        public MintsoftOrderSyncController(IDateTimeHelper dateTimeHelper,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IOrderService orderService,
            IStoreService storeService,
            MintsoftManager mintsoftManager,
            MintsoftOrderSyncService orderSyncService)
        {
            _dateTimeHelper = dateTimeHelper;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _orderService = orderService;
            _storeService = storeService;
            _mintsoftManager = mintsoftManager;
            _orderSyncService = orderSyncService;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Turns a comma-separated id string into distinct positive ints. Null becomes an empty
        /// list, and blanks, non-numbers and values of zero or less are dropped. For example, " 3,
        /// 7,x,3,,-2" becomes [3, 7].
        /// </summary>
        protected static IList<int> ParseIds(string selectedIds)
        {
            return (selectedIds ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(id => int.TryParse(id, out var value) ? value : 0)
                .Where(id => id > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Fills the filter dropdowns. Both lists start with an "All" entry whose value is "0",
        /// which SyncList treats as no filter because it only applies values above zero.
        /// </summary>
        protected async Task PrepareSearchModelAsync(OrderSyncSearchModel searchModel)
        {
            var allText = await _localizationService.GetResourceAsync("Admin.Common.All");
            searchModel.SetGridPageSize();

            searchModel.AvailableStores.Add(new SelectListItem(allText, "0"));
            foreach (var store in await _storeService.GetAllStoresAsync())
                searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

            // The list is built from the MintsoftSyncStatus enum and copied into plain
            // SelectListItems. The "All" entry is inserted at index 0 afterwards so it appears
            // first.
            searchModel.AvailableStatuses = (await MintsoftSyncStatus.Pending.ToSelectListAsync(false))
                .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
            searchModel.AvailableStatuses.Insert(0, new SelectListItem(allText, "0"));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Viewing the queue needs the plugin-management permission. The single-order actions and
        /// QueueSelected need the order edit permission instead.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> List()
        {
            var model = new OrderSyncSearchModel();
            await PrepareSearchModelAsync(model);

            return View("~/Plugins/Misc.Mintsoft/Areas/Admin/Views/MintsoftOrderSync/List.cshtml", model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> SyncList(OrderSyncSearchModel searchModel)
        {
            // Each filter of zero or less becomes null, meaning no filter. The grid's page number
            // is 1-based and the service takes a 0-based index, so page 1 is sent as 0.
            var records = await _orderSyncService.SearchAsync(searchModel.StoreId > 0 ? searchModel.StoreId : null,
                searchModel.StatusId > 0 ? searchModel.StatusId : null,
                searchModel.OrderId > 0 ? searchModel.OrderId : null,
                searchModel.Page - 1,
                searchModel.PageSize);

            // Fetches all orders for the current page in one call. A record whose order is not
            // returned shows its numeric OrderId as the order number.
            var orders = (await _orderService.GetOrdersByIdsAsync(records.Select(record => record.OrderId).ToArray()))
                .ToDictionary(order => order.Id);
            // Maps store id to name; a record whose store is missing gets a null StoreName.
            var stores = (await _storeService.GetAllStoresAsync())
                .ToDictionary(store => store.Id, store => store.Name);

            // Builds one grid row per record. The stored UTC times are converted to the current
            // user's time zone, and the optional next-attempt and upload times stay null when
            // unset.
            var model = await new OrderSyncListModel().PrepareToGridAsync(searchModel, records, () =>
                records.SelectAwait(async record => new OrderSyncModel
                {
                    Id = record.Id,
                    OrderId = record.OrderId,
                    CustomOrderNumber = orders.GetValueOrDefault(record.OrderId)?.CustomOrderNumber
                        ?? record.OrderId.ToString(),
                    StoreName = stores.GetValueOrDefault(record.StoreId),
                    StatusId = record.StatusId,
                    Status = await _localizationService.GetLocalizedEnumAsync(record.Status),
                    MintsoftOrderId = record.MintsoftOrderId,
                    MintsoftOrderNumber = record.MintsoftOrderNumber,
                    MintsoftStatus = record.MintsoftStatus,
                    TrackingNumber = record.TrackingNumber,
                    TrackingUrl = record.TrackingUrl,
                    CourierService = record.CourierService,
                    ShipmentId = record.ShipmentId,
                    Attempts = record.Attempts,
                    LastError = record.LastError,
                    NextAttemptOn = record.NextAttemptOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(record.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                        : null,
                    UploadedOn = record.UploadedOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(record.UploadedOnUtc.Value, DateTimeKind.Utc)
                        : null,
                    UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, DateTimeKind.Utc)
                }));

            return Json(model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
        public async Task<IActionResult> UploadOrder(int orderId)
        {
            // UploadOrderAsync reports failure through a non-empty error string. On success the
            // message shows the record's MintsoftOrderId, which is blank if no record came back.
            var (record, error) = await _mintsoftManager.UploadOrderAsync(orderId);

            if (!string.IsNullOrEmpty(error))
                _notificationService.ErrorNotification(
                    string.Format(await _localizationService.GetResourceAsync("MelveVo.Mintsoft.UploadError"), error));
            else
                _notificationService.SuccessNotification(
                    string.Format(await _localizationService.GetResourceAsync("MelveVo.Mintsoft.Uploaded"), record?.MintsoftOrderId));

            // Result is true exactly when no error text was returned, matching the notification
            // that was raised.
            return Json(new { Result = string.IsNullOrEmpty(error) });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
        public async Task<IActionResult> RefreshOrder(int orderId)
        {
            // The success message fills two placeholders: the status text held on the record and
            // the localized local sync status. Both are empty when the record is null.
            var (record, error) = await _mintsoftManager.RefreshOrderAsync(orderId);

            if (!string.IsNullOrEmpty(error))
                _notificationService.ErrorNotification(
                    string.Format(await _localizationService.GetResourceAsync("MelveVo.Mintsoft.RefreshError"), error));
            else
                _notificationService.SuccessNotification(
                    string.Format(await _localizationService.GetResourceAsync("MelveVo.Mintsoft.Refreshed"), record?.MintsoftStatus,
                        record == null ? string.Empty : await _localizationService.GetLocalizedEnumAsync(record.Status)));

            return Json(new { Result = string.IsNullOrEmpty(error) });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
        public async Task<IActionResult> CancelOrder(int orderId)
        {
            // A missing or deleted order returns false at once, with no notification.
            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.Deleted)
                return Json(new { Result = false });

            // Cancellation reports only an error string. Null or empty means success, and this
            // decides both the notification and the Result flag.
            var error = await _mintsoftManager.CancelOrderInMintsoftAsync(order, true);

            if (!string.IsNullOrEmpty(error))
                _notificationService.ErrorNotification(
                    string.Format(await _localizationService.GetResourceAsync("MelveVo.Mintsoft.CancelOffer.Error"), error));
            else
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("MelveVo.Mintsoft.CancelOffer.Success"));

            return Json(new { Result = string.IsNullOrEmpty(error) });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
        public async Task<IActionResult> QueueSelected(string selectedIds)
        {
            // These ids are order ids, passed as one comma-separated string.
            var ids = ParseIds(selectedIds);
            // An empty or fully invalid selection returns the localized no-selection message and
            // queues nothing.
            if (!ids.Any())
                return Json(new { Message = await _localizationService.GetResourceAsync("MelveVo.Mintsoft.BulkQueue.NoSelection") });

            // QueueOrdersAsync returns how many orders were queued and how many were skipped. The
            // message template receives them as its first and second arguments.
            var (queued, skipped) = await _mintsoftManager.QueueOrdersAsync(ids);

            return Json(new
            {
                Message = string.Format(await _localizationService.GetResourceAsync("MelveVo.Mintsoft.BulkQueue.Done"), queued, skipped)
            });
        }

        /// <summary>
        /// Re-queue the selected failed sync rows for another attempt.
        /// </summary>
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> RetrySelected(ICollection<int> selectedIds)
        {
            // Unlike QueueSelected, these ids are sync record ids bound as a collection. They are
            // converted to order ids below because queuing works per order.
            if (selectedIds == null || !selectedIds.Any())
                return Json(new { Message = await _localizationService.GetResourceAsync("MelveVo.Mintsoft.Retry.NoSelection") });

            // Record ids that match no record are left out here, so they count as neither queued
            // nor skipped.
            var orderIds = new List<int>();
            foreach (var id in selectedIds)
            {
                // Loads records one at a time, so a large selection costs one lookup per id.
                var record = await _orderSyncService.GetByIdAsync(id);
                if (record != null)
                    orderIds.Add(record.OrderId);
            }

            // Retrying reuses the same queuing path as QueueSelected, so the manager applies the
            // same rules to failed orders as to new ones.
            var (queued, skipped) = await _mintsoftManager.QueueOrdersAsync(orderIds);

            return Json(new
            {
                Message = string.Format(await _localizationService.GetResourceAsync("MelveVo.Mintsoft.Retry.Done"),
                    queued, skipped)
            });
        }

        #endregion
    }
}
