using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models;

/// <summary>
/// Represents an order sync search model
/// </summary>
public record OrderSyncSearchModel : BaseSearchModel
{
    #region Ctor

    public OrderSyncSearchModel()
    {
        AvailableStores = [];
        AvailableStatuses = [];
    }
    #endregion

    /// <summary>
    /// Gets or sets store identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Search.Store")]
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets available stores
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }

    /// <summary>
    /// Gets or sets status identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Search.Status")]
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets available statuses
    /// </summary>
    public IList<SelectListItem> AvailableStatuses { get; set; }

    /// <summary>
    /// Gets or sets order id (nop)
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Mintsoft.Sync.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }
}
