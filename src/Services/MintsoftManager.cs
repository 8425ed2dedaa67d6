/*
 * Shared services and helpers of a partial class that connects nopCommerce stores to a remote
 * order-fulfilment API. It picks the stores whose settings are enabled and hold credentials, and
 * caches reference lists fetched through MintsoftHttpClient per data kind and per account. It also
 * supplies static helpers that normalise status names, map shipping methods to courier services,
 * and format addresses, text and amounts for export. Each reference-data getter goes through one
 * cache helper. The connection test clears that cache first so it reaches the API. Notes, debug
 * messages and log records go to the order service, ZENDATRALogger and MintsoftLogService.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.Mintsoft.Api;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using MelveVo.Plugin.Misc.Mintsoft.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Mintsoft.Services
{
    /// <summary>
    /// Provides business logic (order export, reference data caching)
    /// </summary>
    public partial class MintsoftManager
    {
        #region Ctor

        /// <summary>
        /// Only stores the injected services. The other parts of this partial class reach them
        /// through the protected fields below.
        /// </summary>
        public MintsoftManager(ZENDATRALogger zendatraLogger,
            IAddressService addressService,
            IBackInStockSubscriptionService backInStockSubscriptionService,
            ICountryService countryService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            IHtmlFormatter htmlFormatter,
            ILocalizationService localizationService,
            ILogger logger,
            IOrderProcessingService orderProcessingService,
            IOrderService orderService,
            IPaymentPluginManager paymentPluginManager,
            IProductAttributeParser productAttributeParser,
            IProductAttributeService productAttributeService,
            IProductService productService,
            IRepository<Order> orderRepository,
            IRepository<OrderItem> orderItemRepository,
            IRepository<Product> productRepository,
            IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
            IRepository<StoreMapping> storeMappingRepository,
            ISettingService settingService,
            IShipmentService shipmentService,
            IStateProvinceService stateProvinceService,
            IStaticCacheManager staticCacheManager,
            IStoreService storeService,
            MintsoftHttpClient mintsoftHttpClient,
            MintsoftLogService logService,
            MintsoftOrderSyncService orderSyncService,
            TestDataPlugin vsn)
        {
            _zendatraLogger = zendatraLogger;
            _addressService = addressService;
            _backInStockSubscriptionService = backInStockSubscriptionService;
            _countryService = countryService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _htmlFormatter = htmlFormatter;
            _localizationService = localizationService;
            _logger = logger;
            _orderProcessingService = orderProcessingService;
            _orderService = orderService;
            _paymentPluginManager = paymentPluginManager;
            _productAttributeParser = productAttributeParser;
            _productAttributeService = productAttributeService;
            _productService = productService;
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _productRepository = productRepository;
            _productAttributeCombinationRepository = productAttributeCombinationRepository;
            _storeMappingRepository = storeMappingRepository;
            _settingService = settingService;
            _shipmentService = shipmentService;
            _stateProvinceService = stateProvinceService;
            _staticCacheManager = staticCacheManager;
            _storeService = storeService;
            _mintsoftHttpClient = mintsoftHttpClient;
            _logService = logService;
            _orderSyncService = orderSyncService;
            _vsn = vsn;
        }

        #endregion

        #region Fields

        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly IAddressService _addressService;
        protected readonly IBackInStockSubscriptionService _backInStockSubscriptionService;
        protected readonly ICountryService _countryService;
        protected readonly ICustomerService _customerService;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly IHtmlFormatter _htmlFormatter;
        protected readonly ILocalizationService _localizationService;
        protected readonly ILogger _logger;
        protected readonly IOrderProcessingService _orderProcessingService;
        protected readonly IOrderService _orderService;
        protected readonly IPaymentPluginManager _paymentPluginManager;
        protected readonly IProductAttributeParser _productAttributeParser;
        protected readonly IProductAttributeService _productAttributeService;
        protected readonly IProductService _productService;
        protected readonly IRepository<Order> _orderRepository;
        protected readonly IRepository<OrderItem> _orderItemRepository;
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
        protected readonly IRepository<StoreMapping> _storeMappingRepository;
        protected readonly ISettingService _settingService;
        protected readonly IShipmentService _shipmentService;
        protected readonly IStateProvinceService _stateProvinceService;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly IStoreService _storeService;
        protected readonly MintsoftHttpClient _mintsoftHttpClient;
        protected readonly MintsoftLogService _logService;
        protected readonly MintsoftOrderSyncService _orderSyncService;
        /// <summary>
        /// In the code shown here, _vsn is used only by CheckLicenseAsync, to read the license
        /// status and its message.
        /// </summary>
        protected readonly TestDataPlugin _vsn;

        #endregion

        #region Utilities

        protected async Task LogMessageAsync(MintsoftSettings settings, string message)
        {
            // Debug output is opt-in per settings instance, so when showDebugInfo is off nothing
            // reaches ZENDATRALogger.
            if (!settings.showDebugInfo) return;
            await _zendatraLogger.LogMessageAsync(message);
        }

        protected async Task AddOrderNoteAsync(int orderId, string note)
        {
            // The fixed prefix marks the note as coming from this integration, and
            // DisplayToCustomer false keeps it admin-only. The timestamp is taken in UTC at insert
            // time.
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = orderId,
                Note = "Mintsoft: " + note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        protected async Task<string> CheckLicenseAsync()
        {
            try
            {
                // A null result means the license allows work to continue. Only Expired and
                // TrialExpired produce the licence message.
                var licenseStatus = await _vsn.GetLicenseStatusAsync();
                if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
                {
                    var errorMessage = await _vsn.GetMessageAboutLicenceAsync();
                    return errorMessage;
                }
                return null;
            }
            catch (Exception ex)
            {
                // A failure while checking is turned into a non-null message rather than thrown,
                // so it reads the same as an expired license.
                return ex.Message;
            }
        }



        /// <summary>
        /// Gets the enabled, configured stores to act on (yields the optional store scope).
        /// </summary>
        protected async Task<IList<(Store Store, MintsoftSettings Settings)>> GetEnabledStoresAsync(int? storeId = null, Func<MintsoftSettings, bool> predicate = null)
        {
            var stores = new List<(Store, MintsoftSettings)>();
            foreach (var store in await _storeService.GetAllStoresAsync())
            {
                // A null, zero or negative storeId means no filter, so every store is considered.
                // For example, storeId 3 keeps only the store with Id 3.
                if (storeId.HasValue && storeId.Value > 0 && store.Id != storeId.Value)
                    continue;

                // Settings are loaded per store, so each store can have its own account,
                // credentials and Enabled flag.
                var settings = await _settingService.LoadSettingAsync<MintsoftSettings>(store.Id);
                if (!settings.Enabled || !MintsoftHttpClient.HasCredentials(settings))
                    continue;

                // The optional predicate lets a caller narrow the list further, for example to
                // stores with one feature turned on, after the enabled and credentials checks have
                // passed.
                if (predicate != null && !predicate(settings))
                    continue;

                stores.Add((store, settings));
            }

            return stores;
        }

        /// <summary>
        /// Returns cached reference data, loading it once and refreshing on a timer.
        /// </summary>
        protected async Task<(IList<T> Items, string Error)> GetReferenceDataAsync<T>(MintsoftSettings settings, string kind, Func<Task<MintsoftResponse<List<T>>>> load, bool cacheEmptyOnError = false)
        {
            // The key combines the data kind with the account key, so two stores sharing one
            // account share cached lists, while different accounts never see each other's data.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(MintsoftDefaults.ReferenceDataCacheKey, kind, MintsoftHttpClient.GetAccountKey(settings));
            cacheKey.CacheTime = MintsoftDefaults.ReferenceDataCacheTime;

            // A null cached value counts as a miss. An empty list that was stored earlier counts
            // as a hit and is returned without calling the API.
            var cached = await _staticCacheManager.GetAsync<List<T>>(cacheKey, default(List<T>));
            if (cached != null)
                return (cached, null);

            var response = await load();
            if (!response.IsSuccess)
            {
                // With cacheEmptyOnError, a failed load stores an empty list. Calls within the
                // cache time then return that empty list with a null error instead of calling the
                // API again.
                if (cacheEmptyOnError)
                    await _staticCacheManager.SetAsync(cacheKey, new List<T>());
                return (new List<T>(), response.Error);
            }

            // A successful response with no data is cached as an empty list, so it is not reloaded
            // until the cache entry expires.
            var items = response.Data ?? new List<T>();
            await _staticCacheManager.SetAsync(cacheKey, items);

            return (items, null);
        }

        protected static string NormalizeStatus(string status)
        {
            // Keeps only letters and digits, then upper-cases. For example, "Awaiting Picking" and
            // "awaiting-picking" both become "AWAITINGPICKING", and null becomes "".
            return new string((status ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        protected static string GetStatusName(IList<MintsoftOrderStatus> statuses, int statusId)
        {
            // Prefers the status Name, then ExternalName, both trimmed. With no match, it falls
            // back to the numeric id as text, or to "" when the id is zero or negative.
            var status = statuses?.FirstOrDefault(item => item.ID == statusId);
            if (!string.IsNullOrWhiteSpace(status?.Name))
                return status.Name.Trim();

            if (!string.IsNullOrWhiteSpace(status?.ExternalName))
                return status.ExternalName.Trim();

            return statusId > 0 ? statusId.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        protected static bool IsCancelledStatus(string statusName)
        {
            var normalized = NormalizeStatus(statusName);
            // Accepts the configured cancelled name and also the one-L spelling. After
            // normalising, "Cancelled", "canceled" and "CANCELED" all match.
            return normalized == NormalizeStatus(MintsoftDefaults.CancelledStatusName) || normalized == "CANCELED";
        }

        protected static bool IsDespatched(MintsoftOrder order, string statusName)
        {
            if (NormalizeStatus(statusName) == NormalizeStatus(MintsoftDefaults.DespatchedStatusName))
                return true;

            // A non-despatched status name still counts as despatched when the order has both a
            // despatch date and a non-blank tracking number.
            return order.DespatchDate.HasValue && !string.IsNullOrWhiteSpace(order.TrackingNumber);
        }

        protected static bool IsCancellableStatus(MintsoftSettings settings, int statusId, string statusName)
        {
            // A blank setting falls back to the default list, so the check always has tokens to
            // compare against.
            var configured = string.IsNullOrWhiteSpace(settings.CancellableOrderStatuses)
                ? MintsoftDefaults.DefaultCancellableOrderStatuses
                : settings.CancellableOrderStatuses;

            var normalized = NormalizeStatus(statusName);
            // Each token may be either a numeric status id or a status name. For example, with "1,
            // 2, On Hold", status id 2 matches by number and the name "on-hold" matches "ONHOLD"
            // by name.
            foreach (var token in configured.Split(MintsoftDefaults.ListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tokenId) && tokenId == statusId)
                    return true;

                // An empty normalized status name never matches by name, so a status without a
                // usable name can only match by its id.
                if (NormalizeStatus(token) == normalized && !string.IsNullOrEmpty(normalized))
                    return true;
            }

            return false;
        }

        protected static (string CourierCode, int? CourierId) ResolveCourierService(MintsoftSettings settings, Order order)
        {
            // Each setting line has the form "match=courier", split at the first '='. Lines with
            // no '=', a leading '=', or an empty side are dropped. For example, "Next Day=12"
            // gives match "Next Day" and courier "12".
            var mappings = (settings.CourierServiceMapping ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line =>
                {
                    var separatorIndex = line.IndexOf('=');
                    return separatorIndex > 0
                        ? (Match: line.Substring(0, separatorIndex).Trim(), Courier: line.Substring(separatorIndex + 1).Trim())
                        : (Match: null, Courier: null);
                })
                .Where(line => !string.IsNullOrEmpty(line.Match) && !string.IsNullOrEmpty(line.Courier))
                .ToList();

            // Lookup order is shipping method name, then the rate computation method system name,
            // then the default courier service, all matched case-insensitively. On no match,
            // FirstOrDefault returns a tuple with a null Courier, which moves the lookup to the
            // next fallback.
            var courierValue = mappings.FirstOrDefault(line => line.Match.Equals(order.ShippingMethod?.Trim(), StringComparison.InvariantCultureIgnoreCase)).Courier
                ?? mappings.FirstOrDefault(line => line.Match.Equals(order.ShippingRateComputationMethodSystemName?.Trim(), StringComparison.InvariantCultureIgnoreCase)).Courier
                ?? settings.DefaultCourierService?.Trim();

            if (string.IsNullOrEmpty(courierValue))
                return (null, null);

            // A positive integer is treated as a courier id, so "12" gives (null, 12). Any other
            // text is treated as a courier code, so "DPD" gives ("DPD", null). "0" and negative
            // numbers also go through as codes.
            return int.TryParse(courierValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var courierId) && courierId > 0
                ? (null, courierId)
                : (courierValue, null);
        }

        protected async Task<string> GetCountyAsync(Address address, Country country)
        {
            // The state is looked up only for a positive id. Without one, the free-text County of
            // the address is used as is.
            var state = address.StateProvinceId.HasValue && address.StateProvinceId.Value > 0
                ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value)
                : null;

            if (state == null)
                return address.County;

            // US, CA and AU addresses use the state abbreviation when one exists, for example "CA"
            // for California. Other countries, or states without an abbreviation, use the full
            // state name.
            return !string.IsNullOrEmpty(state.Abbreviation) &&
                (country?.TwoLetterIsoCode == "US" || country?.TwoLetterIsoCode == "CA" || country?.TwoLetterIsoCode == "AU")
                ? state.Abbreviation
                : state.Name;
        }

        protected string ToPlainText(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return string.Empty;

            // The line-break tags become newlines before conversion so that separate lines survive
            // and can then be joined with single spaces.
            var text = html.Replace("<br>", "\n").Replace("<br />", "\n");
            var plain = _htmlFormatter.ConvertHtmlToPlainText(text, true, false);
            return string.Join(" ", plain.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        /// <summary>
        /// Normalises the NewOrder response, which Mintsoft returns as either a JSON
        /// array or a single object depending on the call.
        /// </summary>
        protected static IList<MintsoftNewOrderResult> ParseNewOrderResults(JToken token)
        {
            try
            {
                // A null token, a plain value, or a token that fails to deserialize produces an
                // empty list, never an exception.
                return token is JArray array
                    ? array.ToObject<List<MintsoftNewOrderResult>>() ?? new List<MintsoftNewOrderResult>()
                    : token is JObject single
                        ? new List<MintsoftNewOrderResult> { single.ToObject<MintsoftNewOrderResult>() }
                        : new List<MintsoftNewOrderResult>();
            }
            catch
            {
                return new List<MintsoftNewOrderResult>();
            }
        }
        #endregion

        #region Settings

        public virtual async Task<MintsoftSettings> LoadSettingsAsync(int storeId)
        {
            // The settings for the given store scope are returned as the setting service resolves
            // them.
            return await _settingService.LoadSettingAsync<MintsoftSettings>(storeId);
        }
        #endregion
        #region Reference data

        public virtual async Task<(IList<MintsoftWarehouse> Items, string Error)> GetWarehousesAsync(MintsoftSettings settings, TimeSpan? timeout = null)
        {
            // Each getter returns cached items when present. On an API failure it returns an empty
            // list together with the error text, and the timeout is passed through to the HTTP
            // call.
            return await GetReferenceDataAsync(settings, MintsoftDefaults.WarehousesResourceName, () => _mintsoftHttpClient.GetWarehousesAsync(settings, timeout));
        }

        public virtual async Task<(IList<MintsoftChannel> Items, string Error)> GetChannelsAsync(MintsoftSettings settings, TimeSpan? timeout = null)
        {
            return await GetReferenceDataAsync(settings, MintsoftDefaults.ChannelsResourceName, () => _mintsoftHttpClient.GetChannelsAsync(settings, timeout));
        }

        public virtual async Task<(IList<MintsoftCourierService> Items, string Error)> GetCourierServicesAsync(MintsoftSettings settings, TimeSpan? timeout = null)
        {
            return await GetReferenceDataAsync(settings, MintsoftDefaults.CourierServicesResourceName, () => _mintsoftHttpClient.GetCourierServicesAsync(settings, timeout));
        }

        public virtual async Task<(IList<MintsoftOrderStatus> Items, string Error)> GetOrderStatusesAsync(MintsoftSettings settings, TimeSpan? timeout = null)
        {
            return await GetReferenceDataAsync(settings, MintsoftDefaults.OrderStatusesResourceName, () => _mintsoftHttpClient.GetOrderStatusesAsync(settings, timeout));
        }

        public virtual async Task<(IList<MintsoftCountry> Items, string Error)> GetCountriesAsync(MintsoftSettings settings, TimeSpan? timeout = null)
        {
            return await GetReferenceDataAsync(settings, MintsoftDefaults.CountriesResourceName, () => _mintsoftHttpClient.GetCountriesAsync(settings, timeout));
        }

        public virtual async Task<(IList<MintsoftClient> Items, string Error)> GetClientsAsync(MintsoftSettings settings, TimeSpan? timeout = null)
        {
            // Clients alone cache an empty list on failure, so an account that cannot list clients
            // is not asked again until the cache entry expires, and later calls within that time
            // report no error.
            return await GetReferenceDataAsync(settings, MintsoftDefaults.ClientsResourceName, () => _mintsoftHttpClient.GetClientsAsync(settings, timeout), cacheEmptyOnError: true);
        }

        public virtual async Task ClearReferenceDataCacheAsync()
        {
            // Removes cached reference data for every data kind and every account, not just the
            // account being tested.
            await _staticCacheManager.RemoveByPrefixAsync(MintsoftDefaults.ReferenceDataCacheKeyPrefix);
        }

        public virtual async Task<(int Count, string Error)> TestConnectionAsync(MintsoftSettings settings, int storeId)
        {
            if (!MintsoftHttpClient.HasCredentials(settings))
                return (0, "Enter the account URL and API key first.");

            // The cache is cleared first so the warehouse call below actually hits the API with
            // the current credentials instead of returning an earlier cached list.
            await ClearReferenceDataCacheAsync();

            var warehouses = await GetWarehousesAsync(settings);
            if (!string.IsNullOrEmpty(warehouses.Error))
            {
                await _logService.LogAsync(settings, storeId, MintsoftLogType.Connection, MintsoftLogLevel.Error,
                    "Connection test failed: " + warehouses.Error);
                return (0, warehouses.Error);
            }

            await _logService.LogAsync(settings, storeId, MintsoftLogType.Connection, MintsoftLogLevel.Information,
                $"Connection test succeeded - {warehouses.Items.Count} warehouses.");

            // The warehouse count doubles as the success result. A working account with no
            // warehouses returns 0 with a null error.
            return (warehouses.Items.Count, null);
        }

        /// <summary>
        /// Removes log records older than the configured retention window.
        /// </summary>
        public virtual async Task DeleteOldLogRecordsAsync()
        {
            // Settings are loaded without a store id, so one retention value is applied across all
            // stores' log records.
            var settings = await _settingService.LoadSettingAsync<MintsoftSettings>();
            // Zero or a negative number of days turns cleanup off.
            if (settings.LogRetentionDays <= 0)
                return;

            // For example, with 30 days, every record older than the current UTC time minus 30
            // days is deleted.
            await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
        }

        #endregion

        #region Shared helpers

        protected static decimal RoundAmount(decimal value)
        {
            // Rounds to two decimals with midpoints away from zero. For example, 2.345 becomes
            // 2.35 and -2.345 becomes -2.35, where banker's rounding would give 2.34 and -2.34.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        #endregion
    }
}
