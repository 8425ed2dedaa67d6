/*
 * Installs, updates and removes the plugin's data in nopCommerce, and registers the plugin as a
 * widget for the admin order details and order list zones. InstallAsync saves default settings,
 * activates the widget, creates the scheduled tasks, installs locale resources and calls
 * _vsn.GetTrialStartAsync before the base call. UninstallAsync undoes the same steps, and
 * UpdateAsync raises the stored settings Version and re-runs the task and resource installation.
 * GetScheduleTasks is the one task list shared by all three, so install, update and uninstall
 * always cover the same tasks.
 */
using MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Components;
using MelveVo.Plugin.Misc.Mintsoft.Logger;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Mintsoft;

/// <summary>
/// Represents the Mintsoft plugin
/// </summary>
public class MintsoftPlugin : BasePlugin, IMiscPlugin, IPlugin, IWidgetPlugin
{
    #region Fields

    protected readonly INopUrlHelper _nopUrlHelper;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly WidgetSettings _widgetSettings;
    protected readonly TestDataPlugin _vsn;

    #endregion

    #region Ctor

    public MintsoftPlugin(INopUrlHelper nopUrlHelper,
        IRepository<GenericAttribute> genericAttributeRepository,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        WidgetSettings widgetSettings,
        TestDataPlugin vsn)
    {
        _nopUrlHelper = nopUrlHelper;
        _genericAttributeRepository = genericAttributeRepository;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _widgetSettings = widgetSettings;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Each tuple gives a task's display name, its type string (used as the lookup key) and its run
    /// interval in seconds; adding a tuple here makes install, update and uninstall all handle the
    /// new task.
    /// </summary>
    protected static IEnumerable<(string Name, string Type, int Seconds)> GetScheduleTasks()
    {
        yield return MintsoftDefaults.UploadOrdersTask;
        yield return MintsoftDefaults.DownloadTrackingTask;
        yield return MintsoftDefaults.DownloadStockTask;
    }

    /// <summary>
    /// Safe to call repeatedly: a task is matched by its type, not its name, and is inserted only
    /// when no task of that type exists, so a call from UpdateAsync adds only new tasks and leaves
    /// existing ones and their intervals unchanged.
    /// </summary>
    protected async Task InstallScheduleTasksAsync()
    {
        foreach (var (name, type, seconds) in GetScheduleTasks())
        {
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is not null)
                continue;

            // New tasks start enabled, and StopOnError false keeps a task scheduled after a failed
            // run.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                Seconds = seconds,
                Name = name,
                Type = type,
                StopOnError = false,
            });
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return _nopUrlHelper.RouteUrl(MintsoftDefaults.ConfigurationRouteName);
    }

    /// <summary>
    /// Gets widget zones where this widget should be rendered
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // Both zones are served by the same view component, because GetWidgetViewComponent ignores
        // the zone it is given.
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.OrderDetailsBlock,
            AdminWidgetZones.OrderListButtons
        });
    }

    /// <summary>
    /// Gets a type of a view component for displaying widget
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // widgetZone is not read; every zone gets this component.
        return typeof(MintsoftOrderViewComponent);
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    public async override Task InstallAsync()
    {
        // Defaults leave the plugin disabled with empty credentials, and set
        // UploadOrdersFromDateUtc to the moment of installation. Version is stamped with
        // PluginLog.ReleaseVersion so that UpdateAsync has a value to compare against later.
        await _settingService.SaveSettingAsync(new MintsoftSettings
        {
            Enabled = false,
            ApiUrl = MintsoftDefaults.DefaultApiUrl,
            ApiKey = string.Empty,
            Username = string.Empty,
            Password = string.Empty,
            ClientId = 0,

            OrderUploadMode = Domain.OrderUploadMode.Automatic,
            UploadOrdersFromDateUtc = DateTime.UtcNow,
            UploadAuthorizedOrders = false,
            SkipPickupInStoreOrders = false,
            OrderNumberPrefix = string.Empty,
            WarehouseId = 0,
            ChannelId = 0,
            DefaultCourierService = string.Empty,
            CourierServiceMapping = string.Empty,
            SendBillingDetails = true,
            MaxUploadAttempts = 5,

            DownloadTrackingNumbers = true,
            NotifyCustomerAboutShipment = true,
            CancelOrdersInMintsoft = true,
            CancellableOrderStatuses = MintsoftDefaults.DefaultCancellableOrderStatuses,

            DownloadStock = false,
            StockLevelType = Domain.StockLevelType.Available,
            StockWarehouseId = 0,
            DeductNotUploadedOrders = true,

            LogMode = Domain.IntegrationLogMode.All,
            LogRetentionDays = 30,
            showDebugInfo = false,
            SerialNumber = string.Empty,
            Version = PluginLog.ReleaseVersion
        });

        // The check stops a reinstall from adding the system name twice, and the widget settings
        // are saved only when the list actually changes.
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(MintsoftDefaults.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Add(MintsoftDefaults.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        // Runs after the settings are saved; base.InstallAsync comes last, once all plugin data is
        // in place.
        await InstallScheduleTasksAsync();
        await InstallLocaleResources.InstallAsync();

        //the trial period starts with the first installation
        await _vsn.GetTrialStartAsync();

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public async override Task UninstallAsync()
    {
        // A single bulk delete removes every generic attribute whose key starts with the plugin's
        // prefix, whatever entity it belongs to.
        await _genericAttributeRepository.DeleteAsync(ga => ga.Key.StartsWith("MelveVo.Mintsoft."));

        // Remove does nothing when the name is absent, and the settings are saved either way.
        _widgetSettings.ActiveWidgetSystemNames.Remove(MintsoftDefaults.SystemName);
        await _settingService.SaveSettingAsync(_widgetSettings);

        await _settingService.DeleteSettingAsync<MintsoftSettings>();

        // Only tasks found by type are deleted; a task that is already gone is skipped.
        foreach (var (_, type, _) in GetScheduleTasks())
        {
            var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
            if (task is not null)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        // Locale resources are removed by name prefix, not by listing each one.
        await InstallLocaleResources.UnInstallAsync(MintsoftDefaults.LocaleResources.PluginResourceNamePrefix);

        await base.UninstallAsync();
    }

    /// <summary>
    /// Plugin update
    /// </summary>
    /// <param name="currentVersion">Current version of the plugin</param>
    /// <param name="targetVersion">New version of the plugin</param>
    public async override Task UpdateAsync(string currentVersion, string targetVersion)
    {
        var settings = await _settingService.LoadSettingAsync<MintsoftSettings>();

        // Version only moves forward. For example, a stored 3 with ReleaseVersion 4 saves 4, while
        // a stored 4 or 5 saves nothing. Only the Version property is written, and the cache is
        // cleared so that the next settings load reads the new value.
        if (settings.Version < PluginLog.ReleaseVersion)
        {
            settings.Version = PluginLog.ReleaseVersion;
            await _settingService.SaveSettingAsync(settings, x => x.Version);
            await _settingService.ClearCacheAsync();
        }

        // Re-running the install adds any tasks or resources that are new in this release; tasks
        // that already exist are left unchanged.
        await InstallScheduleTasksAsync();
        await InstallLocaleResources.UpdateAsync();

        await base.UpdateAsync(currentVersion, targetVersion);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    public bool HideInWidgetList => true;

    #endregion
}
