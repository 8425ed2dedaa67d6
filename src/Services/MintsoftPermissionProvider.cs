using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Declares the plugin permissions
/// </summary>
public class MintsoftPermissionProvider : IPermissionConfigManager
{
    /// <summary>
    /// Permission to upload, refresh, cancel and queue orders in Mintsoft
    /// </summary>
    public const string SyncOrders = "MelveVo.Mintsoft.SyncOrders";

    /// <summary>
    /// Gets all permission configurations
    /// </summary>
    public IList<PermissionConfig> AllConfigs => new List<PermissionConfig>
    {
        new("Admin area. Mintsoft. Synchronize orders", SyncOrders, "Orders", "Administrators")
    };
}
