/*
 * Scheduled task that asks MintsoftManager to download stock, but only when the plugin is found
 * and marked installed. Any exception from the download is written to the nopCommerce log,
 * prefixed with the plugin's system name, and is not passed on to the scheduler.
 */
using Nop.Services.ScheduleTasks;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using MelveVo.Plugin.Misc.Mintsoft.Services;
using Microsoft.AspNetCore.Http;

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

        public async Task ExecuteAsync()
        {
            var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(MintsoftDefaults.SystemName);
            // A null descriptor (plugin not found) and a false Installed flag both fail this
            // check, so the task does nothing.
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
