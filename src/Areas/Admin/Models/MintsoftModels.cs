using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models
{
    /// <summary>
    /// Represents scheduled tasks information model
    /// </summary>
    public partial record ScheduleTaskInfoModel : BaseNopModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets scheduled tasks name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether scheduled tasks is exists
        /// </summary>
        public bool Exists { get; set; }

        /// <summary>
        /// Gets or sets scheduled tasks state (olny for exists tasks)
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the interval minutes
        /// </summary>
        public int IntervalMinutes { get; set; }

        /// <summary>
        /// Gets or sets scheduled last start time (olny for exists tasks)
        /// </summary>
        public DateTime? LastStart { get; set; }

        /// <summary>
        /// Gets or sets scheduled last success time (olny for exists tasks)
        /// </summary>
        public DateTime? LastSuccess { get; set; }

        /// <summary>
        /// Schedule task run button name (depends on type of task)
        /// </summary>
        public string RunButtonName { get; set; }

        #endregion
    }

    /// <summary>
    /// Represents a Mintsoft log model
    /// </summary>
    public partial record LogModel : BaseNopEntityModel
    {

        #region Properties

        /// <summary>
        /// Gets or sets the store name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Gets or sets the log type identifier
        /// </summary>
        public int LogTypeId { get; set; }

        /// <summary>
        /// Gets or sets the log type name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.LogType")]
        public string LogType { get; set; }

        /// <summary>
        /// Gets or sets the log level identifier
        /// </summary>
        public int LogLevelId { get; set; }

        /// <summary>
        /// Gets or sets the log level name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.LogLevel")]
        public string LogLevel { get; set; }

        /// <summary>
        /// Gets or sets the order identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.OrderId")]
        public int OrderId { get; set; }

        /// <summary>
        /// Gets or sets the custom order number
        /// </summary>
        public string CustomOrderNumber { get; set; }

        /// <summary>
        /// Gets or sets the stock keeping unit (SKU) of the product
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Sku")]
        public string Sku { get; set; }

        /// <summary>
        /// Gets or sets the log message
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Message")]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the log details
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Details")]
        public string Details { get; set; }

        /// <summary>
        /// Gets or sets the creation date
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }

    /// <summary>
    /// Represents a Mintsoft log search model
    /// </summary>
    public partial record LogSearchModel : BaseSearchModel
    {
        #region Ctor
        public LogSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }
        #endregion

        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.Store")]
        public int StoreId { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.LogType")]
        public int LogTypeId { get; set; }
        public IList<SelectListItem> AvailableLogTypes { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }
        public IList<SelectListItem> AvailableLogLevels { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Log.Search.SearchText")]
        public string SearchText { get; set; }

        #endregion
    }

    /// <summary>
    /// Represents a Mintsoft log list model
    /// </summary>
    public partial record LogListModel : BasePagedListModel<LogModel>
    {
    }
}
