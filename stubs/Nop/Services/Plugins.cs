// Stand-in for nopCommerce Nop.Services plugins, widgets and schedule tasks: descriptors, install/uninstall/update, task runner
using System.Reflection;
using System.Runtime.Loader;
using FluentMigrator;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Logging;
using Nop.Services.Security;

namespace Nop.Services.Plugins
{
	/// <summary>
	/// Plugin
	/// </summary>
	public partial interface IPlugin
	{
		string GetConfigurationPageUrl();

		PluginDescriptor PluginDescriptor { get; set; }

		Task InstallAsync();

		Task UninstallAsync();

		Task UpdateAsync(string currentVersion, string targetVersion);
	}

	/// <summary>
	/// Base plugin
	/// </summary>
	public abstract partial class BasePlugin : IPlugin
	{
		public virtual string GetConfigurationPageUrl() => null;

		public virtual PluginDescriptor PluginDescriptor { get; set; }

		public virtual Task InstallAsync() => Task.CompletedTask;

		public virtual Task UninstallAsync() => Task.CompletedTask;

		public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
	}

	/// <summary>
	/// Plugin descriptor: plugin.json values plus the loaded type and the installed state
	/// </summary>
	public partial class PluginDescriptor
	{
		public string Group { get; set; }
		public string FriendlyName { get; set; }
		public string SystemName { get; set; }
		public string Version { get; set; }
		public string Author { get; set; }
		public string FileName { get; set; }
		public string Description { get; set; }

		[JsonIgnore]
		public string DescriptorFile { get; set; }

		[JsonIgnore]
		public Type PluginType { get; set; }

		/// <summary>
		/// Installed is never read from a file here, so every plugin starts each run uninstalled.
		/// nopCommerce keeps the installed plugins in a plugins info file across restarts.
		/// </summary>
		[JsonIgnore]
		public bool Installed { get; set; }

		[JsonIgnore]
		public string InstalledVersion { get; set; }
	}

	/// <summary>
	/// The plugins found under the content root (Plugins/*/plugin.json)
	/// </summary>
	public partial class PluginsInfo
	{
		public PluginsInfo(string contentRoot)
		{
			foreach (var file in System.IO.Directory.GetDirectories(Path.Combine(contentRoot, "Plugins")).Select(dir => Path.Combine(dir, "plugin.json")).Where(File.Exists))
			{
				var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(file));
				var path = Path.Combine(Path.GetDirectoryName(file), descriptor.FileName);
				Assembly assembly;
				try
				{
					assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
				}
				catch (FileNotFoundException)
				{
					assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
				}

				descriptor.DescriptorFile = file;
				descriptor.PluginType = assembly.GetTypes().First(type => typeof(IPlugin).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract);
				Descriptors.Add(descriptor);
			}
		}

		public IList<PluginDescriptor> Descriptors { get; } = new List<PluginDescriptor>();

		public IList<INopStartup> Startups { get; } = new List<INopStartup>();

