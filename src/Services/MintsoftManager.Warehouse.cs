/*
 * Chooses the Mintsoft warehouse id: a positive configured id wins; otherwise the fetched list
 * gives an id only when exactly one warehouse is active.
 */
using MelveVo.Plugin.Misc.Mintsoft.Api;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Mintsoft.Services
{
    public partial class MintsoftManager
    {
        public async Task<(int? id, string errors)> GetWarehouseIdAsync(MintsoftSettings settings)
        {
            if (settings.WarehouseId > 0)
                return (settings.WarehouseId, null);

            var (warehouses, errors) = await GetWarehousesAsync(settings, null);
            if (!string.IsNullOrEmpty(errors))
                return (null, errors);

            var activeWarehouses = warehouses.Where(warehouse => warehouse.Active).ToList();

            // Zero or several active warehouses give (null, null): no id and no error.
            return (activeWarehouses.Count == 1 ? activeWarehouses[0].ID : null, null);
        }
    }
}
