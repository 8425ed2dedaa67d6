/*
 * Carries the warehouse-integration settings between the admin configuration page and the server.
 * Nearly every setting travels with a matching _OverrideForStore flag. Option lists hold the
 * choices for the drop-downs and pickers. Read-only status values (licence state, trial end,
 * connection error, scheduled tasks) ride along for display. ActiveStoreScopeConfiguration tells
 * which store, if any, the flags refer to. The constructor creates every option list empty, so a
 * model rendered before anything fills them shows empty choices instead of hitting a null list.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models
{
    public record ConfigurationModel : BaseNopModel
    {
        #region Fields

        /// <summary>
        /// Under the nopCommerce store-scope convention, zero means the all-stores configuration; a
        /// store id means the _OverrideForStore flags below say which values belong to that store
        /// alone.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }
        
        /// <summary>
        /// Like SerialNumber and StoreUrl below, this has no _OverrideForStore companion, unlike
        /// the connection, order, stock and log-mode settings.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Settings.showDebugInfo")]
        public bool showDebugInfo { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Settings.SerialNumber")]
        public string SerialNumber { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Settings.StoreUrl")]
        public string StoreUrl { get; set; }
        
        public LicenseStatus LicenseStatus { get; set; }
        
        /// <summary>
        /// Held as a string rather than a DateTime, so any date formatting is done before the value
        /// reaches this model.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        public bool IsConfigured { get; set; }

        public string ConnectionError { get; set; }

        #endregion

        #region API connection

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Each _OverrideForStore flag pairs with the property just above it: checked in a store
        /// scope, that value is kept for the store; unchecked, the store uses the all-stores value.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.ApiUrl")]
        public string ApiUrl { get; set; }
        public bool ApiUrl_OverrideForStore { get; set; }

        /// <summary>
        /// NoTrim stops nopCommerce's model binder from trimming the posted text, so a key with
        /// leading or trailing spaces is kept exactly; DataType.Password makes the editor a masked
        /// input.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.ApiKey")]
        [NoTrim]
        [DataType(DataType.Password)]
        public string ApiKey { get; set; }
        public bool ApiKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.Username")]
        public string Username { get; set; }
        public bool Username_OverrideForStore { get; set; }

        /// <summary>
        /// Same treatment as ApiKey: untrimmed and masked.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.Password")]
        [NoTrim]
        [DataType(DataType.Password)]
        public string Password { get; set; }
        public bool Password_OverrideForStore { get; set; }

        /// <summary>
        /// Picked from AvailableClients, whose SelectListItem values are text; model binding must
        /// parse the chosen value into this int.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.ClientId")]
        public int ClientId { get; set; }
        public bool ClientId_OverrideForStore { get; set; }

        public IList<SelectListItem> AvailableClients { get; set; }
        
        #endregion


        #region Upload order settings

        /// <summary>
        /// Stored as a number chosen from AvailableOrderUploadModes rather than as an enum, so the
        /// list's item values must be numeric text.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.OrderUploadMode")]
        public int OrderUploadModeId { get; set; }
        public bool OrderUploadModeId_OverrideForStore { get; set; }

        public IList<SelectListItem> AvailableOrderUploadModes { get; set; }
        
        /// <summary>
        /// The UIHint selects the DateTimeNullable editor template, so the field can be left blank
        /// and bind as null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.UploadOrdersFromDate")]
        [UIHint("DateTimeNullable")]
        public DateTime? UploadOrdersFromDate { get; set; }
        public bool UploadOrdersFromDate_OverrideForStore { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.UploadAuthorizedOrders")]
        public bool UploadAuthorizedOrders { get; set; }
        public bool UploadAuthorizedOrders_OverrideForStore { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.SkipPickupInStoreOrders")]
        public bool SkipPickupInStoreOrders { get; set; }
        public bool SkipPickupInStoreOrders_OverrideForStore { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.OrderNumberPrefix")]
        public string OrderNumberPrefix { get; set; }
        public bool OrderNumberPrefix_OverrideForStore { get; set; }

        /// <summary>
        /// Warehouse for sent orders; stock download has its own StockWarehouseId, so the two can
        /// differ.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.WarehouseId")]
        public int WarehouseId { get; set; }
        public bool WarehouseId_OverrideForStore { get; set; }
        
        public IList<SelectListItem> AvailableWarehouses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.ChannelId")]
        public int ChannelId { get; set; }
        public bool ChannelId_OverrideForStore { get; set; }
        
        public IList<SelectListItem> AvailableChannels { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.DefaultCourierService")]
        public string DefaultCourierService { get; set; }
        public bool DefaultCourierService_OverrideForStore { get; set; }
        
        /// <summary>
        /// A single free-form string, while AvailableCourierServices is a list of plain strings
        /// rather than SelectListItems, so this value is not bound to one drop-down choice.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.CourierServiceMapping")]
        public string CourierServiceMapping { get; set; }
        public bool CourierServiceMapping_OverrideForStore { get; set; }
        
        public IList<string> AvailableCourierServices { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.SendBillingDetails")]
        public bool SendBillingDetails { get; set; }
        public bool SendBillingDetails_OverrideForStore { get; set; }
        
        /// <summary>
        /// No range attribute is applied here, so whatever integer is posted binds as is.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.MaxUploadAttempts")]
        public int MaxUploadAttempts { get; set; }
        public bool MaxUploadAttempts_OverrideForStore { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.DownloadTrackingNumbers")]
        public bool DownloadTrackingNumbers { get; set; }
        public bool DownloadTrackingNumbers_OverrideForStore { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.NotifyCustomerAboutShipment")]
        public bool NotifyCustomerAboutShipment { get; set; }
        public bool NotifyCustomerAboutShipment_OverrideForStore { get; set; }
        

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.CancelOrdersInMintsoft")]
        public bool CancelOrdersInMintsoft { get; set; }
        public bool CancelOrdersInMintsoft_OverrideForStore { get; set; }
        
        /// <summary>
        /// Kept as one string although AvailableOrderStatuses offers separate status names, so the
        /// chosen statuses are combined into this single value.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.CancellableOrderStatuses")]
        public string CancellableOrderStatuses { get; set; }
        public bool CancellableOrderStatuses_OverrideForStore { get; set; }

        public IList<string> AvailableOrderStatuses { get; set; }

        #endregion

        #region Stock settings

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.DownloadStock")]
        public bool DownloadStock { get; set; }
        public bool DownloadStock_OverrideForStore { get; set; }
        
        /// <summary>
        /// Numeric id chosen from AvailableStockLevelTypes, following the same pattern as
        /// OrderUploadModeId.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.StockLevelType")]
        public int StockLevelTypeId { get; set; }
        public bool StockLevelTypeId_OverrideForStore { get; set; }
        
        public IList<SelectListItem> AvailableStockLevelTypes { get; set; }

        /// <summary>
        /// Separate from WarehouseId, letting stock be read from a different warehouse than orders
        /// are sent to.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.StockWarehouseId")]
        public int StockWarehouseId { get; set; }
        public bool StockWarehouseId_OverrideForStore { get; set; }
        
        public IList<SelectListItem> AvailableStockWarehouses { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.DeductNotUploadedOrders")]
        public bool DeductNotUploadedOrders { get; set; }
        public bool DeductNotUploadedOrders_OverrideForStore { get; set; }

        #endregion

        #region Log settings

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.LogMode")]
        public int LogModeId { get; set; }
        public bool LogModeId_OverrideForStore { get; set; }
        
        public IList<SelectListItem> AvailableLogModes { get; set; }

        /// <summary>
        /// Has no _OverrideForStore companion, unlike LogModeId just above.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Fields.LogRetentionDays")]
        public int LogRetentionDays { get; set; }
        
        #endregion

        #region Schedule tasks

        /// <summary>
        /// Status entries shown on the page; ScheduleTaskInfoModel is defined elsewhere.
        /// </summary>
        public IList<ScheduleTaskInfoModel> ScheduleTasks { get; set; }

        #endregion

        /// <summary>
        /// Creates every option list and ScheduleTasks empty. The properties stay settable, so
        /// these lists can still be replaced or set to null after construction.
        /// </summary>
        public ConfigurationModel()
        {
            AvailableClients = new List<SelectListItem>();
            AvailableOrderUploadModes = new List<SelectListItem>();
            AvailableWarehouses = new List<SelectListItem>();
            AvailableChannels = new List<SelectListItem>();
            AvailableCourierServices = new List<string>();
            AvailableOrderStatuses = new List<string>();
            AvailableStockLevelTypes = new List<SelectListItem>();
            AvailableStockWarehouses = new List<SelectListItem>();
            AvailableLogModes = new List<SelectListItem>();
            ScheduleTasks = new List<ScheduleTaskInfoModel>();
        }

        /// <summary>
        /// Plain flags outside the regions, with no display-name attribute and no store override.
        /// </summary>
        public bool HideGeneralBlock { get; set; }

        public bool HideLicenseBlock { get; set; }
    }
}
