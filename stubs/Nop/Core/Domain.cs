// Stand-in for nopCommerce Nop.Core.Domain: the entities, enums and events the plugin and the host use
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
	public enum ManageInventoryMethod { DontManageStock = 0, ManageStock = 1, ManageStockByAttributes = 2 }

	/// <summary>
	/// Only NoBackorders is defined here, while nopCommerce's BackorderMode also has AllowQtyBelow0
	/// (1) and AllowQtyBelow0AndNotifyCustomer (2).
	/// </summary>
	public enum BackorderMode { NoBackorders = 0 }

	/// <summary>
	/// Only AssociatedToProduct is defined here; nopCommerce also defines Simple as 0, which here
	/// has no name although it is the default of a new value.
	/// </summary>
	public enum AttributeValueType { AssociatedToProduct = 10 }

	public partial class Product : BaseEntity
	{
		public string Name { get; set; }
		public string Sku { get; set; }
		public int StockQuantity { get; set; }
		public int ManageInventoryMethodId { get; set; }
		public ManageInventoryMethod ManageInventoryMethod { get => (ManageInventoryMethod)ManageInventoryMethodId; set => ManageInventoryMethodId = (int)value; }
		public BackorderMode BackorderMode { get; set; }
		public bool UseMultipleWarehouses { get; set; }
		public int WarehouseId { get; set; }
		public bool LimitedToStores { get; set; }
		public bool AllowBackInStockSubscriptions { get; set; }
		/// <summary>
		/// IsShipEnabled and Published start as true here, while a new nopCommerce Product starts
		/// with both false.
		/// </summary>
		public bool IsShipEnabled { get; set; } = true;
		public bool Published { get; set; } = true;
		public bool Deleted { get; set; }
	}

	public partial class ProductAttributeCombination : BaseEntity
	{
		public int ProductId { get; set; }
		public string AttributesXml { get; set; }
		public string Sku { get; set; }
		public int StockQuantity { get; set; }
	}

	/// <summary>
	/// Attribute value; its Id is the value id in attributes XML
	/// </summary>
	public partial class ProductAttributeValue : BaseEntity
	{
		public string Name { get; set; }
		public AttributeValueType AttributeValueType { get; set; }
	}

	public partial class ProductWarehouseInventory : BaseEntity
	{
		public int ProductId { get; set; }
		public int WarehouseId { get; set; }
		public int StockQuantity { get; set; }
		public int ReservedQuantity { get; set; }
	}

	public partial class StockQuantityHistory : BaseEntity
	{
		public int ProductId { get; set; }
		public int? CombinationId { get; set; }
		public int QuantityAdjustment { get; set; }
		public int StockQuantity { get; set; }
		public string Message { get; set; }
		public DateTime CreatedOnUtc { get; set; }
	}

	public partial class BackInStockSubscription : BaseEntity
	{
		public int StoreId { get; set; }
		public int ProductId { get; set; }
		public int CustomerId { get; set; }
	}
}

namespace Nop.Core.Domain.Cms
{
	public partial class WidgetSettings : ISettings
	{
		public List<string> ActiveWidgetSystemNames { get; set; } = new();
	}
}

namespace Nop.Core.Domain.Common
{
	public partial class GenericAttribute : BaseEntity
	{
		/// <summary>
		/// There is no StoreId here, unlike nopCommerce's GenericAttribute, which also stores a
		/// store id with each value.
		/// </summary>
		public int EntityId { get; set; }
		public string KeyGroup { get; set; }
		public string Key { get; set; }
		public string Value { get; set; }
	}

	public partial class Address : BaseEntity
	{
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Email { get; set; }
		public string Company { get; set; }
		public int? CountryId { get; set; }
		public int? StateProvinceId { get; set; }
		public string County { get; set; }
		public string City { get; set; }
		public string Address1 { get; set; }
		public string Address2 { get; set; }
		public string ZipPostalCode { get; set; }
		public string PhoneNumber { get; set; }
	}
}

namespace Nop.Core.Domain.Customers
{
	public partial class Customer : BaseEntity
	{
		public string Email { get; set; }
	}
}

namespace Nop.Core.Domain.Directory
{
	public partial class Country : BaseEntity
	{
		public string Name { get; set; }
		public string TwoLetterIsoCode { get; set; }
	}

	public partial class StateProvince : BaseEntity
	{
		public int CountryId { get; set; }
		public string Name { get; set; }
		public string Abbreviation { get; set; }
	}
}

namespace Nop.Core.Domain.Localization
{
	public partial class LocaleStringResource : BaseEntity
	{
		public string ResourceName { get; set; }
		public string ResourceValue { get; set; }
	}
}

namespace Nop.Core.Domain.Logging
{
	public partial class Log : BaseEntity
	{
		public string ShortMessage { get; set; }
		public string FullMessage { get; set; }
		public DateTime CreatedOnUtc { get; set; }
	}
}

namespace Nop.Core.Domain.Configuration
{
	public partial class Setting : BaseEntity
	{
		public string Name { get; set; }
		public string Value { get; set; }
		public int StoreId { get; set; }
	}
}

namespace Nop.Core.Domain.Security
{
	/// <summary>
	/// Permission granted to administrators
	/// </summary>
	public partial class PermissionRecord : BaseEntity
	{
		public string SystemName { get; set; }
	}
}

namespace Nop.Core.Domain.Messages
{
	public partial class MessageTemplate : BaseEntity
	{
		public string Name { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
	}

