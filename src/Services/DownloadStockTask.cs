using Nop.Services.ScheduleTasks;
using Nop.Services.Logging;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Plugins;
using Nop.Services.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Shipping;
using MelveVo.Plugin.Misc.Mintsoft.Services;
using MelveVo.Plugin.Misc.Mintsoft.Models;
using Microsoft.AspNetCore.Http;
using Nop.Services.Customers;
using Nop.Core.Domain.Customers;

namespace MelveVo.Plugin.Misc.Mintsoft.Services
{
    public class DownloadStockTask : IScheduleTask
    {
        protected readonly ILogger _logger;
        protected readonly IPluginService _pluginService;
        protected readonly MintsoftManager _mintsoftManager;

        public DownloadStockTask(ILogger logger,
            IPluginService pluginService,
            MintsoftManager mintsoftManager)
        {
            _logger = logger;
            _pluginService = pluginService;
            _mintsoftManager = mintsoftManager;
        }

        public async System.Threading.Tasks.Task ExecuteAsync()
        {
            var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(MintsoftDefaults.SystemName);
            if (pluginDescriptor?.Installed != true)
            {
                return;
            }

            try
            {
                await _mintsoftManager.DownloadStockAsync();
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(MintsoftDefaults.SystemName + "- Download stock service error: " + ex.Message, ex);
            }
        }
    }
}
