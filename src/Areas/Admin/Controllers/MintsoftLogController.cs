/*
 * Admin controller for browsing and deleting the plugin's Mintsoft log records. List builds a
 * search model with "All" choices and renders the index view. The grid then posts the filters to
 * LogList, which converts the user's date range to UTC and fetches one page from
 * MintsoftLogService. It then loads the referenced orders and all stores in batches to fill in
 * display names. View shows a single record, including its Details, while Delete, DeleteSelected
 * and ClearAll remove records. Every action requires the plugin-management permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using MelveVo.Plugin.Misc.Mintsoft.Localization;
using MelveVo.Plugin.Misc.Mintsoft.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;
using Nop.Services;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Controllers
{
    /// <summary>
    /// Represents the Admin area controller for Mintsoft log management
    /// </summary>
    public class MintsoftLogController : BaseAdminController
    {
        #region Fields

        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly ILocalizationService _localizationService;
        protected readonly INotificationService _notificationService;
        protected readonly IOrderService _orderService;
        protected readonly IStoreService _storeService;
        /// <summary>
        /// Log service injected as its concrete class; it is the single source for searching,
        /// loading and deleting log records in this controller.
        /// </summary>
        protected readonly MintsoftLogService _logService;

        #endregion

        #region Constructor

        public MintsoftLogController(IDateTimeHelper dateTimeHelper,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IOrderService orderService,
            IStoreService storeService,
            MintsoftLogService logService)
        {
            _dateTimeHelper = dateTimeHelper;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _orderService = orderService;
            _storeService = storeService;
            _logService = logService;
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Prepares the log search model: page size, available stores, log types and levels
        /// </summary>
        /// <param name="searchModel">Log search model</param>
        protected async Task PrepareSearchModelAsync(LogSearchModel searchModel)
        {
            // One localized "All" label is reused as the first option of the store, type and level
            // dropdowns, always with value "0". LogList's "> 0" checks turn that 0 into null,
            // meaning no filter.
            var allText = await _localizationService.GetResourceAsync(MintsoftLocalizationKeys.Admin.Log.All);

            // Prepare page size for grid
            searchModel.SetGridPageSize();

            // Prepare available stores
            searchModel.AvailableStores.Add(new SelectListItem(allText, "0"));
            foreach (var store in await _storeService.GetAllStoresAsync())
                searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

            // Prepare available log types
            searchModel.AvailableLogTypes = (await MintsoftLogType.OrderUpload.ToSelectListAsync()).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
            // The enum member on the line above only picks the enum type, and the whole enum is
            // listed. Rebuilding each item as a new SelectListItem leaves Selected false, and
            // inserting at index 0 puts "All" at the top.
            searchModel.AvailableLogTypes.Insert(0, new SelectListItem(allText, "0"));

            // Prepare available log levels
            searchModel.AvailableLogLevels = (await MintsoftLogLevel.Success.ToSelectListAsync()).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
            searchModel.AvailableLogLevels.Insert(0, new SelectListItem(allText, "0"));
        }

        #endregion

        #region Methods

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> List(int? orderId = null)
        {
            // A missing, zero or negative orderId becomes null, so the list is unfiltered. For
            // example, List(15) opens the grid already filtered to order 15, while List(0) shows
            // everything.
            var searchModel = new LogSearchModel
            {
                OrderId = orderId > 0 ? orderId : null
            };

            await PrepareSearchModelAsync(searchModel);

            return View("~/Plugins/Misc.Mintsoft/Areas/Admin/Views/MintsoftLogs/Index.cshtml", searchModel);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> LogList(LogSearchModel searchModel)
        {
            // The dates are picked in the user's time zone and converted to UTC here. The to-date
            // is moved forward one day so its whole day is covered. For example, a to-date at
            // local 00:00 of some day becomes local 00:00 of the next day, converted to UTC.
            var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
            var createdFromUtc = searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : (DateTime?)null;
            var createdToUtc = searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1) : (DateTime?)null;

            // Any filter id of 0 or less is passed as null. The grid's page number is 1-based, but
            // the service takes a zero-based index, so Page 1 becomes index 0.
            var logItems = await _logService.SearchAsync(
                createdFromUtc,
                createdToUtc,
                searchModel.StoreId > 0 ? searchModel.StoreId : null,
                searchModel.LogTypeId > 0 ? searchModel.LogTypeId : null,
                searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
                searchModel.OrderId > 0 ? searchModel.OrderId : null,
                searchModel.SearchText,
                searchModel.Page - 1,
                searchModel.PageSize);

            // Distinct positive order ids from this page are collected so the orders can be loaded
            // in a single call rather than once per row.
            var orderIds = logItems
                .Where(item => item.OrderId > 0)
                .Select(item => item.OrderId)
                .Distinct()
                .ToArray();
            // Orders that no longer exist are simply absent from this dictionary. Rows that point
            // to them fall back to the raw id further down.
            var orders = (await _orderService.GetOrdersByIdsAsync(orderIds))
                .ToDictionary(order => order.Id, order => order);
            // The map from store id to name gives a null name for store id 0 or for a store that
            // no longer exists.
            var stores = (await _storeService.GetAllStoresAsync())
                .ToDictionary(store => store.Id, store => store.Name);

            // The paged result supplies the paging data to the grid. The delegate maps each log
            // row to a LogModel using the order and store lookups built above.
            var gridModel = await new LogListModel().PrepareToGridAsync(searchModel, logItems, () =>
            {
                return logItems.SelectAwait(async logItem =>
                {
                    // CustomOrderNumber uses the loaded order's number if there is one, otherwise
                    // the raw id as text, otherwise null. For example, OrderId 42 with a deleted
                    // order shows "42", and OrderId 0 shows null.
                    return new LogModel
                    {
                        Id = logItem.Id,
                        StoreName = stores.GetValueOrDefault(logItem.StoreId),
                        LogTypeId = logItem.LogTypeId,
                        LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
                        LogLevelId = logItem.LogLevelId,
                        LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                        OrderId = logItem.OrderId,
                        CustomOrderNumber = orders.GetValueOrDefault(logItem.OrderId)?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
                        Sku = logItem.Sku,
                        Message = logItem.Message,
                        CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
                    };
                });
            });

            return Json(gridModel);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> View(int id)
        {
            // An unknown id redirects to the list instead of returning an error page.
            var logItem = await _logService.GetByIdAsync(id);
            if (logItem == null)
                return RedirectToAction("List");

            // Only one record is shown here, so the order and store are fetched one by one. A zero
            // id skips the lookup and leaves the name null. Unlike the grid rows, this model also
            // carries Details.
            var order = logItem.OrderId > 0 ? await _orderService.GetOrderByIdAsync(logItem.OrderId) : null;
            var store = logItem.StoreId > 0 ? await _storeService.GetStoreByIdAsync(logItem.StoreId) : null;

            var model = new LogModel
            {
                Id = logItem.Id,
                StoreName = store?.Name,
                LogTypeId = logItem.LogTypeId,
                LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
                LogLevelId = logItem.LogLevelId,
                LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                OrderId = logItem.OrderId,
                CustomOrderNumber = order?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
                Sku = logItem.Sku,
                Message = logItem.Message,
                Details = logItem.Details,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
            };

            return View("~/Plugins/Misc.Mintsoft/Areas/Admin/Views/MintsoftLogs/View.cshtml", model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Delete(int id)
        {
            // A missing id is skipped without any notification. The action still redirects to the
            // list either way.
            var logItem = await _logService.GetByIdAsync(id);
            if (logItem != null)
            {
                await _logService.DeleteAsync(logItem);

                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(MintsoftLocalizationKeys.Admin.Log.Deleted));
            }

            return RedirectToAction("List");
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
        {
            // A null or empty selection returns 204 No Content, and the service is never called.
            if (selectedIds == null || !selectedIds.Any())
                return NoContent();

            // All selected ids are passed in one call rather than deleted one at a time.
            await _logService.DeleteAsync(selectedIds.ToArray());

            return Json(new { Result = true });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> ClearAll()
        {
            // The current grid filters are ignored here; no store, type, level or date scoping is
            // applied to this call.
            await _logService.ClearAsync();

            return Json(new { Result = true });
        }

        #endregion
    }
}