	public partial class QueuedEmail : BaseEntity
	{
		public string To { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public DateTime CreatedOnUtc { get; set; }
	}

	/// <summary>
	/// Published when the allowed tokens of message templates are listed
	/// </summary>
	public partial class AdditionalTokensAddedEvent
	{
		public IEnumerable<string> TokenGroups { get; set; }

		public IList<string> AdditionalTokens { get; } = new List<string>();

		public void AddTokens(params string[] additionalTokens)
		{
			foreach (var token in additionalTokens)
				AdditionalTokens.Add(token);
		}
	}
}

namespace Nop.Core.Domain.Orders
{
	public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

	public partial class Order : BaseEntity
	{
		public string CustomOrderNumber { get; set; }
		public int StoreId { get; set; }
		public int CustomerId { get; set; }
		public int BillingAddressId { get; set; }
		public int? ShippingAddressId { get; set; }
		public int? PickupAddressId { get; set; }
		public bool PickupInStore { get; set; }
		public int OrderStatusId { get; set; }
		public OrderStatus OrderStatus { get => (OrderStatus)OrderStatusId; set => OrderStatusId = (int)value; }
		public int ShippingStatusId { get; set; }
		public Shipping.ShippingStatus ShippingStatus { get => (Shipping.ShippingStatus)ShippingStatusId; set => ShippingStatusId = (int)value; }
		public int PaymentStatusId { get; set; }
		public Payments.PaymentStatus PaymentStatus { get => (Payments.PaymentStatus)PaymentStatusId; set => PaymentStatusId = (int)value; }
		public string PaymentMethodSystemName { get; set; }
		public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
		public string ShippingMethod { get; set; }
		public string ShippingRateComputationMethodSystemName { get; set; }
		public string CustomerCurrencyCode { get; set; }
		/// <summary>
		/// Starts at 1 here, while a new nopCommerce Order has a CurrencyRate of 0.
		/// </summary>
		public decimal CurrencyRate { get; set; } = 1;
		public string VatNumber { get; set; }
		public decimal OrderSubTotalDiscountExclTax { get; set; }
		public decimal OrderSubTotalDiscountInclTax { get; set; }
		public decimal OrderDiscount { get; set; }
		public decimal OrderShippingExclTax { get; set; }
		public decimal OrderShippingInclTax { get; set; }
		public decimal OrderTax { get; set; }
		public decimal OrderTotal { get; set; }
		public string CheckoutAttributeDescription { get; set; }
		public bool Deleted { get; set; }
		public DateTime CreatedOnUtc { get; set; }
	}

	public partial class OrderItem : BaseEntity
	{
		public int OrderId { get; set; }
		public int ProductId { get; set; }
		public int Quantity { get; set; }
		public string AttributesXml { get; set; }
		public string AttributeDescription { get; set; }
		public decimal PriceExclTax { get; set; }
		public decimal PriceInclTax { get; set; }
		public decimal? ItemWeight { get; set; }
	}

	public partial class OrderNote : BaseEntity
	{
		public int OrderId { get; set; }
		public string Note { get; set; }
		public bool DisplayToCustomer { get; set; }
		public DateTime CreatedOnUtc { get; set; }
	}

	/// <summary>
	/// Published when an order's status changes
	/// </summary>
	public partial class OrderStatusChangedEvent
	{
		public OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
		{
			Order = order;
			PreviousOrderStatus = previousOrderStatus;
		}

		public Order Order { get; }

		public OrderStatus PreviousOrderStatus { get; }
	}
}

namespace Nop.Core.Domain.Payments
{
	/// <summary>
	/// Lacks nopCommerce's PartiallyRefunded (35) and Refunded (40).
	/// </summary>
	public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, Voided = 50 }
}

namespace Nop.Core.Domain.ScheduleTasks
{
	public partial class ScheduleTask : BaseEntity
	{
		public string Name { get; set; }
		public int Seconds { get; set; }
		public string Type { get; set; }
		public bool Enabled { get; set; }
		public bool StopOnError { get; set; }
		public DateTime? LastEnabledUtc { get; set; }
		public DateTime? LastStartUtc { get; set; }
		public DateTime? LastEndUtc { get; set; }
		public DateTime? LastSuccessUtc { get; set; }
	}
}

namespace Nop.Core.Domain.Shipping
{
	/// <summary>
	/// Lacks nopCommerce's ShippingNotRequired (10) and Delivered (40).
	/// </summary>
	public enum ShippingStatus { NotYetShipped = 20, PartiallyShipped = 25, Shipped = 30 }

	public partial class Shipment : BaseEntity
	{
		public int OrderId { get; set; }
		public string TrackingNumber { get; set; }
		public decimal? TotalWeight { get; set; }
		public DateTime? ShippedDateUtc { get; set; }
		public string AdminComment { get; set; }
		public DateTime CreatedOnUtc { get; set; }
	}

	public partial class ShipmentItem : BaseEntity
	{
		public int ShipmentId { get; set; }
		public int OrderItemId { get; set; }
		public int Quantity { get; set; }
		public int WarehouseId { get; set; }
	}
}

namespace Nop.Core.Domain.Stores
{
	public partial class Store : BaseEntity
	{
		public string Name { get; set; }
		public string Url { get; set; }
	}

	public partial class StoreMapping : BaseEntity
	{
		public int EntityId { get; set; }
		public string EntityName { get; set; }
		public int StoreId { get; set; }
	}
}
