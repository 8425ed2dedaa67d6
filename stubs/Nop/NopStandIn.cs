// Stand-in for nopCommerce's service registration: the entry the host and the tests use to compose the stand-in services with the plugins
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.Infrastructure
{
	/// <summary>
	/// Registration of the stand-in services and the plugins
	/// </summary>
	public static class NopStandInExtensions
	{
		/// <summary>
		/// Registers the stand-in services and the widget settings, loads the plugins of {contentRoot}/Plugins and registers their consumers,
		/// validators and own startups (ConfigureServices); the startups are kept in PluginsInfo.Startups for Configure
		/// </summary>
		public static PluginsInfo AddNopStandIn(this IServiceCollection services, IConfiguration configuration, string contentRoot)
		{
			var pluginsInfo = new PluginsInfo(contentRoot);

			services.AddHttpContextAccessor();
			services.AddSingleton(pluginsInfo);
			services.AddSingleton<NopDataStore>();
			services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));
			services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
			services.AddSingleton<ScheduleTaskRunner>();
			services.AddSingleton(typeof(IRepository<>), typeof(EntityRepository<>));

			services.AddScoped<IWorkContext, WebWorkContext>();
			services.AddScoped<IStoreContext, WebStoreContext>();
			services.AddScoped<IGenericAttributeService, GenericAttributeService>();
			services.AddScoped<IAddressService, AddressService>();
			services.AddScoped<ISettingService, SettingService>();
			services.AddScoped<ICustomerService, CustomerService>();
			services.AddScoped<ICountryService, CountryService>();
			// Country and state-province lookups are both served by CountryService here, whereas
			// nopCommerce registers a separate StateProvinceService; each interface still resolves
			// its own scoped instance.
			services.AddScoped<IStateProvinceService, CountryService>();
			services.AddScoped<IEventPublisher, EventPublisher>();
			services.AddScoped<IDateTimeHelper, DateTimeHelper>();
			services.AddScoped<IHtmlFormatter, HtmlFormatter>();
			services.AddScoped<ILocalizationService, LocalizationService>();
			services.AddScoped<ILogger, DefaultLogger>();
			services.AddScoped<IPermissionService, PermissionService>();
			services.AddScoped<IStoreService, StoreService>();
			services.AddScoped<IProductService, ProductService>();
			// ProductService also stands in for the attribute parser and the attribute service,
			// which are the separate ProductAttributeParser and ProductAttributeService classes in
			// nopCommerce; each of the three registrations creates its own instance per scope.
			services.AddScoped<IProductAttributeParser, ProductService>();
			services.AddScoped<IProductAttributeService, ProductService>();
			services.AddScoped<IBackInStockSubscriptionService, BackInStockSubscriptionService>();
			services.AddScoped<IOrderService, OrderService>();
			services.AddScoped<IOrderProcessingService, OrderProcessingService>();
			services.AddScoped<IShipmentService, ShipmentService>();
			services.AddScoped<IMessageTokenProvider, MessageTokenProvider>();
			services.AddScoped<IWorkflowMessageService, WorkflowMessageService>();
			services.AddScoped<INotificationService, NotificationService>();
			services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
			services.AddScoped<IPluginService, PluginService>();
			services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
			services.AddScoped<INopUrlHelper, NopUrlHelper>();

			var types = pluginsInfo.Assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract).ToList();

			services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSetting<Core.Domain.Cms.WidgetSettings>());

			//event consumers and validators
			foreach (var type in types)
			{
				foreach (var contract in type.GetInterfaces().Where(contract => contract.IsGenericType && contract.GetGenericTypeDefinition() == typeof(IConsumer<>)))
					services.AddScoped(contract, type);
				foreach (var contract in type.GetInterfaces().Where(contract => contract.IsGenericType && contract.GetGenericTypeDefinition() == typeof(IValidator<>)))
					services.AddTransient(contract, type);
			}

			//plugin startups
			foreach (var startup in types.Where(type => typeof(INopStartup).IsAssignableFrom(type))
				.Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order))
			{
				startup.ConfigureServices(services, configuration);
				pluginsInfo.Startups.Add(startup);
			}

			return pluginsInfo;
		}

		/// <summary>
		/// Sets the engine's root provider and seeds the tables from a JSON file: { "EntityName": [ { property values } ] }
		/// </summary>
		public static void UseNopStandIn(this IServiceProvider serviceProvider, string seedFile)
		{
			EngineContext.Current.ServiceProvider = serviceProvider;
			var dataStore = serviceProvider.GetRequiredService<NopDataStore>();
			var serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } });
			foreach (var (name, rows) in JObject.Parse(File.ReadAllText(seedFile)))
			{
				var type = typeof(BaseEntity).Assembly.GetTypes().First(type => type.Name == name && type.IsSubclassOf(typeof(BaseEntity)));
				foreach (var row in (JArray)rows)
					dataStore.Insert((BaseEntity)row.ToObject(type, serializer));
			}
		}
	}
}
