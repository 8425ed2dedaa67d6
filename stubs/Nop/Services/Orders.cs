// Stand-in for nopCommerce Nop.Services orders, shipping, messages and payments: order processing, shipments, tokens, queued e-mails, notifications
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Plugins;

namespace Nop.Services.Orders
{
	public partial interface IOrderService
	{
		Task<Order> GetOrderByIdAsync(int orderId);

		Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);

		Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isShipEnabled);

		Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem);

		Task InsertOrderNoteAsync(OrderNote orderNote);
	}

	/// <summary>
	/// Order service
	/// </summary>
	public partial class OrderService : IOrderService
	{
		#region Fields

		protected readonly IRepository<Order> _orderRepository;
		protected readonly IRepository<OrderItem> _orderItemRepository;
		protected readonly IRepository<OrderNote> _orderNoteRepository;
		protected readonly IRepository<Product> _productRepository;
		protected readonly IRepository<ShipmentItem> _shipmentItemRepository;

		#endregion

		#region Ctor

		public OrderService(IRepository<Order> orderRepository,
			IRepository<OrderItem> orderItemRepository,
			IRepository<OrderNote> orderNoteRepository,
			IRepository<Product> productRepository,
			IRepository<ShipmentItem> shipmentItemRepository)
		{
			_orderRepository = orderRepository;
			_orderItemRepository = orderItemRepository;
			_orderNoteRepository = orderNoteRepository;
			_productRepository = productRepository;
			_shipmentItemRepository = shipmentItemRepository;
		}

		#endregion

		#region Methods

		public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

		public Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) =>
			Task.FromResult<IList<Order>>(_orderRepository.Table.Where(order => orderIds.Contains(order.Id)).ToList());

		/// <summary>
		/// When isShipEnabled is null, this stub's comparison is never true, so it returns no
		/// items. nopCommerce skips the ship-enabled filter in that case and returns every item of
		/// the order.
		/// </summary>
		public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isShipEnabled)
		{
			var shipEnabled = _productRepository.Table.Where(product => product.IsShipEnabled).Select(product => product.Id).ToHashSet();
			return Task.FromResult<IList<OrderItem>>(_orderItemRepository.Table
				.Where(item => item.OrderId == orderId && shipEnabled.Contains(item.ProductId) == isShipEnabled).ToList());
		}

		/// <summary>
		/// Gets the ordered quantity less the quantity already in shipments
		/// </summary>
		public Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem) =>
			Task.FromResult(orderItem.Quantity - _shipmentItemRepository.Table.Where(item => item.OrderItemId == orderItem.Id).Sum(item => item.Quantity));

		public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);

		#endregion
	}

	public partial interface IOrderProcessingService
	{
		Task ShipAsync(Shipment shipment, bool notifyCustomer);

		Task CancelOrderAsync(Order order, bool notifyCustomer);
	}

	/// <summary>
	/// Order processing: shipping and cancellation
	/// </summary>
	public partial class OrderProcessingService : IOrderProcessingService
	{
		#region Fields

		protected readonly IEventPublisher _eventPublisher;
		protected readonly IOrderService _orderService;
		protected readonly IRepository<Order> _orderRepository;
		protected readonly IRepository<Shipment> _shipmentRepository;
		protected readonly IRepository<ShipmentItem> _shipmentItemRepository;
		protected readonly IWorkflowMessageService _workflowMessageService;

		#endregion

		#region Ctor

		public OrderProcessingService(IEventPublisher eventPublisher,
			IOrderService orderService,
			IRepository<Order> orderRepository,
			IRepository<Shipment> shipmentRepository,
			IRepository<ShipmentItem> shipmentItemRepository,
			IWorkflowMessageService workflowMessageService)
		{
			_eventPublisher = eventPublisher;
			_orderService = orderService;
			_orderRepository = orderRepository;
			_shipmentRepository = shipmentRepository;
			_shipmentItemRepository = shipmentItemRepository;
			_workflowMessageService = workflowMessageService;
		}

		#endregion

		#region Utilities

		protected Task AddOrderNoteAsync(Order order, string note) =>
			_orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

		#endregion

		#region Methods

		/// <summary>
		/// Sends a shipment: shipped date, the order's shipping status, a note and, with notify, the customer e-mail
		/// </summary>
		public async Task ShipAsync(Shipment shipment, bool notifyCustomer)
		{
			// Unlike nopCommerce, this stub does not throw when the order is missing or the
			// shipment already has a shipped date. After the note it also publishes no
			// shipment-sent event and does not check the order status again.
			var order = await _orderRepository.GetByIdAsync(shipment.OrderId);
			shipment.ShippedDateUtc = DateTime.UtcNow;
			await _shipmentRepository.UpdateAsync(shipment);

			var shippedIds = _shipmentRepository.Table.Where(item => item.OrderId == order.Id && item.ShippedDateUtc != null).Select(item => item.Id).ToList();
			var shipped = _shipmentItemRepository.Table.Where(item => shippedIds.Contains(item.ShipmentId)).ToList();
			var allShipped = (await _orderService.GetOrderItemsAsync(order.Id, isShipEnabled: true))
				.All(item => shipped.Where(shipmentItem => shipmentItem.OrderItemId == item.Id).Sum(shipmentItem => shipmentItem.Quantity) >= item.Quantity);
			order.ShippingStatus = allShipped ? ShippingStatus.Shipped : ShippingStatus.PartiallyShipped;
			await _orderRepository.UpdateAsync(order);
			await AddOrderNoteAsync(order, $"Shipment #{shipment.Id} has been sent");

			if (notifyCustomer && await _workflowMessageService.SendShipmentSentCustomerNotificationAsync(shipment) > 0)
				await AddOrderNoteAsync(order, "\"Shipped\" email (to customer) has been queued");
		}

		/// <summary>
		/// Cancels an order and publishes the status change
		/// </summary>
		public async Task CancelOrderAsync(Order order, bool notifyCustomer)
		{
			// Here notifyCustomer is ignored and nothing checks that the order can be cancelled.
			// nopCommerce throws for an order it cannot cancel and, with notify, queues the
			// cancellation e-mail to the customer.
			var previousStatus = order.OrderStatus;
			order.OrderStatus = OrderStatus.Cancelled;
			await _orderRepository.UpdateAsync(order);
			await AddOrderNoteAsync(order, $"Order status has been changed to {OrderStatus.Cancelled}");
			await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previousStatus));
		}

		#endregion
	}
}

