/*
 * Talks to the Mintsoft REST API over a container-supplied HttpClient and returns each answer as a
 * MintsoftResponse instead of throwing. Every public call goes through SendAsync, which hands the
 * request to SendRawAsync and then parses the raw JSON body into the requested type. SendRawAsync
 * picks the API key: the configured one, or one got from the Auth endpoint with the username and
 * password and cached in a static dictionary shared by all instances. It sends each attempt with
 * its own timeout, retries only where repeating the request cannot create a duplicate, and masks
 * secrets in the recorded request and answer. The list helpers page through results, and for
 * despatched orders they first look up the status ID.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.Mintsoft.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Represents the Mintsoft REST API client
/// </summary>
public class MintsoftHttpClient
{
    #region Fields

    /// <summary>
    /// Static, so API keys got from a username and password are shared by all instances, and
    /// concurrent, so parallel requests can read and write it. The entry key is Hash(account key +
    /// "|" + password). Changing the URL, username, client or password therefore leads to a fresh
    /// Auth call instead of reusing an old key. Each value carries the expiry time set when it was
    /// stored.
    /// </summary>
    protected static readonly ConcurrentDictionary<string, (string Key, DateTime ExpiresOnUtc)> _apiKeys = new();
    /// <summary>
    /// Used only when serializing request bodies: null properties are left out of the JSON. Answers
    /// are parsed with Newtonsoft's default settings in SendAsync.
    /// </summary>
    protected static readonly JsonSerializerSettings _serializerSettings = new() { NullValueHandling = NullValueHandling.Ignore };
    /// <summary>
    /// Supplied through the constructor and reused for every attempt of every request made by this
    /// instance.
    /// </summary>
    protected readonly HttpClient _httpClient;

    #endregion

    #region Ctor

    public MintsoftHttpClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, written as 64 uppercase hex characters and cut to the first
    /// 32. Cache keys and account keys therefore have a fixed length and do not hold the password
    /// or API key as readable text.
    /// </summary>
    protected static string Hash(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..32];
    }

    /// <summary>
    /// Replaces each non-empty secret in three spellings: as written; as it appears inside a JSON
    /// string (JsonConvert.ToString quotes and escapes it, and [1..^1] strips the quotes); and
    /// URL-escaped. For example, a secret a"b is also masked as a\"b and as a%22b. Null and empty
    /// secrets are skipped because string.Replace throws on a null or empty old value. A null text
    /// stays null.
    /// </summary>
    protected static string Mask(string text, string[] secrets)
    {
        foreach (var secret in secrets.Where(secret => !string.IsNullOrEmpty(secret)))
            foreach (var form in new[] { secret, JsonConvert.ToString(secret)[1..^1], Uri.EscapeDataString(secret) })
                text = text?.Replace(form, "***");

        return text;
    }

    /// <summary>
    /// Builds a short error text from an answer body. For example, {"message":"Invalid SKU"} gives
    /// Invalid SKU, because the property name is matched ignoring case.
    /// </summary>
    protected static string GetMessage(string body)
    {
        try
        {
            // A body that is not JSON makes Parse throw a JsonReaderException, which is a
            // JsonException, so it falls through to the plain-text branch. A JSON array or an
            // object without Message falls through as well.
            if (JToken.Parse(body) is JObject json && json.GetValue("Message", StringComparison.OrdinalIgnoreCase) is JToken message)
                return message.ToString();
        }
        catch (JsonException)
        {
        }

        // A blank body gives "no details". Any other text is trimmed and cut to at most 500
        // characters, which keeps the error text bounded when the answer is a long page.
        return string.IsNullOrWhiteSpace(body) ? "no details" : body.Trim()[..Math.Min(body.Trim().Length, 500)];
    }

    protected static string ClientQuery(MintsoftSettings settings)
    {
        // The leading & means this must follow a query that already has a ?. A ClientId of 5 gives
        // &ClientId=5, and 0 or below adds nothing.
        return settings.ClientId > 0 ? $"&ClientId={settings.ClientId}" : string.Empty;
    }

    /// <summary>
    /// Sends a request (retrying after 429, 5xx or no answer) and returns the raw body as the data
    /// </summary>
    protected virtual async Task<MintsoftResponse<string>> SendRawAsync(MintsoftSettings settings, HttpMethod method, string path, object body, TimeSpan? timeout, bool authenticate = true)
    {
        // A null URL becomes empty and fails the check below, so no request is sent.
        var baseUrl = settings.ApiUrl?.Trim() ?? string.Empty;
        // The trailing slash matters for new Uri(base, path). With a base ending in /api, the path
        // Order replaces the api segment; with /api/ it is appended after it. A value that does
        // not parse as an absolute URI returns an error response without sending anything.
        if (!Uri.TryCreate(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/", UriKind.Absolute, out var baseUri))
            return new MintsoftResponse<string> { Error = $"The API URL '{baseUrl}' is not valid." };

        // Stays null when authenticate is false. That is how the Auth call itself goes out without
        // a key header and without recursing into this block.
        string apiKey = null;
        if (authenticate)
        {
            // A configured API key always takes precedence over the username and password.
            apiKey = settings.ApiKey?.Trim();
            if (string.IsNullOrEmpty(apiKey))
            {
                // The same expression is used after a 401 to drop this entry, so both places must
                // build the key identically.
                var account = Hash(GetAccountKey(settings) + "|" + settings.Password);
                // A cached key is used only before its expiry time.
                if (_apiKeys.TryGetValue(account, out var cached) && cached.ExpiresOnUtc > DateTime.UtcNow)
                    apiKey = cached.Key;
                else
                {
                    // Sends the username and password with authenticate false and the caller's
                    // timeout. Because SendAsync<string> parses the answer, the body must be a
                    // JSON string literal.
                    var auth = await SendAsync<string>(settings, HttpMethod.Post, "Auth", new { settings.Username, settings.Password }, timeout, false);
                    // A successful call with a blank key is turned into a failure too. The Auth
                    // response itself is returned, so the caller sees the Auth request and its
                    // error rather than the intended call.
                    if (!auth.IsSuccess || string.IsNullOrWhiteSpace(auth.Data))
                    {
                        auth.IsSuccess = false;
                        auth.Error ??= "Mintsoft returned no API key for the username and password.";
                        return auth;
                    }

                    apiKey = auth.Data;
                    // Stored with an expiry of now plus ApiKeyLifetime; a later 401 removes it
                    // before then.
                    _apiKeys[account] = (apiKey, DateTime.UtcNow.Add(MintsoftDefaults.ApiKeyLifetime));
                }
            }
        }

        var url = new Uri(baseUri, path);
        // Serialized once, so every retry sends the same JSON; a null body sends no content.
        var json = body == null ? null : JsonConvert.SerializeObject(body, _serializerSettings);
        // The key in use, the configured key and the password are masked in every text recorded
        // below. Mask ignores null entries.
        var secrets = new[] { apiKey, settings.ApiKey?.Trim(), settings.Password };
        // The timeout applies to each attempt separately, so a retried request can take several
        // times this long, plus the delays between attempts.
        var wait = timeout ?? TimeSpan.FromSeconds(MintsoftDefaults.RequestTimeoutSeconds);
        // Recorded once as the method, the URL, a line break and the JSON, with secrets masked. It
        // describes the request, not any one attempt.
        var response = new MintsoftResponse<string> { Request = Mask($"{method} {url}{Environment.NewLine}{json}", secrets) };

        for (var attempt = 1; ; attempt++)
        {
            // Reset on each attempt so that a Retry-After from an earlier answer is not reused.
            TimeSpan? retryAfter = null;
            try
            {
                // A new message and new content are built for each attempt, because HttpClient
                // refuses to send the same HttpRequestMessage twice.
                using var request = new HttpRequestMessage(method, url);
                // Added without validation, so the value is not parsed into product tokens and
                // cannot throw a format error.
                request.Headers.TryAddWithoutValidation("User-Agent", MintsoftDefaults.UserAgent);
                if (apiKey != null)
                    request.Headers.Add(MintsoftDefaults.ApiKeyHeader, apiKey);
                if (json != null)
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                // The token covers both sending and reading the body. When it fires, the call
                // throws OperationCanceledException, which is handled below as no answer.
                using var cancellation = new CancellationTokenSource(wait);
                using var answer = await _httpClient.SendAsync(request, cancellation.Token);
                var text = await answer.Content.ReadAsStringAsync(cancellation.Token);

                // Every field is overwritten on each attempt, so the returned response describes
                // only the last attempt.
                response.StatusCode = (int)answer.StatusCode;
                response.IsSuccess = answer.IsSuccessStatusCode;
                // Data keeps the unmasked body because SendAsync parses it; Response holds the
                // masked copy for logging.
                response.Data = text;
                response.Response = Mask(text, secrets);
                // Example error: HTTP 400 Bad Request: Invalid SKU, with the message taken from
                // the body by GetMessage and then masked.
                response.Error = response.IsSuccess ? null : $"HTTP {response.StatusCode} {answer.ReasonPhrase}: {Mask(GetMessage(text), secrets)}";
                // Retry-After can be a number of seconds or a date. A date is turned into the time
                // left, which can be negative and is clamped to zero before waiting. The value is
                // null when the header is absent.
                retryAfter = answer.Headers.RetryAfter?.Delta ?? answer.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
            {
                // Status code 0 marks an attempt with no answer at all; the retry rule below and
                // the result of FindOrderIdAsync read it that way.
                response.StatusCode = 0;
                response.IsSuccess = false;
                response.Data = response.Response = null;
                // A timeout names the wait: 30 seconds gives "did not answer within 30 seconds".
                // Other transport errors carry the exception message.
                response.Error = exception is OperationCanceledException
                    ? $"Mintsoft did not answer within {wait.TotalSeconds:0} seconds."
                    : "Mintsoft could not be reached: " + exception.Message;
            }

            //an order is not sent again after no answer or a server error: it may have been created
            var code = response.StatusCode;
            // The loop ends on success, after MaxAttemptsPerRequest attempts, or when the failure
            // is not one that is retried. A 429 is retried for any method; status 0 or 500 and
            // above is retried only for GET. For example, a GET answered 502 waits and tries
            // again, while a PUT answered 502, or any call answered 400, returns at once.
            if (response.IsSuccess || attempt >= MintsoftDefaults.MaxAttemptsPerRequest ||
                !(code == 429 || (method == HttpMethod.Get && (code == 0 || code >= 500))))
                break;

            // Without Retry-After, the wait grows by two seconds per attempt (2 s, 4 s, 6 s). The
            // wait is then clamped between zero and MaxRetryDelay.
            var delay = retryAfter ?? TimeSpan.FromSeconds(2 * attempt);
            await Task.Delay(delay < TimeSpan.Zero ? TimeSpan.Zero : delay > MintsoftDefaults.MaxRetryDelay ? MintsoftDefaults.MaxRetryDelay : delay);
        }

        //a key got from the username and password is requested again after it has been refused
        if (response.StatusCode == 401 && authenticate && string.IsNullOrWhiteSpace(settings.ApiKey))
            _apiKeys.TryRemove(Hash(GetAccountKey(settings) + "|" + settings.Password), out _);

        // Failures are returned, not thrown, so callers must check IsSuccess.
        return response;
    }

    /// <summary>
    /// Sends a request and reads the answer as the given type
    /// </summary>
    protected virtual async Task<MintsoftResponse<T>> SendAsync<T>(MintsoftSettings settings, HttpMethod method, string path, object body = null, TimeSpan? timeout = null, bool authenticate = true)
    {
        // The raw call does the authentication, sending and retries; this method only parses the
        // body.
        var raw = await SendRawAsync(settings, method, path, body, timeout, authenticate);
        var response = raw.As<T>();
        // A failed call is returned unparsed, with the error set by SendRawAsync.
        if (!response.IsSuccess)
            return response;

        try
        {
            // Parses the unmasked body into T with default settings. When T is string, the body
            // must be a JSON string literal, not bare text.
            response.Data = JsonConvert.DeserializeObject<T>(raw.Data);
        }
        catch (JsonException exception)
        {
            // A body that does not parse as T turns a successful HTTP call into a failure.
            response.IsSuccess = false;
            response.Error = "The Mintsoft answer could not be read: " + exception.Message;
        }

        return response;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a value indicating whether the settings hold the API URL and an API key, or a username and password
    /// </summary>
    public static bool HasCredentials(MintsoftSettings settings)
    {
        // True only with a non-blank URL and either a non-blank API key or both a non-blank
        // username and a non-empty password. A password made only of spaces counts, but a username
        // made only of spaces does not. Null settings give false without reading the other
        // properties.
        return !string.IsNullOrWhiteSpace(settings?.ApiUrl) && (!string.IsNullOrWhiteSpace(settings.ApiKey) ||
            (!string.IsNullOrWhiteSpace(settings.Username) && !string.IsNullOrEmpty(settings.Password)));
    }

    /// <summary>
    /// Gets a key identifying the account's data (API URL, API key or username, client); the password is not part of it
    /// </summary>
    public static string GetAccountKey(MintsoftSettings settings)
    {
        // When an API key is set, it identifies the account instead of the username, matching the
        // order in which SendRawAsync picks credentials.
        var user = string.IsNullOrWhiteSpace(settings.ApiKey) ? "user:" + settings.Username?.Trim() : "key:" + settings.ApiKey.Trim();

        // Trailing slashes are trimmed, so a base URL written with or without one yields the same
        // key. The joined text is hashed to 32 hex characters.
        return Hash($"{settings.ApiUrl?.Trim().TrimEnd('/')}|{user}|{settings.ClientId}");
    }

    /// <summary>
    /// GET calls like this one are retried after no answer or a server error. The optional timeout
    /// replaces the default for each attempt.
    /// </summary>
    public virtual Task<MintsoftResponse<List<MintsoftWarehouse>>> GetWarehousesAsync(MintsoftSettings settings, TimeSpan? timeout = null)
    {
        return SendAsync<List<MintsoftWarehouse>>(settings, HttpMethod.Get, "Warehouse", timeout: timeout);
    }

    public virtual Task<MintsoftResponse<List<MintsoftChannel>>> GetChannelsAsync(MintsoftSettings settings, TimeSpan? timeout = null)
    {
        return SendAsync<List<MintsoftChannel>>(settings, HttpMethod.Get, "Order/Channels", timeout: timeout);
    }

    public virtual Task<MintsoftResponse<List<MintsoftCourierService>>> GetCourierServicesAsync(MintsoftSettings settings, TimeSpan? timeout = null)
    {
        return SendAsync<List<MintsoftCourierService>>(settings, HttpMethod.Get, "Courier/Services", timeout: timeout);
    }

    public virtual Task<MintsoftResponse<List<MintsoftOrderStatus>>> GetOrderStatusesAsync(MintsoftSettings settings, TimeSpan? timeout = null)
    {
        return SendAsync<List<MintsoftOrderStatus>>(settings, HttpMethod.Get, "Order/Statuses", timeout: timeout);
    }

    public virtual Task<MintsoftResponse<List<MintsoftCountry>>> GetCountriesAsync(MintsoftSettings settings, TimeSpan? timeout = null)
    {
        return SendAsync<List<MintsoftCountry>>(settings, HttpMethod.Get, "RefData/Countries", timeout: timeout);
    }

    public virtual Task<MintsoftResponse<List<MintsoftClient>>> GetClientsAsync(MintsoftSettings settings, TimeSpan? timeout = null)
    {
        return SendAsync<List<MintsoftClient>>(settings, HttpMethod.Get, "Client", timeout: timeout);
    }

    /// <summary>
    /// Uses the default timeout, as do the order calls below.
    /// </summary>
    public virtual Task<MintsoftResponse<MintsoftAddress>> GetBillingAddressAsync(MintsoftSettings settings, int mintsoftOrderId)
    {
        return SendAsync<MintsoftAddress>(settings, HttpMethod.Get, $"Order/{mintsoftOrderId}/BillingAddress");
    }

    /// <summary>
    /// Creates an order; the data is Mintsoft's list (or object) of results
    /// </summary>
    public virtual Task<MintsoftResponse<JToken>> CreateOrderAsync(MintsoftSettings settings, MintsoftNewOrder request)
    {
        // Sent with PUT, so the retry rule in SendRawAsync repeats it only after a 429.
        return SendAsync<JToken>(settings, HttpMethod.Put, "Order", request);
    }

    public virtual Task<MintsoftResponse<MintsoftOrder>> GetOrderAsync(MintsoftSettings settings, int mintsoftOrderId)
    {
        return SendAsync<MintsoftOrder>(settings, HttpMethod.Get, $"Order/{mintsoftOrderId}");
    }

    public virtual Task<MintsoftResponse<MintsoftNewOrderResult>> CancelOrderAsync(MintsoftSettings settings, int mintsoftOrderId)
    {
        // Sent with POST, so, like the upload, it is repeated only after a 429.
        return SendAsync<MintsoftNewOrderResult>(settings, HttpMethod.Post, $"Order/{mintsoftOrderId}/Cancel");
    }

    /// <summary>
    /// Finds the Mintsoft order with the given order number; statusCode is 0 when no answer came
    /// </summary>
    public virtual async Task<(int? orderId, string error, int statusCode)> FindOrderIdAsync(MintsoftSettings settings, string orderNumber)
    {
        // The order number is URL-escaped (A&B 1 becomes A%26B%201), and the client filter follows
        // it.
        var response = await SendAsync<List<MintsoftOrder>>(settings, HttpMethod.Get, $"Order/Search?OrderNumber={Uri.EscapeDataString(orderNumber)}{ClientQuery(settings)}");
        // A 404 is reported as not found with no error text, so callers can tell it apart from a
        // failed request.
        if (response.StatusCode == 404)
            return (null, null, 404);

        if (!response.IsSuccess)
            return (null, response.Error, response.StatusCode);

        // The search can return near matches, so only trimmed, case-insensitive exact matches
        // count, and the lowest ID wins among several. For example, searching AB-100 with items 12
        // "ab-100" and 9 "AB-100 " gives 9. No match, or no data, gives a null ID with no error.
        var order = response.Data?.Where(item => string.Equals(item.OrderNumber?.Trim(), orderNumber.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.ID).FirstOrDefault();

        return (order?.ID, null, response.StatusCode);
    }

    /// <summary>
    /// Gets a page (1-based) of the orders despatched since the given date
    /// </summary>
    public virtual async Task<MintsoftResponse<List<MintsoftOrder>>> GetDespatchedOrdersAsync(MintsoftSettings settings, DateTime sinceUtc, int page)
    {
        // Each page costs two requests, because the despatched status ID is looked up by name
        // every time.
        var statuses = await GetOrderStatusesAsync(settings);
        var despatched = statuses.Data?.FirstOrDefault(status => string.Equals(status.Name?.Trim(), MintsoftDefaults.DespatchedStatusName, StringComparison.OrdinalIgnoreCase));
        if (despatched == null)
        {
            var failure = statuses.As<List<MintsoftOrder>>();
            failure.IsSuccess = false;
            // A failed lookup keeps its own error; a successful list that lacks the status gets
            // this text.
            failure.Error ??= $"Mintsoft has no order status named {MintsoftDefaults.DespatchedStatusName}.";
            return failure;
        }

        // The s format writes the date as yyyy-MM-ddTHH:mm:ss with no time zone. The page number
        // is passed through exactly as given.
        return await SendAsync<List<MintsoftOrder>>(settings, HttpMethod.Get,
            $"Order/List?OrderStatusId={despatched.ID}&SinceLastUpdated={sinceUtc:s}&PageNo={page}&Limit={MintsoftDefaults.OrderListPageSize}{ClientQuery(settings)}");
    }

    /// <summary>
    /// Gets the stock levels of the settings' stock warehouse (0 = every warehouse, one item per SKU and warehouse)
    /// </summary>
    public virtual async Task<MintsoftResponse<List<MintsoftStockLevel>>> GetStockLevelsAsync(MintsoftSettings settings)
    {
        // A StockWarehouseId of 0 or less sends no warehouse filter.
        var warehouse = settings.StockWarehouseId > 0 ? $"&WarehouseId={settings.StockWarehouseId}" : string.Empty;
        var items = new List<MintsoftStockLevel>();

        // Pages are requested from 1 upward until one comes back short or the cap is reached.
        for (var page = 1; ; page++)
        {
            var response = await SendAsync<List<MintsoftStockLevel>>(settings, HttpMethod.Get,
                $"Product/StockLevels?PageNo={page}&Limit={MintsoftDefaults.OrderListPageSize}{warehouse}");
            // Any failed page returns that failure and drops the pages already read.
            if (!response.IsSuccess)
                return response;

            items.AddRange(response.Data ?? new List<MintsoftStockLevel>());
            // Stops on a page with fewer than OrderListPageSize items, or at MaxOrderListPages.
            // With a page size of 100, pages of 100, 100 and 37 items take three requests and give
            // 237 items. A full last page costs one more request that returns nothing. Pages
            // beyond the cap are not requested.
            if ((response.Data?.Count ?? 0) < MintsoftDefaults.OrderListPageSize || page >= MintsoftDefaults.MaxOrderListPages)
            {
                // The last page's response is returned with its data replaced by all the items
                // gathered.
                response.Data = items;
                return response;
            }
        }
    }

    #endregion
}
