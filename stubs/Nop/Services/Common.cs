// Stand-in for nopCommerce Nop.Services common parts: enum select lists, generic attributes, settings, localization, logging, events, security, stores, directory, helpers
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Services
{
	/// <summary>
	/// Enum select list extensions
	/// </summary>
	public static class SelectListExtensions
	{
		/// <summary>
		/// Gets a select list of the enum's values: localized text ("Enum.type.member" resources) and the int value
		/// </summary>
		public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true)
			where TEnum : struct
		{
			var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
			var items = new List<SelectListItem>();
			foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
				items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString()));

			return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text), markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
		}
	}
}

namespace Nop.Services.Common
{
	/// <summary>
	/// Marker of miscellaneous plugins
	/// </summary>
	public partial interface IMiscPlugin : IPlugin
	{
	}

	/// <summary>
	/// Generic attributes of entities
	/// </summary>
	public partial interface IGenericAttributeService
	{
		Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key);

		Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value);
	}

	/// <summary>
	/// Generic attribute service over the GenericAttribute table (key, entity id and group)
	/// </summary>
	public partial class GenericAttributeService : IGenericAttributeService
	{
		protected readonly IRepository<GenericAttribute> _genericAttributeRepository;

		public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
		{
			_genericAttributeRepository = genericAttributeRepository;
		}

		protected GenericAttribute Find(BaseEntity entity, string key) =>
			_genericAttributeRepository.Table.FirstOrDefault(ga => ga.EntityId == entity.Id && ga.KeyGroup == entity.GetType().Name
				&& string.Equals(ga.Key, key, StringComparison.OrdinalIgnoreCase));

		public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key)
		{
			var attribute = Find(entity, key);
			return Task.FromResult(attribute is null ? default : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value));
		}

		public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value)
		{
			var text = Convert.ToString(value, CultureInfo.InvariantCulture);
			var attribute = Find(entity, key);
			if (attribute is not null && string.IsNullOrEmpty(text))
				await _genericAttributeRepository.DeleteAsync(attribute);
			else if (attribute is not null)
			{
				attribute.Value = text;
				await _genericAttributeRepository.UpdateAsync(attribute);
			}
			else if (!string.IsNullOrEmpty(text))
				await _genericAttributeRepository.InsertAsync(new GenericAttribute
				{
					EntityId = entity.Id,
					KeyGroup = entity.GetType().Name,
					Key = key,
					Value = text
				});
		}
	}

	/// <summary>
	/// Address service
	/// </summary>
	public partial interface IAddressService
	{
		Task<Address> GetAddressByIdAsync(int addressId);
	}

	public partial class AddressService : IAddressService
	{
		protected readonly IRepository<Address> _addressRepository;

		public AddressService(IRepository<Address> addressRepository)
		{
			_addressRepository = addressRepository;
		}

		public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
	}
}

namespace Nop.Services.Configuration
{
	/// <summary>
	/// Settings defaults
	/// </summary>
	public static partial class NopSettingsDefaults
	{
		public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
	}

	/// <summary>
	/// Setting service
	/// </summary>
	public partial interface ISettingService
	{
		Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

		T LoadSetting<T>(int storeId = 0) where T : ISettings, new();

