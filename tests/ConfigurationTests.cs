/*
 * Tests installing, updating and uninstalling the plugin from the admin plugin list, and the
 * behaviour of its configuration page: what it shows from the Mintsoft account, per-store saving,
 * validation and the connection check. Install is checked through settings, widget registration, a
 * locale resource, schedule tasks and the sync table, each read inside a service scope with
 * InScopeAsync or RowsAsync. The other tests start with SetUpPluginAsync and then post the
 * configuration form with ConfigureAsync, asserting on notifications or on settings loaded per
 * store.
 */
using MelveVo.Plugin.Misc.Mintsoft;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace Mintsoft.Tests;

public class ConfigurationTests : StandInTest
{
    [Fact]
    public async Task InstallUninstallAndUpdateFromThePluginList()
    {
        await PostAsync("/Admin/Plugin/Install", ("systemName", "Mintsoft"));

        // Settings, widget settings and a locale resource are read in one service scope, so all
        // three reflect the state right after the install post.
        var installed = await InScopeAsync(async services => (
            Settings: await services.GetRequiredService<ISettingService>().LoadSettingAsync<MintsoftSettings>(),
            Widgets: services.GetRequiredService<ISettingService>().LoadSetting<WidgetSettings>(),
            Text: await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.MelveVo.Mintsoft.Log.Cleared")));
        Assert.Equal(MintsoftDefaults.DefaultApiUrl, installed.Settings.ApiUrl);
        Assert.Contains(MintsoftDefaults.SystemName, installed.Widgets.ActiveWidgetSystemNames);
        Assert.Equal("The debug log file was cleared.", installed.Text);
        // Install registers three schedule tasks whose type names contain Mintsoft, and after
        // Update there are still exactly three, so updating does not add them twice.
        Assert.Equal(3, (await RowsAsync<ScheduleTask>()).Count(task => task.Type.Contains("Mintsoft")));
        Assert.Empty(await RowsAsync<MintsoftOrderSync>());
        Assert.Contains("/Admin/MintsoftSettings/Configure", await GetAsync("/Admin/Plugin/List"));

        await PostAsync("/Admin/Plugin/Update", ("systemName", "Mintsoft"));
        Assert.Equal(3, (await RowsAsync<ScheduleTask>()).Count(task => task.Type.Contains("Mintsoft")));

        await PostAsync("/Admin/Plugin/Uninstall", ("systemName", "Mintsoft"));

        Assert.DoesNotContain(await RowsAsync<ScheduleTask>(), task => task.Type.Contains("Mintsoft"));
        // After uninstall the resource lookup returns the key itself, showing the resource is
        // gone, and reading MintsoftOrderSync rows throws.
        Assert.Equal("Plugins.MelveVo.Mintsoft.Log.Cleared", await InScopeAsync(services =>
            services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.MelveVo.Mintsoft.Log.Cleared")));
        await Assert.ThrowsAnyAsync<Exception>(RowsAsync<MintsoftOrderSync>);
    }

    [Fact]
    public async Task ConfigurationPageShowsTheMintsoftAccountTasksAndLicence()
    {
        // SetUpPluginAsync returns the page rendered after the save, which already carries the
        // account data loaded with the API key.
        var page = await SetUpPluginAsync();

        // The texts come from the Mintsoft app's warehouses, channels, couriers and account; the
        // OLD warehouse is listed with an [Unknown] suffix while Old Channel is not listed, and
        // the trial end date is 30 days after today in UTC.
        foreach (var text in new[] { "Main Warehouse (MAIN)", "Old Warehouse (OLD) [Unknown]", "Web Store", "DPD Next Day (3)", "Do Not Pick",
            "Demo Shop Ltd (DEMO)", "Run order upload", "Run tracking download", "Run stock download", "Trial", DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd") })
            Assert.Contains(text, page);
        Assert.DoesNotContain("Old Channel", page);
        Assert.Contains("The plugin settings have been saved.", Notifications(page));
    }

    [Fact]
    public async Task SavePerStoreScopeKeepsTheAllStoresValues()
    {
        await SetUpPluginAsync(("UploadAuthorizedOrders", "true"), ("SkipPickupInStoreOrders", "true"));
        // Switching the admin store scope to store 2 makes the next save write per-store values
        // for fields posted with an _OverrideForStore flag; the cookie container keeps that scope
        // for the next request.
        await GetAsync("/Admin/Common/SetStoreScope?storeId=2&returnUrl=/Admin/MintsoftSettings/Configure");

        // MaxUploadAttempts is changed to 9 without an override flag, and the assertions show
        // neither store 0 nor store 2 took it, so at store scope only overridden fields are saved.
        var page = await ConfigureAsync("save", ("OrderNumberPrefix", "S2-"), ("OrderNumberPrefix_OverrideForStore", "true"),
            ("MaxUploadAttempts", "9"), ("SkipPickupInStoreOrders", "false"), ("SkipPickupInStoreOrders_OverrideForStore", "true"));

        Assert.Contains("OrderNumberPrefix_OverrideForStore\" value=\"true\" checked", page);
        var (all, store2) = await InScopeAsync(async services => (
            await services.GetRequiredService<ISettingService>().LoadSettingAsync<MintsoftSettings>(0),
            await services.GetRequiredService<ISettingService>().LoadSettingAsync<MintsoftSettings>(2)));
        // Store 0 keeps the empty prefix and the true values saved at all-store scope; store 2
        // reads its own prefix and false for SkipPickupInStoreOrders while inheriting the rest.
        Assert.Equal(("", 5, true, true), (all.OrderNumberPrefix, all.MaxUploadAttempts, all.UploadAuthorizedOrders, all.SkipPickupInStoreOrders));
        Assert.Equal(("S2-", 5, true, false), (store2.OrderNumberPrefix, store2.MaxUploadAttempts, store2.UploadAuthorizedOrders, store2.SkipPickupInStoreOrders));
    }

    [Fact]
    public async Task InvalidOrIncompleteSettingsAreReported()
    {
        // Both invalid values are reported as validation messages on the page, and
        // MaxUploadAttempts stays at its default of 5, so the rejected value is not stored.
        var page = await SetUpPluginAsync(("MaxUploadAttempts", "0"), ("ApiUrl", "ftp://wrong"));

        Assert.Contains("The maximum number of upload attempts must be between 1 and 100.", page);
        Assert.Contains("Enter a valid http or https API URL.", page);
        Assert.Equal(5, (await InScopeAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<MintsoftSettings>())).MaxUploadAttempts);

        // Posting a valid ApiUrl again leaves the missing credentials as the only problem reported
        // by this save.
        page = await ConfigureAsync("save", ("Enabled", "true"), ("ApiUrl", Address(Mintsoft) + "/api/"));
        Assert.Contains("The plugin is enabled but the Mintsoft API key, or username and password, are missing.", Notifications(page));

        // With an API key supplied and DefaultCourierService blanked, the save warns about
        // unmapped shipping methods and, since the account has several active warehouses, about
        // the unset warehouse.
        page = await ConfigureAsync("save", ("ApiKey", "stand-in-api-key"), ("DefaultCourierService", ""));
        Assert.Contains("No default courier service is set: orders whose shipping method is not mapped cannot be uploaded.", Notifications(page));
        Assert.Contains("No warehouse is selected and the Mintsoft account has several active warehouses.", Notifications(page));
    }

    [Fact]
    public async Task CheckConnectionReportsTheWarehousesOrAReadableError()
    {
        await SetUpPluginAsync();

        // The default setup connects with the API key; each later check overrides fields, showing
        // that a wrong key yields HTTP 401 with the server's message, that username and password
        // work without a key, and that a closed local port yields the could-not-be-reached
        // message.
        Assert.Contains("Connected to Mintsoft: 3 warehouses.", Notifications(await ConfigureAsync("check-connection")));

        var failed = Notifications(await ConfigureAsync("check-connection", ("ApiKey", "wrong-key"))).ToList();
        Assert.Contains(failed, text => text.Contains("Mintsoft connection failed: HTTP 401") && text.Contains("Authorization has been denied"));

        var connected = Notifications(await ConfigureAsync("check-connection", ("ApiKey", ""), ("Username", "warehouse"), ("Password", "warehouse-pass")));
        Assert.Contains("Connected to Mintsoft: 3 warehouses.", connected);

        failed = Notifications(await ConfigureAsync("check-connection", ("ApiUrl", "http://127.0.0.1:1/api/"))).ToList();
        Assert.Contains(failed, text => text.StartsWith("Mintsoft connection failed: Mintsoft could not be reached"));
    }
}