namespace Nop.Services.Shipping
{
	public partial interface IShipmentService
	{
		Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);

		Task InsertShipmentAsync(Shipment shipment);

		Task UpdateShipmentAsync(Shipment shipment);

		Task DeleteShipmentAsync(Shipment shipment);

		Task InsertShipmentItemAsync(ShipmentItem shipmentItem);

		Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);

		Task DeleteShipmentItemAsync(ShipmentItem shipmentItem);
	}

	public partial class ShipmentService : IShipmentService
	{
		protected readonly IRepository<Shipment> _shipmentRepository;
		protected readonly IRepository<ShipmentItem> _shipmentItemRepository;

		public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
		{
			_shipmentRepository = shipmentRepository;
			_shipmentItemRepository = shipmentItemRepository;
		}

		public Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
			Task.FromResult<IList<Shipment>>(_shipmentRepository.Table.Where(shipment => shipment.OrderId == orderId).ToList());

		public Task InsertShipmentAsync(Shipment shipment) => _shipmentRepository.InsertAsync(shipment);

		public Task UpdateShipmentAsync(Shipment shipment) => _shipmentRepository.UpdateAsync(shipment);

		public Task DeleteShipmentAsync(Shipment shipment) => _shipmentRepository.DeleteAsync(shipment);

		public Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.InsertAsync(shipmentItem);

		public Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId) =>
			Task.FromResult<IList<ShipmentItem>>(_shipmentItemRepository.Table.Where(item => item.ShipmentId == shipmentId).ToList());

		public Task DeleteShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.DeleteAsync(shipmentItem);
	}
}

namespace Nop.Services.Messages
{
	#region Tokens and events

	/// <summary>
	/// Message token; a template writes it as %key%
	/// </summary>
	public sealed partial class Token
	{
		public Token(string key, object value) : this(key, value, false)
		{
		}

		public Token(string key, object value, bool neverHtmlEncoded)
		{
			Key = key;
			Value = value;
			NeverHtmlEncoded = neverHtmlEncoded;
		}

		public string Key { get; }
		public object Value { get; }
		public bool NeverHtmlEncoded { get; }
	}

	public static partial class TokenGroupNames
	{
		public static string ShipmentTokens => "ShipmentTokens";
	}