		Task SaveSettingAsync<T>(T settings) where T : ISettings, new();

		Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();

		Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId, bool clearCache)
			where T : ISettings, new();

		Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId) where T : ISettings, new();

		Task DeleteSettingAsync<T>() where T : ISettings, new();

		Task ClearCacheAsync();
	}

	/// <summary>
	/// Settings stored as "class.property" values per store (0 = all stores); a store's own value overrides the all-stores one
	/// </summary>
	public partial class SettingService : ISettingService
	{
		#region Fields

		protected readonly IRepository<Setting> _settingRepository;

		#endregion

		#region Ctor

		public SettingService(IRepository<Setting> settingRepository)
		{
			_settingRepository = settingRepository;
		}

		#endregion

		#region Utilities

		protected static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
		{
			var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
			return $"{typeof(T).Name}.{((MemberExpression)body).Member.Name}";
		}

		protected Setting Find(string key, int storeId) =>
			_settingRepository.Table.FirstOrDefault(setting => setting.StoreId == storeId && string.Equals(setting.Name, key, StringComparison.OrdinalIgnoreCase));

		protected async Task SetSettingAsync(string key, object value, int storeId)
		{
			// Values are written as JSON text, so a string setting is stored with its quotes, and
			// seeded rows must also hold JSON. nopCommerce converts setting values to and from
			// invariant strings with type converters instead.
			var text = JsonConvert.SerializeObject(value);
			if (Find(key, storeId) is { } setting)
			{
				setting.Value = text;
				await _settingRepository.UpdateAsync(setting);
			}
			else
				await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
		}

		#endregion

		#region Methods

		public T LoadSetting<T>(int storeId = 0) where T : ISettings, new()
		{
			var type = typeof(T);
			var settings = new T();
			var values = _settingRepository.Table.Where(setting => setting.StoreId == 0 || setting.StoreId == storeId)
				.OrderBy(setting => setting.StoreId == storeId ? 0 : 1).ToList();

			foreach (var property in type.GetProperties().Where(property => property.CanRead && property.CanWrite))
			{
				var key = $"{type.Name}.{property.Name}";
				if (values.FirstOrDefault(setting => string.Equals(setting.Name, key, StringComparison.OrdinalIgnoreCase)) is { } setting)
					property.SetValue(settings, JsonConvert.DeserializeObject(setting.Value, property.PropertyType));
			}

			return settings;
		}

		public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => Task.FromResult(LoadSetting<T>(storeId));

		public async Task SaveSettingAsync<T>(T settings) where T : ISettings, new()
		{
			foreach (var property in typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite))
				await SetSettingAsync($"{typeof(T).Name}.{property.Name}", property.GetValue(settings), 0);
		}

		public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
			where T : ISettings, new() => SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId);

		public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId,
			bool clearCache) where T : ISettings, new()
		{
			if (overrideForStore || storeId == 0)
				await SaveSettingAsync(settings, keySelector, storeId, clearCache);
			else if (Find(GetKey(keySelector), storeId) is { } setting)
				await _settingRepository.DeleteAsync(setting);
		}

		public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId) where T : ISettings, new() =>
			Task.FromResult(Find(GetKey(keySelector), storeId) is not null);

		public Task DeleteSettingAsync<T>() where T : ISettings, new() =>
			_settingRepository.DeleteAsync(setting => setting.Name.StartsWith(typeof(T).Name + ".", StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// Nothing is cached: the values are read from the table each time
		/// </summary>
		public Task ClearCacheAsync() => Task.CompletedTask;

		#endregion
	}
}

namespace Nop.Services.Customers
{
	public partial interface ICustomerService
	{
		Task<Customer> GetCustomerByIdAsync(int customerId);
	}

	public partial class CustomerService : ICustomerService
	{
		protected readonly IRepository<Customer> _customerRepository;

		public CustomerService(IRepository<Customer> customerRepository)
		{
			_customerRepository = customerRepository;
		}

		public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);
	}
}

namespace Nop.Services.Directory
{
	public partial interface ICountryService
	{
		Task<Country> GetCountryByIdAsync(int countryId);
	}

	public partial interface IStateProvinceService
	{
		Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
	}

	public partial class CountryService : ICountryService, IStateProvinceService
	{
		protected readonly IRepository<Country> _countryRepository;
		protected readonly IRepository<StateProvince> _stateProvinceRepository;

		public CountryService(IRepository<Country> countryRepository, IRepository<StateProvince> stateProvinceRepository)
		{
			_countryRepository = countryRepository;
			_stateProvinceRepository = stateProvinceRepository;
		}

		public Task<Country> GetCountryByIdAsync(int countryId) => _countryRepository.GetByIdAsync(countryId);

		public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => _stateProvinceRepository.GetByIdAsync(stateProvinceId);
	}
}

namespace Nop.Services.Events
{
	/// <summary>
	/// Consumer of an event
	/// </summary>
	public partial interface IConsumer<T>
	{
		Task HandleEventAsync(T eventMessage);
	}

	/// <summary>
	/// Event publisher
	/// </summary>
	public partial interface IEventPublisher
	{
		Task PublishAsync<TEvent>(TEvent @event);
	}

	/// <summary>
	/// Hands each event to every registered consumer of its type; a consumer's error is logged
	/// </summary>
	public partial class EventPublisher : IEventPublisher
	{
		protected readonly IServiceProvider _serviceProvider;
		protected readonly ILogger _logger;

