/*
 * Admin view component that renders into one of two widget zones. In the order list button zone it
 * renders a button view, but only for users with the SyncOrders permission. In the order details
 * block it loads the order, the store's Mintsoft settings and any sync record for that order. It
 * fills an OrderSyncModel with status, tracking, attempt and log details, converting UTC times to
 * the user's time. Any zone, permission or lookup that does not match returns empty content, so
 * the widget simply does not appear.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using MelveVo.Plugin.Misc.Mintsoft.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Areas.Admin.Models.Orders;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Components;

public class MintsoftOrderViewComponent : NopViewComponent
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IOrderService _orderService;
    protected readonly IPermissionService _permissionService;
    protected readonly IWorkContext _workContext;
    protected readonly MintsoftLogService _logService;
    protected readonly MintsoftManager _mintsoftManager;
    protected readonly MintsoftOrderSyncService _orderSyncService;

    #endregion

    #region Ctor

    public MintsoftOrderViewComponent(IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IOrderService orderService,
        IPermissionService permissionService,
        IWorkContext workContext,
        MintsoftLogService logService,
        MintsoftManager mintsoftManager,
        MintsoftOrderSyncService orderSyncService)
    {
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _orderService = orderService;
        _permissionService = permissionService;
        _workContext = workContext;
        _logService = logService;
        _mintsoftManager = mintsoftManager;
        _orderSyncService = orderSyncService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">Additional parameters</param>
    /// <returns>View component result</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Every zone other than the list-button zone takes this details branch; the list-button
        // handling is only reached at the end.
        if (!widgetZone.Equals(AdminWidgetZones.OrderListButtons))
        {
            // The pattern variable orderModel is usable below only because each earlier condition
            // short-circuits. An additionalData that is not an OrderModel, or a model with Id 0,
            // renders nothing.
            if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock)
                || additionalData is not OrderModel orderModel || orderModel.Id == 0)
            {
                return Content(string.Empty);
            }

            if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_VIEW))
            {
                return Content(string.Empty);
            }

            // A model id with no stored order renders nothing rather than failing.
            if (await _orderService.GetOrderByIdAsync(orderModel.Id) is not Order order)
            {
                return Content(string.Empty);
            }

            // Settings are loaded for the order's own store, so each store's enable flag and
            // credentials decide this order's view.
            var settings = await _mintsoftManager.LoadSettingsAsync(order.StoreId);

            var orderSync = await _orderSyncService.GetByOrderIdAsync(order.Id);

            var isEnabled = settings.Enabled && MintsoftHttpClient.HasCredentials(settings);

            // The block is hidden only when the integration is off and the order was never synced.
            // An existing sync record is still shown with IsEnabled false after the integration is
            // switched off.
            if (!isEnabled && orderSync == null)
            {
                return Content(string.Empty);
            }

            var model = new OrderSyncModel
            {
                OrderId = order.Id,
                CustomOrderNumber = order.CustomOrderNumber,
                IsEnabled = isEnabled,
                CanEdit = await _permissionService.AuthorizeAsync(MintsoftPermissionProvider.SyncOrders),
                LogCount = await _logService.CountByOrderAsync(order.Id)
            };

            if (orderSync != null)
            {
                model.Id = orderSync.Id;
                model.StatusId = orderSync.StatusId;
                model.Status = await _localizationService.GetLocalizedEnumAsync(orderSync.Status);
                model.MintsoftOrderId = orderSync.MintsoftOrderId;
                model.MintsoftOrderNumber = orderSync.MintsoftOrderNumber;
                model.MintsoftStatus = orderSync.MintsoftStatus;
                model.TrackingNumber = orderSync.TrackingNumber;
                model.TrackingUrl = orderSync.TrackingUrl;
                model.CourierService = orderSync.CourierService;
                model.ShipmentId = orderSync.ShipmentId;
                model.Attempts = orderSync.Attempts;
                model.LastError = orderSync.LastError;
                // A retry time is shown only for a Failed record that has one. A record in any
                // other status leaves NextAttemptOn null even when NextAttemptOnUtc is set.
                model.NextAttemptOn = orderSync.NextAttemptOnUtc.HasValue && orderSync.Status == MintsoftSyncStatus.Failed
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(orderSync.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                    : null;
                model.UploadedOn = orderSync.UploadedOnUtc is not null 
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(orderSync.UploadedOnUtc.Value, DateTimeKind.Utc)
                    : null;
                
                model.DespatchedOn = orderSync.DespatchedOnUtc is not null 
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(orderSync.DespatchedOnUtc.Value, DateTimeKind.Utc)
                    : null;
                
                // UpdatedOnUtc is non-nullable, so it is always converted, unlike the optional
                // times above.
                model.UpdatedOn =
                    await _dateTimeHelper.ConvertToUserTimeAsync(orderSync.UpdatedOnUtc, DateTimeKind.Utc);
            }

            // This per-user flag is read from the current customer's generic attributes, so each
            // admin keeps their own collapsed or expanded choice for the block.
            ViewBag.MintsoftSettingsHideCardOptionsBlock = await _genericAttributeService.GetAttributeAsync<bool>(
                await _workContext.GetCurrentCustomerAsync(), MintsoftDefaults.HideOrderBlock);
            return View(MintsoftDefaults.OrderSyncViewComponent, model);
        }

        // The list buttons check only SyncOrders; the ORDERS_VIEW check above applies to the
        // details block alone.
        if (!await _permissionService.AuthorizeAsync(MintsoftPermissionProvider.SyncOrders))
        {
            return Content(string.Empty);
        }

        // The button view is rendered without a model.
        return View(MintsoftDefaults.OrderListButtonsView);
    }

    #endregion
}
