// Stand-in for the nopCommerce host (Nop.Web startup): loads the plugins, runs their startups and routes, MVC with runtime Razor, scheduled tasks
using System.Reflection;
using FluentValidation;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Services.Cms;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Host;

/// <summary>
/// The host program
/// </summary>
public static class NopHost
{
	public static void Main(string[] args) => Create(args).Run();

	/// <summary>
	/// Creates the host; args: --urls (default http://127.0.0.1:5080), --contentRoot (default: this project's folder), --seed (default: seed.json in the content root)
	/// </summary>
	public static WebApplication Create(string[] args)
	{
		var commandLine = new ConfigurationBuilder().AddCommandLine(args).Build();
		var contentRoot = Path.GetFullPath(commandLine["contentRoot"]
			?? typeof(NopHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(attribute => attribute.Key == "ContentRoot").Value);
		var hostArgs = args.Where((arg, i) => !arg.StartsWith("--contentRoot", StringComparison.OrdinalIgnoreCase)
			&& (i == 0 || !args[i - 1].Equals("--contentRoot", StringComparison.OrdinalIgnoreCase))).ToArray();

		var builder = WebApplication.CreateBuilder(new WebApplicationOptions
		{
			Args = hostArgs,
			ApplicationName = typeof(NopHost).Assembly.GetName().Name,
			ContentRootPath = contentRoot
		});
		if (string.IsNullOrEmpty(builder.Configuration["urls"]))
			builder.WebHost.UseUrls("http://127.0.0.1:5080");

		var pluginsInfo = builder.Services.AddNopStandIn(builder.Configuration, contentRoot);
		var mvc = builder.Services.AddControllersWithViews(options =>
		{
			options.Filters.Add<ValidationFilter>();
			options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
		});
		foreach (var assembly in pluginsInfo.Assemblies)
			mvc.AddApplicationPart(assembly);
		mvc.AddRazorRuntimeCompilation(options =>
		{
			foreach (var assembly in pluginsInfo.Assemblies)
				options.AdditionalReferencePaths.Add(assembly.Location);
		});
		builder.Services.AddHostedService<ScheduleTaskBackgroundService>();

		var app = builder.Build();
		app.Services.UseNopStandIn(commandLine["seed"] ?? Path.Combine(contentRoot, "seed.json"));
		app.UseRouting();
		foreach (var startup in pluginsInfo.Startups)
			startup.Configure(app);
		foreach (var routeProvider in pluginsInfo.Assemblies.SelectMany(assembly => assembly.GetTypes())
			.Where(type => typeof(IRouteProvider).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
			.Select(type => (IRouteProvider)Activator.CreateInstance(type)).OrderByDescending(routeProvider => routeProvider.Priority))
			routeProvider.RegisterRoutes(app);
		app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");
		app.MapGet("/", () => Results.Redirect("/Admin/Plugin/List"));

		return app;
	}
}

/// <summary>
/// Validates posted action arguments with their registered FluentValidation validator; errors go into ModelState
/// </summary>
public class ValidationFilter : IAsyncActionFilter
{
	public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
	{
		foreach (var argument in context.ActionArguments.Values.Where(argument => argument is not null))
		{
			if (context.HttpContext.RequestServices.GetService(typeof(IValidator<>).MakeGenericType(argument.GetType())) is not IValidator validator)
				continue;

			foreach (var error in (await validator.ValidateAsync(new ValidationContext<object>(argument))).Errors)
				context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
		}

		await next();
	}
}

/// <summary>
/// Runs the due scheduled tasks every 10 seconds
/// </summary>
public class ScheduleTaskBackgroundService : BackgroundService
{
	protected readonly ScheduleTaskRunner _scheduleTaskRunner;

	public ScheduleTaskBackgroundService(ScheduleTaskRunner scheduleTaskRunner)
	{
		_scheduleTaskRunner = scheduleTaskRunner;
	}

	/// <summary>
	/// Due tasks run in-process every 10 seconds, and a failure is only written to the error
	/// output, while nopCommerce's task scheduler keeps a timer per task and starts each run with
	/// an HTTP request to the site.
	/// </summary>
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
		while (await timer.WaitForNextTickAsync(stoppingToken))
		{
			try
			{
				await _scheduleTaskRunner.RunDueTasksAsync();
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine(exception);
			}
		}
	}
}

/// <summary>
/// Renders a widget zone: the view component of each installed, active widget plugin naming the zone
/// </summary>
public static class Widgets
{
	public static async Task<IHtmlContent> RenderAsync(IViewComponentHelper component, IServiceProvider services, string widgetZone, object additionalData = null)
	{
		var content = new HtmlContentBuilder();
		var pluginService = services.GetRequiredService<IPluginService>();
		var widgetSettings = services.GetRequiredService<WidgetSettings>();
		// Plugins are filtered only by installation and the active widget list, while nopCommerce
		// also drops widgets limited to other stores or customer roles.
		foreach (var descriptor in (await pluginService.GetPluginDescriptorsAsync()).Where(descriptor => descriptor.Installed
			&& typeof(IWidgetPlugin).IsAssignableFrom(descriptor.PluginType) && widgetSettings.ActiveWidgetSystemNames.Contains(descriptor.SystemName)))
		{
			var plugin = pluginService.GetPluginInstance<IWidgetPlugin>(descriptor);
			if ((await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
				content.AppendHtml(await component.InvokeAsync(plugin.GetWidgetViewComponent(widgetZone), new { widgetZone, additionalData }));
		}

		return content;
	}
}
