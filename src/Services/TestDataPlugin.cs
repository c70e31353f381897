using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

/// <summary>
/// Licence client: asks the maker's licence server (host setting "LicenseServer:BaseAddress") whether the
/// configured serial number may run the plugin. Every refusal or failure counts as an expired licence.
/// </summary>
public class TestDataPlugin
{
    #region Fields

    protected readonly IConfiguration _configuration;
    protected readonly IHttpClientFactory _httpClientFactory;
    protected readonly ISettingService _settingService;
    private (LicenseStatus Status, string TrialEnd, string Message)? _answer;

    #endregion

    #region Ctor

    public TestDataPlugin(IConfiguration configuration, IHttpClientFactory httpClientFactory, ISettingService settingService)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Asks the licence server once per scope
    /// </summary>
    /// <returns>Licence status, trial end reported by the server and the message for a refused licence</returns>
    protected virtual async Task<(LicenseStatus Status, string TrialEnd, string Message)> CheckAsync()
    {
        if (_answer.HasValue)
            return _answer.Value;

        var settings = await _settingService.LoadSettingAsync<CdonMarketplaceSettings>();
        var hasSerialNumber = !string.IsNullOrWhiteSpace(settings.SerialNumber);
        string reason;
        try
        {
            var baseAddress = _configuration["LicenseServer:BaseAddress"];
            if (string.IsNullOrWhiteSpace(baseAddress))
                throw new InvalidOperationException("no licence server address is configured");

            var request = JsonConvert.SerializeObject(new { serialNumber = settings.SerialNumber?.Trim(), storeUrl = settings.StoreUrl?.Trim(), plugin = CdonDefaults.SystemName });
            using var response = await _httpClientFactory.CreateClient(nameof(TestDataPlugin))
                .PostAsync(baseAddress.TrimEnd('/') + "/license/check", new StringContent(request, Encoding.UTF8, "application/json"));
            var body = await response.Content.ReadAsStringAsync();
            var json = string.IsNullOrWhiteSpace(body) ? null : JToken.Parse(body) as JObject;

            if (response.IsSuccessStatusCode && json?.Value<bool?>("valid") == true)
            {
                var status = string.Equals(json.Value<string>("status"), nameof(LicenseStatus.Trial), StringComparison.InvariantCultureIgnoreCase)
                    ? LicenseStatus.Trial
                    : LicenseStatus.Active;
                _answer = (status, json.Value<string>("trialEnd"), null);

                return _answer.Value;
            }

            reason = json?.Value<string>("message") ?? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
        }
        catch (Exception exception)
        {
            reason = exception.Message;
        }

        _answer = hasSerialNumber
            ? (LicenseStatus.Expired, null, $"The licence of the CDON plugin is not valid ({reason}). The plugin does not sync with CDON.")
            : (LicenseStatus.TrialExpired, null, $"The trial period of the CDON plugin has ended ({reason}). Enter a serial number on the plugin configuration page.");

        return _answer.Value;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the licence status
    /// </summary>
    public virtual async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        return (await CheckAsync()).Status;
    }

    /// <summary>
    /// Gets the message about a refused licence
    /// </summary>
    /// <returns>Message; null when the licence is valid</returns>
    public virtual async Task<string> GetMessageAboutLicenceAsync()
    {
        return (await CheckAsync()).Message;
    }

    /// <summary>
    /// Gets the end of the trial period as the licence server reports it
    /// </summary>
    /// <returns>Trial end; null when none is reported</returns>
    public virtual async Task<string> GetTrialPeriodEndAsync()
    {
        return (await CheckAsync()).TrialEnd;
    }

    #endregion
}
