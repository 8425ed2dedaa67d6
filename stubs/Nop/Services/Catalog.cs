// Stand-in for nopCommerce Nop.Services.Catalog: products, attribute combinations, attributes XML, stock and back-in-stock notifications
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Data;

namespace Nop.Services.Catalog
{
	public partial interface IProductService
	{
		Task<Product> GetProductByIdAsync(int productId);

		Task<string> FormatSkuAsync(Product product, string attributesXml);

		Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId);

		Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml, string message);

		Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId, string message, int? combinationId);
	}

	public partial interface IProductAttributeParser
	{
		Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);

		Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml);
	}

	public partial interface IProductAttributeService
	{
		Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int combinationId);

		Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
	}

	public partial interface IBackInStockSubscriptionService
	{
		Task<int> SendNotificationsToSubscribersAsync(Product product);
	}

	/// <summary>
	/// Product, attribute and stock services over the in-memory tables
	/// </summary>
	public partial class ProductService : IProductService, IProductAttributeParser, IProductAttributeService
	{
		#region Fields

		protected readonly IRepository<Product> _productRepository;
		protected readonly IRepository<ProductAttributeCombination> _combinationRepository;
		protected readonly IRepository<ProductAttributeValue> _attributeValueRepository;
		protected readonly IRepository<ProductWarehouseInventory> _warehouseInventoryRepository;
		protected readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;

		#endregion

		#region Ctor

		public ProductService(IRepository<Product> productRepository,
			IRepository<ProductAttributeCombination> combinationRepository,
			IRepository<ProductAttributeValue> attributeValueRepository,
			IRepository<ProductWarehouseInventory> warehouseInventoryRepository,
			IRepository<StockQuantityHistory> stockQuantityHistoryRepository)
		{
			_productRepository = productRepository;
			_combinationRepository = combinationRepository;
			_attributeValueRepository = attributeValueRepository;
			_warehouseInventoryRepository = warehouseInventoryRepository;
			_stockQuantityHistoryRepository = stockQuantityHistoryRepository;
		}

		#endregion

		#region Utilities

		/// <summary>
		/// Gets the "attribute id:value" pairs of attributes XML (&lt;Attributes&gt;&lt;ProductAttribute ID=".."&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;..)
		/// </summary>
		protected static HashSet<string> ParsePairs(string attributesXml) => string.IsNullOrWhiteSpace(attributesXml)
			? new HashSet<string>()
			: XDocument.Parse(attributesXml).Descendants("ProductAttribute")
				.SelectMany(attribute => attribute.Descendants("Value").Select(value => $"{attribute.Attribute("ID")?.Value}:{value.Value.Trim()}"))
				.ToHashSet();

		#endregion

		#region Methods

		public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

		public async Task<string> FormatSkuAsync(Product product, string attributesXml)
		{
			var combination = await FindProductAttributeCombinationAsync(product, attributesXml);
			return string.IsNullOrEmpty(combination?.Sku) ? product.Sku : combination.Sku;
		}

		public Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId) =>
			Task.FromResult<IList<ProductWarehouseInventory>>(_warehouseInventoryRepository.Table.Where(record => record.ProductId == productId).ToList());

		/// <summary>
		/// Unlike nopCommerce, only the product's or the matching combination's StockQuantity
		/// changes here: no warehouse inventory records, low-stock actions or back-in-stock
		/// notifications follow. Under ManageStockByAttributes with no matching combination,
		/// nothing changes and no history entry is written.
		/// </summary>
		public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml, string message)
		{
			if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
			{
				product.StockQuantity += quantityToChange;
				await _productRepository.UpdateAsync(product);
				await AddStockQuantityHistoryEntryAsync(product, quantityToChange, product.StockQuantity, product.WarehouseId, message, null);
			}
			else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes
				&& await FindProductAttributeCombinationAsync(product, attributesXml) is { } combination)
			{
				combination.StockQuantity += quantityToChange;
				await UpdateProductAttributeCombinationAsync(combination);
				await AddStockQuantityHistoryEntryAsync(product, quantityToChange, combination.StockQuantity, 0, message, combination.Id);
			}
		}

		/// <summary>
		/// The warehouseId argument is not stored on the entry, while nopCommerce records it.
		/// </summary>
		public Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId, string message, int? combinationId) =>
			_stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
			{
				ProductId = product.Id,
				CombinationId = combinationId,
				QuantityAdjustment = quantityAdjustment,
				StockQuantity = stockQuantity,
				Message = message,
				CreatedOnUtc = DateTime.UtcNow
			});

		/// <summary>
		/// A combination matches only when its set of "attribute id:value" pairs equals the
		/// request's set, so the order of attributes does not matter. For example, ID="3" with
		/// Value 7 and ID="5" with Value 2 gives {"3:7","5:2"}. Attributes XML that is empty or has
		/// no pairs gives null.
		/// </summary>
		public Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
		{
			var pairs = ParsePairs(attributesXml);
			return Task.FromResult(pairs.Count == 0 ? null : _combinationRepository.Table
				.Where(combination => combination.ProductId == product.Id).AsEnumerable()
				.FirstOrDefault(combination => ParsePairs(combination.AttributesXml).SetEquals(pairs)));
		}

		public Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml)
		{
			// The text after the colon of each pair is taken as a value id. Text that is not a
			// number becomes 0.
			var ids = ParsePairs(attributesXml).Select(pair => int.TryParse(pair.Split(':')[1], out var id) ? id : 0).ToList();
			return Task.FromResult<IList<ProductAttributeValue>>(_attributeValueRepository.Table.Where(value => ids.Contains(value.Id)).ToList());
		}

		public Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int combinationId) => _combinationRepository.GetByIdAsync(combinationId);

		public Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) => _combinationRepository.UpdateAsync(combination);

		#endregion
	}

	/// <summary>
	/// Back-in-stock subscriptions: queues an e-mail to each subscriber and removes the subscription
	/// </summary>
	public partial class BackInStockSubscriptionService : IBackInStockSubscriptionService
	{
		protected readonly IRepository<BackInStockSubscription> _subscriptionRepository;
		protected readonly IRepository<Customer> _customerRepository;
		protected readonly IRepository<QueuedEmail> _queuedEmailRepository;

		public BackInStockSubscriptionService(IRepository<BackInStockSubscription> subscriptionRepository,
			IRepository<Customer> customerRepository,
			IRepository<QueuedEmail> queuedEmailRepository)
		{
			_subscriptionRepository = subscriptionRepository;
			_customerRepository = customerRepository;
			_queuedEmailRepository = queuedEmailRepository;
		}

		/// <summary>
		/// Unlike nopCommerce, which sends through message templates, this writes a fixed English
		/// subject and body straight into QueuedEmail. A subscription whose customer is missing
		/// still queues a row with a null To.
		/// </summary>
		public async Task<int> SendNotificationsToSubscribersAsync(Product product)
		{
			var subscriptions = _subscriptionRepository.Table.Where(subscription => subscription.ProductId == product.Id).ToList();
			foreach (var subscription in subscriptions)
			{
				var customer = await _customerRepository.GetByIdAsync(subscription.CustomerId);
				await _queuedEmailRepository.InsertAsync(new QueuedEmail
				{
					To = customer?.Email,
					Subject = $"{product.Name} is back in stock",
					Body = $"{product.Name} is back in stock.",
					CreatedOnUtc = DateTime.UtcNow
				});
			}

			await _subscriptionRepository.DeleteAsync(subscription => subscription.ProductId == product.Id);
			return subscriptions.Count;
		}
	}
}