	/// <summary>
	/// Published when the tokens of an entity are added
	/// </summary>
	public partial class EntityTokensAddedEvent<T> where T : BaseEntity
	{
		public EntityTokensAddedEvent(T entity, IList<Token> tokens)
		{
			Entity = entity;
			Tokens = tokens;
		}

		public T Entity { get; }

		public IList<Token> Tokens { get; }
	}

	public static partial class MessageTemplateSystemNames
	{
		public const string SHIPMENT_SENT_CUSTOMER_NOTIFICATION = "ShipmentSent.CustomerNotification";
	}

	#endregion

	#region Message tokens and workflow messages

	public partial interface IMessageTokenProvider
	{
		Task AddShipmentTokensAsync(IList<Token> tokens, Shipment shipment);

		Task<IEnumerable<string>> GetListOfAllowedTokensAsync(IEnumerable<string> tokenGroups);
	}

	/// <summary>
	/// Shipment tokens ({Name} keys) and the allowed token list
	/// </summary>
	public partial class MessageTokenProvider : IMessageTokenProvider
	{
		/// <summary>
		/// These keys are written with braces, so a template uses %{OrderNumber}%. nopCommerce
		/// tokens use dotted names such as Order.OrderNumber.
		/// </summary>
		protected static readonly string[] _shipmentTokens = ["{StoreName}", "{StoreUrl}", "{OrderNumber}", "{CustomerEmail}", "{ShipmentNumber}", "{TrackingNumber}"];

		protected readonly IEventPublisher _eventPublisher;
		protected readonly IRepository<Customer> _customerRepository;
		protected readonly IRepository<Order> _orderRepository;
		protected readonly IRepository<Store> _storeRepository;

		public MessageTokenProvider(IEventPublisher eventPublisher,
			IRepository<Customer> customerRepository,
			IRepository<Order> orderRepository,
			IRepository<Store> storeRepository)
		{
			_eventPublisher = eventPublisher;
			_customerRepository = customerRepository;
			_orderRepository = orderRepository;
			_storeRepository = storeRepository;
		}

		/// <summary>
		/// Adds the shipment tokens
		/// </summary>
		public async Task AddShipmentTokensAsync(IList<Token> tokens, Shipment shipment)
		{
			// This stub adds the store, order and customer tokens along with the shipment ones. In
			// nopCommerce the workflow service adds those groups through separate calls.
			var order = await _orderRepository.GetByIdAsync(shipment.OrderId);
			var store = await _storeRepository.GetByIdAsync(order.StoreId);
			var customer = await _customerRepository.GetByIdAsync(order.CustomerId);
			var values = new object[] { store?.Name, store?.Url, order.CustomOrderNumber, customer?.Email, shipment.Id, shipment.TrackingNumber };
			for (var i = 0; i < _shipmentTokens.Length; i++)
				tokens.Add(new Token(_shipmentTokens[i], values[i], i == 1));

			await _eventPublisher.PublishAsync(new EntityTokensAddedEvent<Shipment>(shipment, tokens));
		}

		public async Task<IEnumerable<string>> GetListOfAllowedTokensAsync(IEnumerable<string> tokenGroups)
		{
			// The stub's own list is the same whatever groups are passed, and tokenGroups only
			// reach the published event. nopCommerce keeps just the allowed tokens of the named
			// groups.
			var tokens = _shipmentTokens.Select(token => $"%{token}%").ToList();
			var additionalTokens = new AdditionalTokensAddedEvent { TokenGroups = tokenGroups };
			await _eventPublisher.PublishAsync(additionalTokens);

			return tokens.Concat(additionalTokens.AdditionalTokens).Distinct();
		}
	}

	public partial interface IWorkflowMessageService
	{
		Task<int> SendShipmentSentCustomerNotificationAsync(Shipment shipment);
	}

	/// <summary>
	/// Builds messages from templates and queues them
	/// </summary>
	public partial class WorkflowMessageService : IWorkflowMessageService
	{
		protected readonly IMessageTokenProvider _messageTokenProvider;
		protected readonly IRepository<MessageTemplate> _messageTemplateRepository;
		protected readonly IRepository<QueuedEmail> _queuedEmailRepository;

