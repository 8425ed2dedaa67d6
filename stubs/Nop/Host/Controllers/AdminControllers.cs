// Stand-in for the nopCommerce admin pages the plugin needs: plugins, store scope, orders, products, tasks, queued e-mails, tokens, warnings, log
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Host.Controllers;

/// <summary>
/// Order details page model
/// </summary>
public record OrderDetailsModel(Order Order, Store Store, Customer Customer, Address BillingAddress, Address ShippingAddress,
	IList<(OrderItem Item, string Name, string Sku)> Items, IList<Shipment> Shipments, IList<ShipmentItem> ShipmentItems, IList<OrderNote> Notes);

public class PluginController : BaseAdminController
{
	protected readonly INotificationService _notificationService;
	protected readonly IPluginService _pluginService;

	public PluginController(INotificationService notificationService, IPluginService pluginService)
	{
		_notificationService = notificationService;
		_pluginService = pluginService;
	}

	public async Task<IActionResult> List()
	{
		var descriptors = await _pluginService.GetPluginDescriptorsAsync();
		ViewBag.ConfigureUrls = descriptors.Where(descriptor => descriptor.Installed)
			.ToDictionary(descriptor => descriptor.SystemName, descriptor => _pluginService.GetPluginInstance<IPlugin>(descriptor).GetConfigurationPageUrl());

		return View(descriptors);
	}

	protected async Task<IActionResult> ChangeAsync(string systemName, Func<PluginDescriptor, Task> change, string done)
	{
		await change((await _pluginService.GetPluginDescriptorsAsync()).First(descriptor => descriptor.SystemName == systemName));
		_notificationService.SuccessNotification($"The plugin has been {done}");

		return RedirectToAction(nameof(List));
	}

	/// <summary>
	/// These actions apply the change at once within the request, while nopCommerce's admin only
	/// marks a plugin for install or uninstall and applies it after an application restart.
	/// </summary>
	[HttpPost]
	public Task<IActionResult> Install(string systemName) => ChangeAsync(systemName, _pluginService.InstallPluginAsync, "installed");

	[HttpPost]
	public Task<IActionResult> Uninstall(string systemName) => ChangeAsync(systemName, _pluginService.UninstallPluginAsync, "uninstalled");

	[HttpPost]
	public Task<IActionResult> Update(string systemName) => ChangeAsync(systemName, _pluginService.UpdatePluginAsync, "updated");
}

public class CommonController : BaseAdminController
{
	protected readonly IStoreContext _storeContext;

	public CommonController(IStoreContext storeContext)
	{
		_storeContext = storeContext;
	}

	public async Task<IActionResult> SetStoreScope(int storeId, string returnUrl)
	{
		await _storeContext.SetActiveStoreScopeConfigurationAsync(storeId);
		// returnUrl is used as given, while nopCommerce's action falls back to the admin home page
		// when it is empty or not a local URL.
		return Redirect(returnUrl);
	}
}

public class OrderController : BaseAdminController
{
	#region Fields

	protected readonly INotificationService _notificationService;
	protected readonly IOrderProcessingService _orderProcessingService;
	protected readonly IProductService _productService;
	protected readonly IRepository<Address> _addressRepository;
	protected readonly IRepository<Customer> _customerRepository;
	protected readonly IRepository<Order> _orderRepository;
	protected readonly IRepository<OrderItem> _orderItemRepository;
	protected readonly IRepository<OrderNote> _orderNoteRepository;
	protected readonly IRepository<Shipment> _shipmentRepository;
	protected readonly IRepository<ShipmentItem> _shipmentItemRepository;
	protected readonly IRepository<Store> _storeRepository;

	#endregion

	#region Ctor

	public OrderController(INotificationService notificationService,
		IOrderProcessingService orderProcessingService,
		IProductService productService,
		IRepository<Address> addressRepository,
		IRepository<Customer> customerRepository,
		IRepository<Order> orderRepository,
		IRepository<OrderItem> orderItemRepository,
		IRepository<OrderNote> orderNoteRepository,
		IRepository<Shipment> shipmentRepository,
		IRepository<ShipmentItem> shipmentItemRepository,
		IRepository<Store> storeRepository)
	{
		_notificationService = notificationService;
		_orderProcessingService = orderProcessingService;
		_productService = productService;
		_addressRepository = addressRepository;
		_customerRepository = customerRepository;
		_orderRepository = orderRepository;
		_orderItemRepository = orderItemRepository;
		_orderNoteRepository = orderNoteRepository;
		_shipmentRepository = shipmentRepository;
		_shipmentItemRepository = shipmentItemRepository;
		_storeRepository = storeRepository;
	}

	#endregion

	#region Methods

	public IActionResult List()
	{
		ViewBag.Stores = _storeRepository.Table.ToDictionary(store => store.Id, store => store.Name);
		return View(_orderRepository.Table.Where(order => !order.Deleted).OrderByDescending(order => order.Id).ToList());
	}

