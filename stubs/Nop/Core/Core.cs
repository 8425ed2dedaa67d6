// Stand-in for nopCommerce Nop.Core: base entity, contexts, helpers, paged list, cache, settings marker and engine
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
	/// <summary>
	/// Base class for entities
	/// </summary>
	public abstract partial class BaseEntity
	{
		public int Id { get; set; }

		/// <summary>
		/// Gets a shallow copy (the in-memory store hands out copies like a database would)
		/// </summary>
		public BaseEntity Clone() => (BaseEntity)MemberwiseClone();
	}

	/// <summary>
	/// Work context: the current customer is the administrator (the first customer)
	/// </summary>
	public partial interface IWorkContext
	{
		Task<Customer> GetCurrentCustomerAsync();
	}

	/// <summary>
	/// Store context
	/// </summary>
	public partial interface IStoreContext
	{
		Task<Store> GetCurrentStoreAsync();

		Task<int> GetActiveStoreScopeConfigurationAsync();

		/// <summary>
		/// Sets the admin's store scope (0 = all stores); stand-in member used by the host's scope selector
		/// </summary>
		Task SetActiveStoreScopeConfigurationAsync(int storeId);
	}

	/// <summary>
	/// Paged list
	/// </summary>
	public partial interface IPagedList<T> : IList<T>
	{
		int TotalCount { get; }
	}

	/// <summary>
	/// Paged list
	/// </summary>
	public partial class PagedList<T> : List<T>, IPagedList<T>
	{
		public PagedList(IEnumerable<T> items, int totalCount) : base(items)
		{
			TotalCount = totalCount;
		}

		public int TotalCount { get; }
	}

	/// <summary>
	/// Common helper
	/// </summary>
	public partial class CommonHelper
	{
		public static string EnsureMaximumLength(string str, int maxLength) =>
			string.IsNullOrEmpty(str) || str.Length <= maxLength ? str : str[..maxLength];
	}

	/// <summary>
	/// Exception of the nopCommerce code
	/// </summary>
	public partial class NopException : Exception
	{
		public NopException(string message) : base(message)
		{
		}
	}
}

namespace Nop.Core.Caching
{
	/// <summary>
	/// Cache key; CacheTime is in minutes
	/// </summary>
	public partial class CacheKey
	{
		public CacheKey(string key)
		{
			Key = key;
		}

		public string Key { get; }

		public int CacheTime { get; set; }
	}

	/// <summary>
	/// Static cache manager
	/// </summary>
	public partial interface IStaticCacheManager
	{
		CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

		Task<T> GetAsync<T>(CacheKey key, T defaultValue);

		Task SetAsync<T>(CacheKey key, T data);

		Task RemoveAsync(CacheKey cacheKey);

		Task RemoveByPrefixAsync(string prefix);
	}

	/// <summary>
	/// In-memory static cache manager with expiry by CacheTime
	/// </summary>
	public partial class MemoryCacheManager : IStaticCacheManager
	{
		protected readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _items = new(StringComparer.OrdinalIgnoreCase);

		public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
			new(string.Format(CultureInfo.InvariantCulture, cacheKey.Key, cacheKeyParameters));

		public Task<T> GetAsync<T>(CacheKey key, T defaultValue)
		{
			if (_items.TryGetValue(key.Key, out var item) && item.ExpiresUtc > DateTime.UtcNow)
				return Task.FromResult((T)item.Value);

			return Task.FromResult(defaultValue);
		}

		public Task SetAsync<T>(CacheKey key, T data)
		{
			_items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
			return Task.CompletedTask;
		}

		public Task RemoveAsync(CacheKey cacheKey)
		{
			_items.TryRemove(cacheKey.Key, out _);
			return Task.CompletedTask;
		}

		public Task RemoveByPrefixAsync(string prefix)
		{
			foreach (var key in _items.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
				_items.TryRemove(key, out _);

			return Task.CompletedTask;
		}
	}
}

namespace Nop.Core.Configuration
{
	/// <summary>
	/// Marker of settings classes
	/// </summary>
	public partial interface ISettings
	{
	}
}

namespace Nop.Core.Infrastructure
{
	/// <summary>
	/// Startup of a plugin: services and middleware
	/// </summary>
	public partial interface INopStartup
	{
		void ConfigureServices(IServiceCollection services, IConfiguration configuration);

		void Configure(IApplicationBuilder application);

		int Order { get; }
	}

	/// <summary>
	/// Engine: resolves from the current request scope, else from the root provider
	/// </summary>
	public partial class NopEngine
	{
		public IServiceProvider ServiceProvider { get; set; }

		public T Resolve<T>() where T : class
		{
			var httpContext = ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext;
			return (httpContext?.RequestServices ?? ServiceProvider).GetRequiredService<T>();
		}
	}

	/// <summary>
	/// Access to the engine
	/// </summary>
	public partial class EngineContext
	{
		public static NopEngine Current { get; } = new();
	}

	/// <summary>
	/// File provider
	/// </summary>
	public partial interface INopFileProvider
	{
		string MapPath(string path);
	}

	/// <summary>
	/// File provider rooted at the host's content root
	/// </summary>
	public partial class NopFileProvider : INopFileProvider
	{
		protected readonly string _root;

		public NopFileProvider(string root)
		{
			_root = root;
		}

		public string MapPath(string path) =>
			Path.Combine(_root, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
	}
}