		public IEnumerable<Assembly> Assemblies => Descriptors.Select(descriptor => descriptor.PluginType.Assembly).Distinct();
	}

	public partial interface IPluginService
	{
		Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;

		#region Stand-in members for the host's plugin list and tests

		Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync();

		TPlugin GetPluginInstance<TPlugin>(PluginDescriptor descriptor) where TPlugin : class, IPlugin;

		Task InstallPluginAsync(PluginDescriptor descriptor);

		Task UninstallPluginAsync(PluginDescriptor descriptor);

		Task UpdatePluginAsync(PluginDescriptor descriptor);

		#endregion
	}

	/// <summary>
	/// Plugin service: install runs the schema migration, InstallAsync and the permissions; uninstall the reverse
	/// </summary>
	public partial class PluginService : IPluginService
	{
		#region Fields

		protected readonly IPermissionService _permissionService;
		protected readonly IServiceProvider _serviceProvider;
		protected readonly NopDataStore _dataStore;
		protected readonly PluginsInfo _pluginsInfo;

		#endregion

		#region Ctor

		public PluginService(IPermissionService permissionService, IServiceProvider serviceProvider, NopDataStore dataStore, PluginsInfo pluginsInfo)
		{
			_permissionService = permissionService;
			_serviceProvider = serviceProvider;
			_dataStore = dataStore;
			_pluginsInfo = pluginsInfo;
		}

		#endregion

		#region Utilities

		/// <summary>
		/// Every migration of the assembly runs on each call. Unlike the nopCommerce migration
		/// manager, this keeps no record of applied versions and makes no split between install and
		/// update migrations.
		/// </summary>
		protected void ApplyMigrations(PluginDescriptor descriptor, bool up)
		{
			var migrations = descriptor.PluginType.Assembly.GetTypes()
				.Select(type => (Type: type, Attribute: type.GetCustomAttribute<NopMigrationAttribute>()))
				.Where(migration => migration.Attribute is not null)
				.OrderBy(migration => migration.Attribute.Version).ToList();
			if (!up)
				migrations.Reverse();

			foreach (var (type, _) in migrations)
			{
				var migration = (IMigration)ActivatorUtilities.CreateInstance(_serviceProvider, type);
				var context = new ExpressionsMigrationContext();
				if (up)
					migration.GetUpExpressions(context);
				else
					migration.GetDownExpressions(context);
				_dataStore.Apply(context.Expressions);
			}
		}

		protected IEnumerable<IPermissionConfigManager> GetPermissionConfigManagers(PluginDescriptor descriptor) =>
			descriptor.PluginType.Assembly.GetTypes()
				.Where(type => typeof(IPermissionConfigManager).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
				.Select(type => (IPermissionConfigManager)ActivatorUtilities.CreateInstance(_serviceProvider, type));

		#endregion

		#region Methods

		/// <summary>
		/// This returns a matching descriptor whether or not it is installed. By default,
		/// nopCommerce loads installed plugins only.
		/// </summary>
		public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin =>
			Task.FromResult(_pluginsInfo.Descriptors.FirstOrDefault(descriptor =>
				string.Equals(descriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase) && typeof(TPlugin).IsAssignableFrom(descriptor.PluginType)));

		/// <summary>
		/// Gets all descriptors with the version read again from plugin.json
		/// </summary>
		public Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync()
		{
			// nopCommerce reads plugin.json once at startup. This stub reads the version again on
			// each call, so Version can move ahead of InstalledVersion.
			foreach (var descriptor in _pluginsInfo.Descriptors)
				descriptor.Version = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(descriptor.DescriptorFile)).Version;

			return Task.FromResult(_pluginsInfo.Descriptors);
		}

		public TPlugin GetPluginInstance<TPlugin>(PluginDescriptor descriptor) where TPlugin : class, IPlugin
		{
			var plugin = (TPlugin)ActivatorUtilities.CreateInstance(_serviceProvider, descriptor.PluginType);
			plugin.PluginDescriptor = descriptor;
			return plugin;
		}

		/// <summary>
		/// Install and uninstall take effect at once here. nopCommerce only marks the plugin and
		/// carries out the change on the next application restart.
		/// </summary>
		public async Task InstallPluginAsync(PluginDescriptor descriptor)
		{
			ApplyMigrations(descriptor, true);
			await GetPluginInstance<IPlugin>(descriptor).InstallAsync();
			foreach (var manager in GetPermissionConfigManagers(descriptor))
				await _permissionService.InstallPermissionsAsync(manager);

			descriptor.Installed = true;
			descriptor.InstalledVersion = descriptor.Version;
		}

		public async Task UninstallPluginAsync(PluginDescriptor descriptor)
		{
			await GetPluginInstance<IPlugin>(descriptor).UninstallAsync();
			foreach (var manager in GetPermissionConfigManagers(descriptor))
				await _permissionService.UninstallPermissionsAsync(manager);
			ApplyMigrations(descriptor, false);

			descriptor.Installed = false;
			descriptor.InstalledVersion = null;
		}

		public async Task UpdatePluginAsync(PluginDescriptor descriptor)
		{
			// This runs no update migrations and calls UpdateAsync even when the versions match.
			// nopCommerce skips a plugin whose version is unchanged and applies the update
			// migrations first.
			await GetPluginInstance<IPlugin>(descriptor).UpdateAsync(descriptor.InstalledVersion, descriptor.Version);
			descriptor.InstalledVersion = descriptor.Version;
		}

		#endregion
	}
}

