using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Mintsoft;

/// <summary>
/// Provides the plugin licence: the trial period that starts with the first installation, and the serial number
/// that counts once the licence server confirms it for the store URL
/// </summary>
public class TestDataPlugin
{
    #region Fields

    private static readonly ConcurrentDictionary<string, string> _serialNumberRefusals = new();

    protected readonly HttpClient _httpClient;
    protected readonly IConfiguration _configuration;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ISettingService _settingService;
    protected readonly IStoreContext _storeContext;
    protected readonly IStoreService _storeService;
    protected readonly List<string> _errors = new();
    protected string _debug = string.Empty;
    protected DateTime? _trialPeriodEndUtc;
    protected string _serialNumberRefusal = string.Empty;

    #endregion

    #region Ctor

    public TestDataPlugin(HttpClient httpClient,
        IConfiguration configuration,
        IGenericAttributeService genericAttributeService,
        ISettingService settingService,
        IStoreContext storeContext,
        IStoreService storeService)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _genericAttributeService = genericAttributeService;
        _settingService = settingService;
        _storeContext = storeContext;
        _storeService = storeService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Asks the licence server; the answer, or the failure, is kept for HasErrors, GetErrors and GetDebug
    /// </summary>
    /// <returns>True when the server confirms the request</returns>
    protected async Task<bool> AskLicenceServerAsync(string path, string serialNumber)
    {
        _errors.Clear();
        var serverUrl = _configuration["Mintsoft:LicenceServerUrl"];
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            _debug = "No licence server is configured.";
            _errors.Add(_debug);
            return false;
        }

        var body = JsonConvert.SerializeObject(new { serialNumber, storeUrl = await GetStoreUrlAsync(), product = MintsoftDefaults.SystemName });
        var url = serverUrl.TrimEnd('/') + "/" + path;
        try
        {
            using var response = await _httpClient.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            var content = await response.Content.ReadAsStringAsync();
            _debug = $"POST {url} {body}{Environment.NewLine}{(int)response.StatusCode} {content}";

            var answer = content.TrimStart().StartsWith('{') ? JObject.Parse(content) : new JObject();
            if (response.IsSuccessStatusCode && answer.Value<bool?>("success") == true)
                return true;

            _errors.Add("The licence server refused the request: " + (answer.Value<string>("message") ?? $"HTTP {(int)response.StatusCode}"));
        }
        catch (Exception exception)
        {
            _debug = $"POST {url} {body}{Environment.NewLine}{exception}";
            _errors.Add("The licence server could not be reached: " + exception.Message);
        }

        return false;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the start of the trial period, recording it when the plugin is installed for the first time
    /// </summary>
    public async Task<DateTime> GetTrialStartAsync()
    {
        var store = (await _storeService.GetAllStoresAsync()).OrderBy(item => item.Id).First();
        if (DateTime.TryParse(await _genericAttributeService.GetAttributeAsync<string>(store, MintsoftDefaults.StoreTrialStartAttribute),
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var startUtc))
            return startUtc;

        startUtc = DateTime.UtcNow;
        await _genericAttributeService.SaveAttributeAsync(store, MintsoftDefaults.StoreTrialStartAttribute,
            startUtc.ToString("O", CultureInfo.InvariantCulture));

        return startUtc;
    }

    /// <summary>
    /// Gets the licence status
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var serialNumber = (await _settingService.LoadSettingAsync<MintsoftSettings>()).SerialNumber;
        if (!string.IsNullOrEmpty(serialNumber))
        {
            if (!_serialNumberRefusals.TryGetValue($"{serialNumber}|{await GetStoreUrlAsync()}", out _serialNumberRefusal))
                _serialNumberRefusal = await RefreshRegisterAsync() ? string.Empty : string.Join(" ", _errors);

            if (string.IsNullOrEmpty(_serialNumberRefusal))
                return LicenseStatus.Licensed;
        }

        _trialPeriodEndUtc = (await GetTrialStartAsync()).Add(MintsoftDefaults.TrialPeriod);

        return DateTime.UtcNow < _trialPeriodEndUtc ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
    }

    /// <summary>
    /// Gets the message about the licence (an expired trial stops the synchronization); empty when all is well
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var message = await GetLicenseStatusAsync() switch
        {
            LicenseStatus.TrialExpired => $"The trial period of the {MintsoftDefaults.SystemName} plugin ended on {GetTrialPeriodEnd()}. " +
                "Enter a serial number on the plugin configuration page to continue the synchronization.",
            LicenseStatus.Expired => $"The licence of the {MintsoftDefaults.SystemName} plugin has expired.",
            _ => string.Empty
        };

        return string.IsNullOrEmpty(_serialNumberRefusal) ? message : $"{message} The serial number is not confirmed. {_serialNumberRefusal}".Trim();
    }

    /// <summary>
    /// Registers the saved serial number for the store URL with the licence server
    /// </summary>
    /// <returns>True when the server confirms the serial number</returns>
    public async Task<bool> RefreshRegisterAsync()
    {
        var serialNumber = (await _settingService.LoadSettingAsync<MintsoftSettings>()).SerialNumber;
        if (string.IsNullOrEmpty(serialNumber))
            return false;

        var confirmed = await AskLicenceServerAsync("register", serialNumber);
        _serialNumberRefusals[$"{serialNumber}|{await GetStoreUrlAsync()}"] = confirmed ? string.Empty : string.Join(" ", _errors);

        return confirmed;
    }

    /// <summary>
    /// Asks the licence server to renew the trial period
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        var serialNumber = (await _settingService.LoadSettingAsync<MintsoftSettings>()).SerialNumber;
        if (!await AskLicenceServerAsync("trial", serialNumber ?? string.Empty))
            return false;

        var store = (await _storeService.GetAllStoresAsync()).OrderBy(item => item.Id).First();
        await _genericAttributeService.SaveAttributeAsync(store, MintsoftDefaults.StoreTrialStartAttribute,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

        return true;
    }

    /// <summary>
    /// Gets the URL of the current store
    /// </summary>
    public async Task<string> GetStoreUrlAsync()
    {
        return (await _storeContext.GetCurrentStoreAsync()).Url;
    }

    /// <summary>
    /// Gets the end of the trial period (known after the licence status is read)
    /// </summary>
    public string GetTrialPeriodEnd()
    {
        return _trialPeriodEndUtc?.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Gets the request and answer of the last licence server call
    /// </summary>
    public string GetDebug() => _debug;

    /// <summary>
    /// Gets a value indicating whether the last licence server call failed
    /// </summary>
    public bool HasErrors() => _errors.Any();

    /// <summary>
    /// Gets the errors of the last licence server call
    /// </summary>
    public IList<string> GetErrors() => _errors;

    #endregion
}
