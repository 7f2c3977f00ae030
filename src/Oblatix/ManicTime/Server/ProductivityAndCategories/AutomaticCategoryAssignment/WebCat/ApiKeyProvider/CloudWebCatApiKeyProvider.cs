using System.Reactive.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// Caches the key from global app settings and rereads it only after a settings change has been
/// signalled.
/// </summary>
public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;
    private readonly object _syncRoot = new();

    /// <summary>
    /// Starts true so the first call always reads settings; set again by every settings change.
    /// </summary>
    private bool            _refreshApiKey = true;
    private string?         _apiKey;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger      = logger;

        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string?> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            // The read and the flag reset share the lock, so a change signalled during a read is
            // not lost.
            if (_refreshApiKey)
            {
                var oldApiKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");

                // Note: Should not expose the actual API key
                if (_apiKey != oldApiKey)
                    _logger.LogInformation(_apiKey == string.Empty ? "WebCat API key is not set" : "WebCat API key has been set");

                // Later calls return the cached value without touching settings until the next
                // change.
                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    /// <summary>
    /// Only marks the key stale; the reread happens on the next GetApiKeyAsync call.
    /// </summary>
    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot _)
    {
        lock (_syncRoot)
            _refreshApiKey = true;
    }
}
