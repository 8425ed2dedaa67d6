/*
 * Scheduled task that, when the plugin is found and installed, uploads orders through
 * MintsoftManager and then deletes old log records. Each step has its own try block, so an upload
 * failure is logged and the cleanup still runs. Errors from either step are written to the
 * nopCommerce log, prefixed with the plugin's system name, and are not passed on to the scheduler.
 */
using Nop.Services.ScheduleTasks;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using MelveVo.Plugin.Misc.Mintsoft.Services;
using Microsoft.AspNetCore.Http;

namespace MelveVo.Plugin.Misc.Mintsoft.Services
    {
    public class UploadOrdersTask : IScheduleTask
    {
        protected readonly ILogger _logger;
        protected readonly IPluginService _pluginService;
        protected readonly MintsoftManager _mintsoftManager;

        public UploadOrdersTask(ILogger logger,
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
            // The null-conditional comparison treats a missing descriptor the same as an
            // uninstalled plugin, so neither step runs.
            if (pluginDescriptor?.Installed != true)
            {
                return;
            }

            //Upload orders
            try
            {
                await _mintsoftManager.UploadOrdersAsync();
            }
            catch(Exception ex)
            {
                await _logger.ErrorAsync(MintsoftDefaults.SystemName + "- Upload order service error: " + ex.Message, ex);
            }

            //Delete old log records
            try
            {
                // Runs after the upload whether or not it threw, because the upload's exception
                // was caught above.
                await _mintsoftManager.DeleteOldLogRecordsAsync();
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(MintsoftDefaults.SystemName + "- Delete old log records service error: " + ex.Message, ex);
            }
        }
    }
}
