using MelveVo.Plugin.Misc.Mintsoft.Logger;
using MelveVo.Plugin.Misc.Mintsoft.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Mintsoft.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class PluginNopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient<MintsoftHttpClient>();
        services.AddHttpClient<TestDataPlugin>();
        services.AddScoped<MintsoftLogService>();
        services.AddScoped<MintsoftOrderSyncService>();
        services.AddScoped<MintsoftManager>();
        services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<ISettingService>()
            .LoadSetting<MintsoftSettings>().showDebugInfo));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
