using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models;

/// <summary>
/// Represents an order sync list model
/// </summary>
public record OrderSyncListModel : BasePagedListModel<OrderSyncModel>
{
}