		public EventPublisher(IServiceProvider serviceProvider, ILogger logger)
		{
			_serviceProvider = serviceProvider;
			_logger = logger;
		}

		public async Task PublishAsync<TEvent>(TEvent @event)
		{
			foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
			{
				try
				{
					await consumer.HandleEventAsync(@event);
				}
				catch (Exception exception)
				{
					await _logger.ErrorAsync(exception.Message, exception);
				}
			}
		}
	}
}

namespace Nop.Services.Helpers
{
	public partial interface IDateTimeHelper
	{
		Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);

		Task<TimeZoneInfo> GetCurrentTimeZoneAsync();

		DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
	}

	/// <summary>
	/// Date and time helper in the host's time zone
	/// </summary>
	public partial class DateTimeHelper : IDateTimeHelper
	{
		public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) =>
			Task.FromResult(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, sourceDateTimeKind), TimeZoneInfo.Local));

		public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Local);

		public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
			TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
	}
}

namespace Nop.Services.Html
{
	public partial interface IHtmlFormatter
	{
		string ConvertHtmlToPlainText(string text, bool decode, bool replaceAnchorTags);
	}

	/// <summary>
	/// HTML formatter
	/// </summary>
	public partial class HtmlFormatter : IHtmlFormatter
	{
		public string ConvertHtmlToPlainText(string text, bool decode, bool replaceAnchorTags)
		{
			// decode and replaceAnchorTags are ignored: the text is always HTML-decoded, and
			// anchor tags are stripped like any other tag rather than rewritten with their link. A
			// null text throws from Regex.Replace here, where nopCommerce returns an empty string.
			text = Regex.Replace(text, "<br\\s*/?>|</p>", "\n", RegexOptions.IgnoreCase);
			return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", string.Empty));
		}
	}
}

namespace Nop.Services.Localization
{
	public partial interface ILocalizationService
	{
		Task<string> GetResourceAsync(string resourceKey);

		Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;

		Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);

		Task DeleteLocaleResourcesAsync(string resourceNamePrefix);

		Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
	}

	/// <summary>
	/// Localization over the LocaleStringResource table (one language)
	/// </summary>
	public partial class LocalizationService : ILocalizationService
	{
		protected readonly IRepository<LocaleStringResource> _resourceRepository;

		public LocalizationService(IRepository<LocaleStringResource> resourceRepository)
		{
			_resourceRepository = resourceRepository;
		}

		protected LocaleStringResource Find(string resourceKey) =>
			_resourceRepository.Table.FirstOrDefault(resource => string.Equals(resource.ResourceName, resourceKey, StringComparison.OrdinalIgnoreCase));

		public Task<string> GetResourceAsync(string resourceKey) => Task.FromResult(Find(resourceKey)?.ResourceValue ?? resourceKey);

		public Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct =>
			Task.FromResult(Find($"Enum.{typeof(TEnum).FullName}.{enumValue}")?.ResourceValue ?? enumValue.ToString());

		public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
		{
			foreach (var (name, value) in resources)
			{
				if (Find(name) is { } resource)
				{
					resource.ResourceValue = value;
					await _resourceRepository.UpdateAsync(resource);
				}
				else
					await _resourceRepository.InsertAsync(new LocaleStringResource { ResourceName = name, ResourceValue = value });
			}
		}

		public Task DeleteLocaleResourcesAsync(string resourceNamePrefix) =>
			_resourceRepository.DeleteAsync(resource => resource.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase));

		public Task DeleteLocaleResourcesAsync(IList<string> resourceNames) =>
			_resourceRepository.DeleteAsync(resource => resourceNames.Contains(resource.ResourceName, StringComparer.OrdinalIgnoreCase));
	}
}

namespace Nop.Services.Logging
{
	/// <summary>
	/// Logger
	/// </summary>
	public partial interface ILogger
	{
		Task ErrorAsync(string message, Exception exception);
	}

	/// <summary>
	/// Logger keeping the entries in the Log table (listed by the host)
	/// </summary>
	public partial class DefaultLogger : ILogger
	{
		protected readonly IRepository<Log> _logRepository;

		public DefaultLogger(IRepository<Log> logRepository)
		{
			_logRepository = logRepository;
		}

