/*
 * Serves the admin configuration page for the Mintsoft integration. The GET Configure action
 * builds a ConfigurationModel from the store-scoped settings, the global settings, per-store
 * override flags, lookups fetched live from Mintsoft and the state of the schedule tasks. Every
 * HttpPost variant ends by calling that GET action, so the page is always rebuilt from stored
 * values. Saving is split in two: SaveLicenseSettingsAsync writes the store-independent fields and
 * SaveSettingsAsync writes the scoped fields. Both defer cache clearing until all writes are done.
 * The run actions report job counts through NotifyRunResultAsync, while the log and trial actions
 * post notifications and redirect back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using MelveVo.Plugin.Misc.Mintsoft.Logger;
using MelveVo.Plugin.Misc.Mintsoft.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Controllers;

/// <summary>
/// Configuration controller for the Mintsoft integration plugin.
/// </summary>
public class MintsoftSettingsController : BaseAdminController
{
	#region Fields

	protected readonly ZENDATRALogger _zendatraLogger;
	protected readonly IDateTimeHelper _dateTimeHelper;
	protected readonly IGenericAttributeService _genericAttributeService;
	protected readonly ILocalizationService _localizationService;
	protected readonly INotificationService _notificationService;
	protected readonly IScheduleTaskService _scheduleTaskService;
	protected readonly ISettingService _settingService;
	protected readonly IStaticCacheManager _staticCacheManager;
	protected readonly IStoreContext _storeContext;
	protected readonly IWorkContext _workContext;
	protected readonly MintsoftManager _mintsoftManager;
	/// <summary>
	/// Supplies the licence message, licence status, store URL and trial data shown on the page;
	/// its registration is refreshed whenever the serial number is saved.
	/// </summary>
	protected readonly TestDataPlugin _vsn;

	#endregion

	#region ctor

	public MintsoftSettingsController(
		ZENDATRALogger zendatraLogger,
		IDateTimeHelper dateTimeHelper,
		IGenericAttributeService genericAttributeService,
		ILocalizationService localizationService,
		INotificationService notificationService,
		IScheduleTaskService scheduleTaskService,
		ISettingService settingService,
		IStaticCacheManager staticCacheManager,
		IStoreContext storeContext,
		IWorkContext workContext,
		MintsoftManager mintsoftManager,
		TestDataPlugin vsn)
	{
		_zendatraLogger = zendatraLogger;
		_dateTimeHelper = dateTimeHelper;
		_genericAttributeService = genericAttributeService;
		_localizationService = localizationService;
		_notificationService = notificationService;
		_scheduleTaskService = scheduleTaskService;
		_settingService = settingService;
		_staticCacheManager = staticCacheManager;
		_storeContext = storeContext;
		_workContext = workContext;
		_mintsoftManager = mintsoftManager;
		_vsn = vsn;
	}

	#endregion

	#region Utilities

	/// <summary>
	/// Shows the text from GetMessageAboutLicenceAsync as an error notification, and nothing when
	/// that text is null or empty.
	/// </summary>
	protected async Task NotifyAboutLicenceAsync()
	{
		var licenseMessage = await _vsn.GetMessageAboutLicenceAsync();

		if (!string.IsNullOrEmpty(licenseMessage))
			_notificationService.ErrorNotification(licenseMessage);
	}

	/// <summary>
	/// Writes a debug message only when the debug logging mode is enabled.
	/// </summary>
	protected async Task LogMessageAsync(string message)
	{
		// Store 0 is the global scope, so the debug switch is read from global settings whichever
		// store is being edited.
		var mintsoftSettings = await _mintsoftManager.LoadSettingsAsync(0);

		if (mintsoftSettings.showDebugInfo)
			await _zendatraLogger.LogMessageAsync(message);
	}

	/// <summary>
	/// Clears both the setting service cache and the all-stores settings dictionary so the next
	/// load reads fresh values. The save helpers write with clearCache set to false and call this
	/// once at the end.
	/// </summary>
	protected async Task ClearSettingsCacheAsync()
	{
		//clear settings cache
		await _settingService.ClearCacheAsync();

		//clear all settings cache (for all stores)
		await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
	}

	/// <summary>
	/// Keeps the saved value selectable even when it is unavailable in Mintsoft anymore.
	/// </summary>
	protected static void EnsureSelectedItem(IList<SelectListItem> items, int id)
	{
		// A saved id the API no longer returns gets a placeholder entry so the dropdown can still
		// show it. For example, id 7 missing from the list adds the text "#7" with value "7". Id 0
		// is skipped because every list already starts with a "0" entry.
		if (id > 0 && !items.Any(item => item.Value == id.ToString()))
			items.Add(new SelectListItem($"#{id}", id.ToString()));
	}

	/// <summary>
	/// Loads Mintsoft account specific selectors when all required connection details are present.
	/// </summary>
	protected async Task PrepareAccountDataAsync(ConfigurationModel model, MintsoftSettings settings)
	{
		// These zero-valued entries are added first, even when no credentials exist, so each
		// dropdown always has a "none" or "all" choice that maps to 0 in settings.
		model.AvailableWarehouses.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Fields.Warehouse.NotSelected"), "0"));
		model.AvailableStockWarehouses.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Fields.StockWarehouse.Aggregate"), "0"));
		model.AvailableChannels.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Fields.Channel.NotSelected"), "0"));
		model.AvailableClients.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Fields.Client.All"), "0"));

		// IsConfigured comes from MintsoftHttpClient.HasCredentials, so the remote calls are made
		// only when connection details are present.
		if (model.IsConfigured)
		{
			// Each of the five lookups gets its own 15-second timeout, so a slow API can hold up
			// page rendering for up to about 75 seconds in total.
			var timeout = TimeSpan.FromSeconds(15);
			var (warehouses, warehousesError) = await _mintsoftManager.GetWarehousesAsync(settings, timeout);

			// The warehouse call acts as the connectivity probe. If it fails, its error is stored
			// for the page warning and none of the other lookups are attempted.
			if (!string.IsNullOrEmpty(warehousesError))
				model.ConnectionError = warehousesError;
			else
			{
				// Both warehouse dropdowns get identical labels. With code "MAIN" and name "Leeds"
				// the label is "Leeds (MAIN)"; with an empty code it is just "Leeds".
				foreach (var warehouse in warehouses.OrderBy(warehouse => warehouse.Name))
				{
					var label = string.IsNullOrEmpty(warehouse.Code) ? warehouse.Name : $"{warehouse.Name} ({warehouse.Code})";

					// Inactive warehouses stay selectable but get a bracketed suffix taken from
					// the Admin.Common.Unknown resource.
					if (!warehouse.Active)
						label += $" [{await _localizationService.GetResourceAsync("Admin.Common.Unknown")}]";

					model.AvailableWarehouses.Add(new SelectListItem(label, warehouse.ID.ToString()));
					model.AvailableStockWarehouses.Add(new SelectListItem(label, warehouse.ID.ToString()));
				}

				// Errors from this and the later lookups are discarded, and their lists are used
				// as returned.
				var (channels, _) = await _mintsoftManager.GetChannelsAsync(settings, timeout);

				// Inactive channels are hidden unless one of them is the currently saved channel,
				// so an existing choice is not lost from the list.
				foreach (var channel in channels
					.Where(channel => channel.Active || channel.ID == model.ChannelId)
					.OrderBy(channel => channel.Name))
					model.AvailableChannels.Add(new SelectListItem(channel.Name, channel.ID.ToString()));

				var (courierServices, _) = await _mintsoftManager.GetCourierServicesAsync(settings, timeout);

				// Courier services become plain strings of the form "Name (ID)", e.g. "Express
				// (12)". Only active services with a non-blank name are kept, sorted by name.
				model.AvailableCourierServices = courierServices
					.Where(service => service.Active && !string.IsNullOrWhiteSpace(service.Name))
					.OrderBy(service => service.Name)
					.Select(service => $"{service.Name} ({service.ID})")
					.ToList();

				var (statuses, _) = await _mintsoftManager.GetOrderStatusesAsync(settings, timeout);

				// Statuses are ordered by ID, not by name. Each one uses Name when it is
				// non-blank, otherwise ExternalName, and entries where both are blank are dropped.
				model.AvailableOrderStatuses = statuses
					.OrderBy(status => status.ID)
					.Select(status => string.IsNullOrWhiteSpace(status.Name) ? status.ExternalName : status.Name)
					.Where(name => !string.IsNullOrWhiteSpace(name))!
					.ToList();

				var (clients, _) = await _mintsoftManager.GetClientsAsync(settings, timeout);

				// Client labels add the short name in parentheses when there is one, matching the
				// warehouse label style.
				foreach (var client in clients.OrderBy(client => client.Name))
					model.AvailableClients.Add(new SelectListItem(string.IsNullOrEmpty(client.ShortName)
							? client.Name
							: $"{client.Name} ({client.ShortName})", client.ID.ToString()));
			}
		}

		// Runs after the remote lists are filled, so a placeholder is added only for ids the API
		// did not return or when the lookups were skipped.
		EnsureSelectedItem(model.AvailableWarehouses, model.WarehouseId);
		EnsureSelectedItem(model.AvailableStockWarehouses, model.StockWarehouseId);
		EnsureSelectedItem(model.AvailableChannels, model.ChannelId);
		EnsureSelectedItem(model.AvailableClients, model.ClientId);
	}

	protected async Task PrepareScheduleTasksAsync(ConfigurationModel model)
	{
		// Each entry pairs a task tuple from MintsoftDefaults with the resource name used for its
		// run button.
		var tasks = new[]
		{
			(Task: MintsoftDefaults.UploadOrdersTask, ResourceName: "Plugins.MelveVo.Mintsoft.ScheduleTask.RunUploadButton"),
			(Task: MintsoftDefaults.DownloadTrackingTask, ResourceName: "Plugins.MelveVo.Mintsoft.ScheduleTask.RunTrackingButton"),
			(Task: MintsoftDefaults.DownloadStockTask, ResourceName: "Plugins.MelveVo.Mintsoft.ScheduleTask.RunStockButton")
		};

		foreach (var (task, resourceName) in tasks)
		{
			// The task tuple supplies the display name and type used for lookup, plus the interval
			// in seconds to show when no task record exists.
			var (name, type, defaultSeconds) = task;
			// A missing task record yields null. Below, it is shown as not existing and disabled,
			// with the default name and interval and no run times.
			var scheduleTask = await _scheduleTaskService.GetTaskByTypeAsync(type);

			// The interval is shown in whole minutes using integer division: 3600 seconds gives
			// 60, and 90 seconds gives 1.
			model.ScheduleTasks.Add(new ScheduleTaskInfoModel
			{
				Name = scheduleTask?.Name ?? name,
				Exists = scheduleTask != null,
				Enabled = scheduleTask?.Enabled ?? false,
				IntervalMinutes = (scheduleTask?.Seconds ?? defaultSeconds) / 60,
				LastStart = scheduleTask?.LastStartUtc is { } lastStart
					? await _dateTimeHelper.ConvertToUserTimeAsync(lastStart, DateTimeKind.Utc)
					: null,
				LastSuccess = scheduleTask?.LastSuccessUtc is { } lastSuccess
					? await _dateTimeHelper.ConvertToUserTimeAsync(lastSuccess, DateTimeKind.Utc)
					: null,
				RunButtonName = resourceName
			});
		}
	}

	/// <summary>
	/// Persists only the settings form (the global part) into the global settings.
	/// </summary>
	protected async Task SaveLicenseSettingsAsync(ConfigurationModel model)
	{
		//load global settings
		var mintsoftSettings = await _mintsoftManager.LoadSettingsAsync(0);

		//save settings
		mintsoftSettings.showDebugInfo = model.showDebugInfo;

		// A null serial number is saved as an empty string, and surrounding whitespace is always
		// removed.
		mintsoftSettings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

		// Both fields are written to store 0, so they stay global even when a store scope is
		// active on the page.
		await _settingService.SaveSettingAsync(mintsoftSettings, settings => settings.showDebugInfo, 0, false);
		await _settingService.SaveSettingAsync(mintsoftSettings, settings => settings.SerialNumber, 0, false);

		//clear cache
		await ClearSettingsCacheAsync();

		//Update license
		await _vsn.RefreshRegisterAsync();
	}

	/// <summary>
	/// Persists the settings form values and warns about an incomplete configuration.
	/// </summary>
	protected async Task SaveSettingsAsync(ConfigurationModel model)
	{
		//load settings for a chosen store scope
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
		// Values not overridden for this store come back from the global settings. Whatever is
		// saved as non-overridden below therefore reflects the form, not the store.
		var mintsoftSettings = await _mintsoftManager.LoadSettingsAsync(storeScope);

		//save settings
		mintsoftSettings.Enabled = model.Enabled;
		// A blank API URL falls back to MintsoftDefaults.DefaultApiUrl instead of being stored
		// empty.
		mintsoftSettings.ApiUrl = string.IsNullOrWhiteSpace(model.ApiUrl) ? MintsoftDefaults.DefaultApiUrl : model.ApiUrl.Trim();
		mintsoftSettings.ApiKey = model.ApiKey?.Trim() ?? string.Empty;
		mintsoftSettings.Username = model.Username?.Trim() ?? string.Empty;
		// Unlike the other text fields, the password is not trimmed, so leading or trailing spaces
		// are kept.
		mintsoftSettings.Password = model.Password ?? string.Empty;
		// Negative ids from the form are clamped to 0, which means "not selected" (or "all" for
		// client) in the dropdowns.
		mintsoftSettings.ClientId = Math.Max(0, model.ClientId);
		// The integer id is cast straight to the enum without a range check, so it must match one
		// of the values offered by AvailableOrderUploadModes.
		mintsoftSettings.OrderUploadMode = (OrderUploadMode)model.OrderUploadModeId;
		// The date is entered in the admin's time zone and stored as UTC; the GET action converts
		// it back for display.
		mintsoftSettings.UploadOrdersFromDateUtc = model.UploadOrdersFromDate.HasValue
			? _dateTimeHelper.ConvertToUtcTime(model.UploadOrdersFromDate.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
			: null;
		mintsoftSettings.UploadAuthorizedOrders = model.UploadAuthorizedOrders;
		mintsoftSettings.SkipPickupInStoreOrders = model.SkipPickupInStoreOrders;
		mintsoftSettings.OrderNumberPrefix = model.OrderNumberPrefix?.Trim() ?? string.Empty;
		mintsoftSettings.WarehouseId = Math.Max(0, model.WarehouseId);
		mintsoftSettings.ChannelId = Math.Max(0, model.ChannelId);
		mintsoftSettings.DefaultCourierService = model.DefaultCourierService?.Trim() ?? string.Empty;
		mintsoftSettings.CourierServiceMapping = model.CourierServiceMapping?.Trim() ?? string.Empty;
		mintsoftSettings.SendBillingDetails = model.SendBillingDetails;
		mintsoftSettings.MaxUploadAttempts = model.MaxUploadAttempts;
		mintsoftSettings.DownloadTrackingNumbers = model.DownloadTrackingNumbers;
		mintsoftSettings.NotifyCustomerAboutShipment = model.NotifyCustomerAboutShipment;
		mintsoftSettings.CancelOrdersInMintsoft = model.CancelOrdersInMintsoft;
		// Splits on MintsoftDefaults.ListSeparators, trims each entry, drops blanks, removes
		// duplicates ignoring case while keeping the first spelling, then joins the result with ",
		// ".
		mintsoftSettings.CancellableOrderStatuses = string.Join(", ", (model.CancellableOrderStatuses ?? string.Empty)
			.Split(MintsoftDefaults.ListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Distinct(StringComparer.InvariantCultureIgnoreCase));
		mintsoftSettings.DownloadStock = model.DownloadStock;
		mintsoftSettings.StockLevelType = (StockLevelType)model.StockLevelTypeId;
		mintsoftSettings.StockWarehouseId = Math.Max(0, model.StockWarehouseId);
		mintsoftSettings.DeductNotUploadedOrders = model.DeductNotUploadedOrders;
		mintsoftSettings.LogMode = (IntegrationLogMode)model.LogModeId;
		mintsoftSettings.LogRetentionDays = model.LogRetentionDays;

		// The API key, username and password share one override state. Ticking any of the three
		// saves all three for the store, matching how the GET action derives their flags.
		var credentialsOverride = model.ApiKey_OverrideForStore || model.Username_OverrideForStore || model.Password_OverrideForStore;

		// With clearCache set to false these writes do not clear the cache one by one;
		// ClearSettingsCacheAsync runs once after all of them.
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.Enabled, model.Enabled_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.ApiUrl, model.ApiUrl_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.ApiKey, credentialsOverride, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.Username, credentialsOverride, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.Password, credentialsOverride, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.ClientId, model.ClientId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.OrderUploadMode, model.OrderUploadModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.UploadOrdersFromDateUtc, model.UploadOrdersFromDate_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.UploadAuthorizedOrders, model.UploadAuthorizedOrders_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.SkipPickupInStoreOrders, model.SkipPickupInStoreOrders_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.OrderNumberPrefix, model.OrderNumberPrefix_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.WarehouseId, model.WarehouseId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.ChannelId, model.ChannelId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.DefaultCourierService, model.DefaultCourierService_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.CourierServiceMapping, model.CourierServiceMapping_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.SendBillingDetails, model.SendBillingDetails_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.DownloadTrackingNumbers, model.DownloadTrackingNumbers_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.NotifyCustomerAboutShipment, model.NotifyCustomerAboutShipment_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.CancelOrdersInMintsoft, model.CancelOrdersInMintsoft_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.CancellableOrderStatuses, model.CancellableOrderStatuses_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.DownloadStock, model.DownloadStock_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.StockLevelType, model.StockLevelTypeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.StockWarehouseId, model.StockWarehouseId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.DeductNotUploadedOrders, model.DeductNotUploadedOrders_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(mintsoftSettings, settings => settings.LogMode, model.LogModeId_OverrideForStore, storeScope, false);
		// The log retention period is always written to store 0 and is read back from the global
		// settings in the GET action, so it has no per-store override.
		await _settingService.SaveSettingAsync(mintsoftSettings, settings => settings.LogRetentionDays, 0, false);

		//clear cache
		await ClearSettingsCacheAsync();

		//warn about an incomplete configuration
		var savedSettings = await _mintsoftManager.LoadSettingsAsync(storeScope);

		// No warnings are shown for a disabled integration.
		if (!savedSettings.Enabled)
			return;

		// Without credentials the remaining checks are pointless, and the warehouse check would
		// need an API call, so only this warning is shown.
		if (!MintsoftHttpClient.HasCredentials(savedSettings))
		{
			_notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Warning.NoCredentials"));

			return;
		}

		if (string.IsNullOrWhiteSpace(savedSettings.DefaultCourierService))
			_notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Warning.NoDefaultCourierService"));

		// Warehouse 0 triggers a warning only when the API call succeeds and more than one
		// warehouse is active. With a single active warehouse, or on a failed call, nothing is
		// shown.
		if (savedSettings.WarehouseId == 0)
		{
			var (warehouses, error) = await _mintsoftManager.GetWarehousesAsync(savedSettings, TimeSpan.FromSeconds(15));

			if (string.IsNullOrEmpty(error) && warehouses.Count(warehouse => warehouse.Active) > 1)
				_notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Warning.NoWarehouse"));
		}
	}

	/// <summary>
	/// A busy result means another run was in progress. Only that warning is shown, with no counts.
	/// </summary>
	protected async Task NotifyRunResultAsync(MintsoftRunResult result, string resourceName)
	{
		if (result.IsBusy)
		{
			_notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Run.AlreadyRunning"));

			return;
		}

		// Each error message from the run gets its own error notification before the summary.
		foreach (var error in result.Errors)
			_notificationService.ErrorNotification(error);

		// The resource text is formatted with four placeholders in this order: processed,
		// succeeded, failed, skipped. For example, 10 processed with 8 succeeded and 2 failed
		// produces a warning instead of a success notification.
		var message = string.Format(await _localizationService.GetResourceAsync(resourceName), result.Processed, result.Succeeded, result.Failed, result.Skipped);

		if (result.Failed > 0)
			_notificationService.WarningNotification(message);
		else
			_notificationService.SuccessNotification(message);
	}

	#endregion

	#region Configuration

	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public virtual async Task<IActionResult> Configure()
	{
		// Called before any resource strings are read in this action.
		await Logger.InstallLocaleResources.UpdateAsync();

		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
		var mintsoftSettings = await _mintsoftManager.LoadSettingsAsync(storeScope);
		// At the global scope (0) the same settings object is reused instead of being loaded
		// twice.
		var globalMintsoftSettings = storeScope > 0 ? await _mintsoftManager.LoadSettingsAsync(0) : mintsoftSettings;
		var customer = await _workContext.GetCurrentCustomerAsync();

		// Empty API URL and cancellable status values are shown as their defaults, so the form
		// never displays them blank. The log retention, debug switch and serial number always come
		// from the global settings.
		var model = new ConfigurationModel
		{
			ActiveStoreScopeConfiguration = storeScope,
			Enabled = mintsoftSettings.Enabled,
			ApiUrl = string.IsNullOrWhiteSpace(mintsoftSettings.ApiUrl) ? MintsoftDefaults.DefaultApiUrl : mintsoftSettings.ApiUrl,
			ApiKey = mintsoftSettings.ApiKey,
			Username = mintsoftSettings.Username,
			Password = mintsoftSettings.Password,
			ClientId = mintsoftSettings.ClientId,
			OrderUploadModeId = (int)mintsoftSettings.OrderUploadMode,
			UploadOrdersFromDate = mintsoftSettings.UploadOrdersFromDateUtc.HasValue
				? await _dateTimeHelper.ConvertToUserTimeAsync(mintsoftSettings.UploadOrdersFromDateUtc.Value, DateTimeKind.Utc)
				: null,
			UploadAuthorizedOrders = mintsoftSettings.UploadAuthorizedOrders,
			SkipPickupInStoreOrders = mintsoftSettings.SkipPickupInStoreOrders,
			OrderNumberPrefix = mintsoftSettings.OrderNumberPrefix,
			WarehouseId = mintsoftSettings.WarehouseId,
			ChannelId = mintsoftSettings.ChannelId,
			DefaultCourierService = mintsoftSettings.DefaultCourierService,
			CourierServiceMapping = mintsoftSettings.CourierServiceMapping,
			SendBillingDetails = mintsoftSettings.SendBillingDetails,
			MaxUploadAttempts = mintsoftSettings.MaxUploadAttempts,
			DownloadTrackingNumbers = mintsoftSettings.DownloadTrackingNumbers,
			NotifyCustomerAboutShipment = mintsoftSettings.NotifyCustomerAboutShipment,
			CancelOrdersInMintsoft = mintsoftSettings.CancelOrdersInMintsoft,
			CancellableOrderStatuses = string.IsNullOrWhiteSpace(mintsoftSettings.CancellableOrderStatuses)
				? MintsoftDefaults.DefaultCancellableOrderStatuses
				: mintsoftSettings.CancellableOrderStatuses,
			DownloadStock = mintsoftSettings.DownloadStock,
			StockLevelTypeId = (int)mintsoftSettings.StockLevelType,
			StockWarehouseId = mintsoftSettings.StockWarehouseId,
			DeductNotUploadedOrders = mintsoftSettings.DeductNotUploadedOrders,
			LogModeId = (int)mintsoftSettings.LogMode,
			LogRetentionDays = globalMintsoftSettings.LogRetentionDays,
			showDebugInfo = globalMintsoftSettings.showDebugInfo,
			SerialNumber = globalMintsoftSettings.SerialNumber,
			IsConfigured = MintsoftHttpClient.HasCredentials(mintsoftSettings),
			LicenseStatus = await _vsn.GetLicenseStatusAsync(),
			StoreUrl = await _vsn.GetStoreUrlAsync(),
			TrialPeriodEnd = _vsn.GetTrialPeriodEnd(),
			AvailableOrderUploadModes = (await OrderUploadMode.Manual.ToSelectListAsync(false))
				.Select(item => new SelectListItem(item.Text, item.Value))
				.ToList(),
			AvailableStockLevelTypes = (await StockLevelType.Available.ToSelectListAsync(false))
				.Select(item => new SelectListItem(item.Text, item.Value))
				.ToList(),
			AvailableLogModes = (await IntegrationLogMode.All.ToSelectListAsync(false))
				.Select(item => new SelectListItem(item.Text, item.Value))
				.ToList()
		};

		// At scope 0 the override flags keep their model defaults, because SettingExistsAsync is
		// queried only for a specific store.
		if (storeScope > 0)
		{
			//override flags are meaningful only for store scopes
			model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.Enabled, storeScope);
			model.ApiUrl_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.ApiUrl, storeScope);

			// The flag is true if any one of the three credential settings exists for the store.
			// The three checkboxes therefore always show the same state.
			var credentialsOverride = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.ApiKey, storeScope)
				|| await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.Username, storeScope)
				|| await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.Password, storeScope);

			model.ApiKey_OverrideForStore = credentialsOverride;
			model.Username_OverrideForStore = credentialsOverride;
			model.Password_OverrideForStore = credentialsOverride;
			model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.ClientId, storeScope);
			model.OrderUploadModeId_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.OrderUploadMode, storeScope);
			model.UploadOrdersFromDate_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.UploadOrdersFromDateUtc, storeScope);
			model.UploadAuthorizedOrders_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.UploadAuthorizedOrders, storeScope);
			model.SkipPickupInStoreOrders_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.SkipPickupInStoreOrders, storeScope);
			model.OrderNumberPrefix_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.OrderNumberPrefix, storeScope);
			model.WarehouseId_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.WarehouseId, storeScope);
			model.ChannelId_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.ChannelId, storeScope);
			model.DefaultCourierService_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.DefaultCourierService, storeScope);
			model.CourierServiceMapping_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.CourierServiceMapping, storeScope);
			model.SendBillingDetails_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.SendBillingDetails, storeScope);
			model.MaxUploadAttempts_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.MaxUploadAttempts, storeScope);
			model.DownloadTrackingNumbers_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.DownloadTrackingNumbers, storeScope);
			model.NotifyCustomerAboutShipment_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.NotifyCustomerAboutShipment, storeScope);
			model.CancelOrdersInMintsoft_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.CancelOrdersInMintsoft, storeScope);
			model.CancellableOrderStatuses_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.CancellableOrderStatuses, storeScope);
			model.DownloadStock_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.DownloadStock, storeScope);
			model.StockLevelTypeId_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.StockLevelType, storeScope);
			model.StockWarehouseId_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.StockWarehouseId, storeScope);
			model.DeductNotUploadedOrders_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.DeductNotUploadedOrders, storeScope);
			model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(mintsoftSettings, settings => settings.LogMode, storeScope);
		}

		// Runs after the model's ids are set, because the channel filter and EnsureSelectedItem
		// read the saved ids from the model.
		await PrepareAccountDataAsync(model, mintsoftSettings);
		await PrepareScheduleTasksAsync(model);
		// Whether the general and licence blocks are collapsed is stored per admin customer as
		// generic attributes, not as plugin settings.
		model.HideGeneralBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, MintsoftDefaults.HideGeneralBlock);
		model.HideLicenseBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, MintsoftDefaults.HideLicenseBlock);

		// The connection error set by PrepareAccountDataAsync becomes a page warning, with the
		// error text inserted into the Account.Failed resource.
		if (!string.IsNullOrEmpty(model.ConnectionError))
			_notificationService.WarningNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Account.Failed"), model.ConnectionError));

		await NotifyAboutLicenceAsync();

		return View("~/Plugins/Misc.Mintsoft/Areas/Admin/Views/Configure.cshtml", model);
	}

	/// <summary>
	/// Selected by FormValueRequired when the form was submitted with the "save" button.
	/// </summary>
	[HttpPost]
	[ActionName("Configure")]
	[FormValueRequired("save")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public virtual async Task<IActionResult> Configure(ConfigurationModel model)
	{
		// Runs before the validity check, so the debug switch and serial number are written even
		// when the rest of the form fails validation.
		await SaveLicenseSettingsAsync(model);
		// When the model is invalid, the scoped settings are not touched and the page is rebuilt
		// from stored values.
		if (!ModelState.IsValid)
			return await Configure();

		// Configure() is called after saving so the page shows the values as persisted, including
		// defaults and clamped ids.
		await SaveSettingsAsync(model);

		_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

		return await Configure();
	}

	[HttpPost, ActionName("Configure")]
	[FormValueRequired("check-connection")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public virtual async Task<IActionResult> CheckConnection(ConfigurationModel model)
	{
		// Saves the form before testing, so the connection test runs against exactly what was just
		// submitted.
		await SaveLicenseSettingsAsync(model);

		if (!ModelState.IsValid)
			return await Configure();

		await SaveSettingsAsync(model);

		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
		// Loaded again after saving because SaveSettingsAsync has changed the stored values and
		// cleared the cache.
		var mintsoftSettings = await _mintsoftManager.LoadSettingsAsync(storeScope);

		// On success the first tuple item fills the Account.Connected message; otherwise the error
		// fills Account.Failed.
		var (warehouses, error) = await _mintsoftManager.TestConnectionAsync(mintsoftSettings, storeScope);

		if (string.IsNullOrEmpty(error))
			_notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Account.Connected"), warehouses));
		else
			_notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Account.Failed"), error));

		return await Configure();
	}

	[HttpPost, ActionName("Configure")]
	[FormValueRequired("run-upload")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public virtual async Task<IActionResult> RunUpload()
	{
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
		// Scope 0 is passed as null, which the manager receives for the all-stores case. With
		// waitForRun set to true the result counts are available for the notification.
		var result = await _mintsoftManager.UploadOrdersAsync(storeScope > 0 ? storeScope : null, waitForRun: true);

		await NotifyRunResultAsync(result, "Plugins.MelveVo.Mintsoft.Run.Upload.Result");

		return await Configure();
	}

	[HttpPost, ActionName("Configure")]
	[FormValueRequired("run-tracking")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public virtual async Task<IActionResult> RunTracking()
	{
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
		// Uses the same scope handling as RunUpload: 0 becomes null and the call waits for
		// completion.
		var result = await _mintsoftManager.DownloadTrackingAsync(storeScope > 0 ? storeScope : null, waitForRun: true);

		await NotifyRunResultAsync(result, "Plugins.MelveVo.Mintsoft.Run.Tracking.Result");

		return await Configure();
	}

	[HttpPost, ActionName("Configure")]
	[FormValueRequired("run-stock")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public virtual async Task<IActionResult> RunStock()
	{
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
		// Uses the same scope handling as the other run actions, with the result reported through
		// the stock resource.
		var result = await _mintsoftManager.DownloadStockAsync(storeScope > 0 ? storeScope : null, waitForRun: true);

		await NotifyRunResultAsync(result, "Plugins.MelveVo.Mintsoft.Run.Stock.Result");

		return await Configure();
	}

	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public virtual async Task<IActionResult> ClearLogFile()
	{
		// An empty or null return value means the clear succeeded. Any other text is an error
		// message shown in the failure notification.
		var error = await _zendatraLogger.ClearLogFileAsync();

		if (string.IsNullOrEmpty(error))
			_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Log.Cleared"));
		else
			_notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Log.ClearFailed"), error));

		// Redirects to the GET page instead of rendering it, because this action is not a form
		// post.
		return RedirectToAction(nameof(Configure), "MintsoftSettings", new { area = "Admin" });
	}

	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public virtual async Task<IActionResult> GetLogFile()
	{
		// A non-null byte array is returned as a text/plain download named by GetFileName. The
		// redirect below is reached only when there is no content.
		var (content, error) = await _zendatraLogger.ReadAllBytesAsync();

		if (content is not null)
			return File(content, "text/plain", _zendatraLogger.GetFileName());

		// No content and no error is treated as an empty log, which gives a warning rather than an
		// error.
		if (string.IsNullOrEmpty(error))
			_notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Log.Empty"));
		else
			_notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Mintsoft.Log.ReadFailed"), error));

		return RedirectToAction(nameof(Configure), "MintsoftSettings", new { area = "Admin" });
	}

	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public virtual async Task<IActionResult> ExtendTrial()
	{
		//renew the free trial period
		if (!await _vsn.RenewTrialPeriodAsync())
		{
			// When renewal fails, the text from GetDebug is logged, but only if the global debug
			// switch is on (see LogMessageAsync).
			await LogMessageAsync(_vsn.GetDebug());

			// Errors are shown only when HasErrors reports any, so a failed renewal can end with
			// no notification at all.
			if (_vsn.HasErrors())
				foreach (var error in _vsn.GetErrors())
					_notificationService.ErrorNotification(error);
		}
		else
			_notificationService.SuccessNotification("The trial period has been extended.");

		// No area is specified here, unlike the log actions, so the target route comes from the
		// current request's route values.
		return RedirectToAction(nameof(Configure));
	}

	#endregion
}