	public async Task<IActionResult> Edit(int id)
	{
		// An unknown id fails with a NullReferenceException at order.StoreId, and a deleted order
		// is still shown, while nopCommerce's Edit redirects to the list in both cases.
		var order = await _orderRepository.GetByIdAsync(id);
		var items = new List<(OrderItem, string, string)>();
		foreach (var item in _orderItemRepository.Table.Where(item => item.OrderId == id))
		{
			var product = await _productService.GetProductByIdAsync(item.ProductId);
			items.Add((item, product.Name, await _productService.FormatSkuAsync(product, item.AttributesXml)));
		}

		var shipments = _shipmentRepository.Table.Where(shipment => shipment.OrderId == id).ToList();
		var shipmentIds = shipments.Select(shipment => shipment.Id).ToList();

		return View(new OrderDetailsModel(order, await _storeRepository.GetByIdAsync(order.StoreId), await _customerRepository.GetByIdAsync(order.CustomerId),
			await _addressRepository.GetByIdAsync(order.BillingAddressId), await _addressRepository.GetByIdAsync(order.ShippingAddressId), items, shipments,
			_shipmentItemRepository.Table.Where(item => shipmentIds.Contains(item.ShipmentId)).ToList(),
			_orderNoteRepository.Table.Where(note => note.OrderId == id).OrderBy(note => note.Id).ToList()));
	}

	[HttpPost]
	public async Task<IActionResult> Cancel(int id)
	{
		// Passing false asks for no customer notification, while nopCommerce's admin cancel action
		// passes true.
		await _orderProcessingService.CancelOrderAsync(await _orderRepository.GetByIdAsync(id), false);
		_notificationService.SuccessNotification("The order has been cancelled");

		return RedirectToAction(nameof(Edit), new { id });
	}

	#endregion
}

public class ProductController : BaseAdminController
{
	protected readonly NopDataStore _dataStore;

	public ProductController(NopDataStore dataStore)
	{
		_dataStore = dataStore;
	}

	public IActionResult List()
	{
		ViewBag.Combinations = _dataStore.GetRows<ProductAttributeCombination>();
		ViewBag.Values = _dataStore.GetRows<ProductAttributeValue>().ToDictionary(value => value.Id.ToString(), value => value.Name);
		ViewBag.Inventory = _dataStore.GetRows<ProductWarehouseInventory>();
		ViewBag.History = _dataStore.GetRows<StockQuantityHistory>().OrderByDescending(entry => entry.Id).Take(30).ToList();

		return View(_dataStore.GetRows<Product>());
	}
}

public class ScheduleTaskController : BaseAdminController
{
	protected readonly INotificationService _notificationService;
	protected readonly IScheduleTaskService _scheduleTaskService;
	protected readonly ScheduleTaskRunner _scheduleTaskRunner;

	public ScheduleTaskController(INotificationService notificationService, IScheduleTaskService scheduleTaskService, ScheduleTaskRunner scheduleTaskRunner)
	{
		_notificationService = notificationService;
		_scheduleTaskService = scheduleTaskService;
		_scheduleTaskRunner = scheduleTaskRunner;
	}

	public async Task<IActionResult> List() => View(await _scheduleTaskService.GetAllTasksAsync());

	[HttpPost]
	public async Task<IActionResult> RunNow(int id)
	{
		var task = (await _scheduleTaskService.GetAllTasksAsync()).First(item => item.Id == id);
		await _scheduleTaskRunner.ExecuteAsync(task);
		_notificationService.SuccessNotification($"The task '{task.Name}' has run");

		return RedirectToAction(nameof(List));
	}
}

public class QueuedEmailController : BaseAdminController
{
	protected readonly IRepository<QueuedEmail> _queuedEmailRepository;

	public QueuedEmailController(IRepository<QueuedEmail> queuedEmailRepository)
	{
		_queuedEmailRepository = queuedEmailRepository;
	}

	public IActionResult List() => View(_queuedEmailRepository.Table.OrderByDescending(email => email.Id).ToList());
}

public class MessageTemplateController : BaseAdminController
{
	protected readonly IMessageTokenProvider _messageTokenProvider;
	protected readonly IRepository<MessageTemplate> _messageTemplateRepository;

	public MessageTemplateController(IMessageTokenProvider messageTokenProvider, IRepository<MessageTemplate> messageTemplateRepository)
	{
		_messageTokenProvider = messageTokenProvider;
		_messageTemplateRepository = messageTemplateRepository;
	}

	/// <summary>
	/// The message templates and the allowed tokens of the shipment template
	/// </summary>
	public async Task<IActionResult> List()
	{
		ViewBag.Tokens = await _messageTokenProvider.GetListOfAllowedTokensAsync([TokenGroupNames.ShipmentTokens]);
		return View(_messageTemplateRepository.Table.ToList());
	}
}

public class SystemController : BaseAdminController
{
	protected readonly IEventPublisher _eventPublisher;

	public SystemController(IEventPublisher eventPublisher)
	{
		_eventPublisher = eventPublisher;
	}

	public async Task<IActionResult> Warnings()
	{
		// Only warnings added by the event's handlers appear here, while nopCommerce adds its own
		// built-in checks to the list before it publishes this event.
		var warningEvent = new SystemWarningCreatedEvent();
		await _eventPublisher.PublishAsync(warningEvent);

		return View(warningEvent.SystemWarnings);
	}
}

public class LogController : BaseAdminController
{
	protected readonly IRepository<Log> _logRepository;

	public LogController(IRepository<Log> logRepository)
	{
		_logRepository = logRepository;
	}

	public IActionResult List() => View(_logRepository.Table.OrderByDescending(log => log.Id).ToList());
}