		/// <summary>
		/// A null exception throws here, while nopCommerce's ErrorAsync accepts one. No log level
		/// or customer is recorded on the entry.
		/// </summary>
		public Task ErrorAsync(string message, Exception exception) =>
			_logRepository.InsertAsync(new Log { ShortMessage = message, FullMessage = exception.ToString(), CreatedOnUtc = DateTime.UtcNow });
	}
}

namespace Nop.Services.Security
{
	/// <summary>
	/// Standard permission names
	/// </summary>
	public partial class StandardPermission
	{
		public partial class Configuration
		{
			public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
		}

		public partial class Orders
		{
			public const string ORDERS_VIEW = "Orders.OrdersView";
			public const string ORDERS_CREATE_EDIT_DELETE = "Orders.OrdersCreateEditDelete";
		}
	}

	/// <summary>
	/// Permission of a plugin
	/// </summary>
	public partial class PermissionConfig
	{
		/// <summary>
		/// Only systemName is kept: name, category and defaultCustomerRoles are dropped, whereas
		/// nopCommerce keeps them on the config.
		/// </summary>
		public PermissionConfig(string name, string systemName, string category, params string[] defaultCustomerRoles)
		{
			SystemName = systemName;
		}

		public string SystemName { get; }
	}

	/// <summary>
	/// Permissions a plugin installs
	/// </summary>
	public partial interface IPermissionConfigManager
	{
		IList<PermissionConfig> AllConfigs { get; }
	}

	public partial interface IPermissionService
	{
		Task<bool> AuthorizeAsync(string permissionSystemName);

		/// <summary>
		/// Grants the permissions to administrators (stand-in: called at plugin install)
		/// </summary>
		Task InstallPermissionsAsync(IPermissionConfigManager permissionConfigManager);

		/// <summary>
		/// Removes the permissions (stand-in: called at plugin uninstall)
		/// </summary>
		Task UninstallPermissionsAsync(IPermissionConfigManager permissionConfigManager);
	}

	/// <summary>
	/// The current customer is an administrator: holds the standard permissions and those installed
	/// </summary>
	public partial class PermissionService : IPermissionService
	{
		/// <summary>
		/// Built by reflection from the string constants of StandardPermission's nested classes, so
		/// only the names declared in this file count as standard.
		/// </summary>
		protected static readonly string[] _standardPermissions = typeof(StandardPermission).GetNestedTypes()
			.SelectMany(type => type.GetFields()).Select(field => (string)field.GetValue(null)).ToArray();

		protected readonly IRepository<PermissionRecord> _permissionRecordRepository;

		public PermissionService(IRepository<PermissionRecord> permissionRecordRepository)
		{
			_permissionRecordRepository = permissionRecordRepository;
		}

		/// <summary>
		/// No customer or role is looked at. Any name that is standard or has a PermissionRecord is
		/// granted to everyone.
		/// </summary>
		public Task<bool> AuthorizeAsync(string permissionSystemName) =>
			Task.FromResult(_standardPermissions.Contains(permissionSystemName) || _permissionRecordRepository.Table.Any(record => record.SystemName == permissionSystemName));

		public async Task InstallPermissionsAsync(IPermissionConfigManager permissionConfigManager)
		{
			foreach (var config in permissionConfigManager.AllConfigs.Where(config => !_permissionRecordRepository.Table.Any(record => record.SystemName == config.SystemName)))
				await _permissionRecordRepository.InsertAsync(new PermissionRecord { SystemName = config.SystemName });
		}

		public async Task UninstallPermissionsAsync(IPermissionConfigManager permissionConfigManager)
		{
			var names = permissionConfigManager.AllConfigs.Select(config => config.SystemName).ToList();
			await _permissionRecordRepository.DeleteAsync(record => names.Contains(record.SystemName));
		}
	}
}

namespace Nop.Services.Stores
{
	public partial interface IStoreService
	{
		Task<IList<Store>> GetAllStoresAsync();

		Task<Store> GetStoreByIdAsync(int storeId);
	}

	public partial class StoreService : IStoreService
	{
		protected readonly IRepository<Store> _storeRepository;

		public StoreService(IRepository<Store> storeRepository)
		{
			_storeRepository = storeRepository;
		}

		/// <summary>
		/// Stores are ordered by Id only, whereas nopCommerce orders by DisplayOrder first.
		/// </summary>
		public Task<IList<Store>> GetAllStoresAsync() => Task.FromResult<IList<Store>>(_storeRepository.Table.OrderBy(store => store.Id).ToList());

		public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
	}
}