		public WorkflowMessageService(IMessageTokenProvider messageTokenProvider,
			IRepository<MessageTemplate> messageTemplateRepository,
			IRepository<QueuedEmail> queuedEmailRepository)
		{
			_messageTokenProvider = messageTokenProvider;
			_messageTemplateRepository = messageTemplateRepository;
			_queuedEmailRepository = queuedEmailRepository;
		}

		/// <summary>
		/// Each %key% gets a plain case-sensitive replace. The nopCommerce tokenizer can also
		/// replace case-insensitively and evaluates conditional blocks, which this stub leaves in
		/// the text.
		/// </summary>
		protected static string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode) =>
			tokens.Aggregate(template ?? string.Empty, (text, token) => text.Replace($"%{token.Key}%",
				htmlEncode && !token.NeverHtmlEncoded ? WebUtility.HtmlEncode(token.Value?.ToString()) : token.Value?.ToString()));

		/// <summary>
		/// Queues the shipment e-mail to the customer; returns the queued e-mail id (0 without the template)
		/// </summary>
		public async Task<int> SendShipmentSentCustomerNotificationAsync(Shipment shipment)
		{
			// This takes the first template with the name, without the active, store and language
			// checks nopCommerce makes. The e-mail goes to the customer's account address, not to
			// the order's billing address as in nopCommerce.
			var template = _messageTemplateRepository.Table.FirstOrDefault(template => template.Name == MessageTemplateSystemNames.SHIPMENT_SENT_CUSTOMER_NOTIFICATION);
			if (template is null)
				return 0;

			var tokens = new List<Token>();
			await _messageTokenProvider.AddShipmentTokensAsync(tokens, shipment);

			var email = new QueuedEmail
			{
				To = tokens.First(token => token.Key == "{CustomerEmail}").Value?.ToString(),
				Subject = Replace(template.Subject, tokens, false),
				Body = Replace(template.Body, tokens, true),
				CreatedOnUtc = DateTime.UtcNow
			};
			await _queuedEmailRepository.InsertAsync(email);

			return email.Id;
		}
	}

	#endregion

	#region Notifications

	public enum NotifyType { Success, Error, Warning }

	public partial class NotifyData
	{
		public NotifyType Type { get; set; }
		public string Message { get; set; }
	}

	public partial interface INotificationService
	{
		void SuccessNotification(string message);

		void WarningNotification(string message);

		void ErrorNotification(string message);
	}

	/// <summary>
	/// Notifications kept in TempData (key NotificationService.TempDataKey) as a JSON list of NotifyData, shown by the admin layout
	/// </summary>
	public partial class NotificationService : INotificationService
	{
		public const string TempDataKey = "NopNotifications";

		protected readonly IHttpContextAccessor _httpContextAccessor;

		public NotificationService(IHttpContextAccessor httpContextAccessor)
		{
			_httpContextAccessor = httpContextAccessor;
		}

		protected void Notify(NotifyType type, string message)
		{
			var httpContext = _httpContextAccessor.HttpContext;
			var tempData = httpContext.RequestServices.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(httpContext);
			var messages = tempData.ContainsKey(TempDataKey)
				? JsonConvert.DeserializeObject<List<NotifyData>>(tempData[TempDataKey].ToString())
				: new List<NotifyData>();
			messages.Add(new NotifyData { Type = type, Message = message });
			tempData[TempDataKey] = JsonConvert.SerializeObject(messages);
		}

		public void SuccessNotification(string message) => Notify(NotifyType.Success, message);

		public void WarningNotification(string message) => Notify(NotifyType.Warning, message);

		public void ErrorNotification(string message) => Notify(NotifyType.Error, message);
	}

	#endregion
}

namespace Nop.Services.Payments
{
	/// <summary>
	/// Payment method plugin
	/// </summary>
	public partial interface IPaymentMethod : IPlugin
	{
	}

	public partial interface IPaymentPluginManager
	{
		Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
	}

	/// <summary>
	/// Loads the installed payment plugins (the host has none by default)
	/// </summary>
	public partial class PaymentPluginManager : IPaymentPluginManager
	{
		protected readonly IPluginService _pluginService;

		public PaymentPluginManager(IPluginService pluginService)
		{
			_pluginService = pluginService;
		}

		public async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) =>
			await _pluginService.GetPluginDescriptorBySystemNameAsync<IPaymentMethod>(systemName) is { Installed: true } descriptor
				? _pluginService.GetPluginInstance<IPaymentMethod>(descriptor)
				: null;
	}
}