namespace Nop.Services.Cms
{
	using Nop.Services.Plugins;

	/// <summary>
	/// Widget plugin
	/// </summary>
	public partial interface IWidgetPlugin : IPlugin
	{
		Task<IList<string>> GetWidgetZonesAsync();

		Type GetWidgetViewComponent(string widgetZone);
	}
}

namespace Nop.Services.ScheduleTasks
{
	/// <summary>
	/// Scheduled task
	/// </summary>
	public partial interface IScheduleTask
	{
		Task ExecuteAsync();
	}

	public partial interface IScheduleTaskService
	{
		Task<ScheduleTask> GetTaskByTypeAsync(string type);

		Task InsertTaskAsync(ScheduleTask task);

		Task DeleteTaskAsync(ScheduleTask task);

		Task UpdateTaskAsync(ScheduleTask task);

		Task<IList<ScheduleTask>> GetAllTasksAsync();
	}

	public partial class ScheduleTaskService : IScheduleTaskService
	{
		protected readonly IRepository<ScheduleTask> _taskRepository;

		public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
		{
			_taskRepository = taskRepository;
		}

		public Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
			Task.FromResult(_taskRepository.Table.FirstOrDefault(task => string.Equals(task.Type, type, StringComparison.OrdinalIgnoreCase)));

		public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

		public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);

		public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

		public Task<IList<ScheduleTask>> GetAllTasksAsync() => Task.FromResult<IList<ScheduleTask>>(_taskRepository.Table.OrderBy(task => task.Id).ToList());
	}

	/// <summary>
	/// Runs tasks: the Type ("Namespace.Class, Assembly") is found in the loaded assemblies and created in a new scope
	/// </summary>
	public partial class ScheduleTaskRunner
	{
		protected readonly IServiceScopeFactory _serviceScopeFactory;

		public ScheduleTaskRunner(IServiceScopeFactory serviceScopeFactory)
		{
			_serviceScopeFactory = serviceScopeFactory;
		}

		protected static Type FindType(string typeName)
		{
			var parts = typeName.Split(',', 2, StringSplitOptions.TrimEntries);
			return AppDomain.CurrentDomain.GetAssemblies()
				.Where(assembly => assembly.GetName().Name == parts[1])
				.Select(assembly => assembly.GetType(parts[0]))
				.FirstOrDefault(type => type is not null);
		}

		/// <summary>
		/// Runs a task and records its last start, end and success
		/// </summary>
		public async Task ExecuteAsync(ScheduleTask task)
		{
			using var scope = _serviceScopeFactory.CreateScope();
			var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
			task.LastStartUtc = DateTime.UtcNow;
			await taskService.UpdateTaskAsync(task);

			try
			{
				var type = FindType(task.Type) ?? throw new NopException($"Type '{task.Type}' is not found");
				await ((IScheduleTask)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type)).ExecuteAsync();
				task.LastSuccessUtc = DateTime.UtcNow;
			}
			catch (Exception exception)
			{
				// Here a failed task stays enabled. nopCommerce disables a task that is marked to
				// stop on error.
				await scope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync($"Error while running the '{task.Name}' schedule task. {exception.Message}", exception);
			}

			task.LastEndUtc = DateTime.UtcNow;
			await taskService.UpdateTaskAsync(task);
		}

		/// <summary>
		/// Runs the enabled tasks that are due (Seconds after the last start, or after being enabled)
		/// </summary>
		public async Task RunDueTasksAsync()
		{
			IList<ScheduleTask> tasks;
			using (var scope = _serviceScopeFactory.CreateScope())
				tasks = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync();

			foreach (var task in tasks.Where(task => task.Enabled && (task.LastStartUtc ?? task.LastEnabledUtc ?? DateTime.MinValue).AddSeconds(task.Seconds) <= DateTime.UtcNow))
				await ExecuteAsync(task);
		}
	}
}
