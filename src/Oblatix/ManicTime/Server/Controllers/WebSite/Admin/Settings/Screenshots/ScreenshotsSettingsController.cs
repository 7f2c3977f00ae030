/*
 * Lets an authorized admin read and change the global screenshot settings through a GET and a POST
 * on one route. Both actions first assert the EditScreenshotsSettings operation on the current
 * token. Reads come from a settings snapshot, and writes go through a global-scope updater that
 * must be committed. When the authentication type is OpenIdConnect, the read returns only the
 * enabled flag and the write changes nothing.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    [Route("ui-api/screenshotsSettings")]
    [Authorize]
    public class ScreenshotsSettingsController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        /// <summary>
        /// Used only by the save action to read the authentication type; the read action takes its
        /// own snapshot from the global settings instead.
        /// </summary>
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;

        public ScreenshotsSettingsController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
        }

        [Route("")]
        [HttpGet]
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
            var screenshotsSettings = settingsSnapshot.GetScreenshotsSettings();

            var authenticationType = settingsSnapshot.AuthenticationType();
            // Outside OpenIdConnect all three fields are sent; under it Dir and KeepDays keep
            // their defaults (null), so the client sees only the enabled flag.
            return (authenticationType != "OpenIdConnect"
                ? new ScreenshotsSettingsViewModel() { Enabled = screenshotsSettings.Enabled, KeepDays = screenshotsSettings.KeepDays, Dir = screenshotsSettings.Dir }
                : new ScreenshotsSettingsViewModel() { Enabled = screenshotsSettings.Enabled }
            );
        }

        [Route("")]
        [HttpPost]
        public async Task SaveScreenshotsSettings(
            bool screenshotsEnabled,
            string path,
            bool isPathDefault,
            int? daysLimitValue)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
            if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                // Enabling replaces the whole screenshot settings object: a default path is stored
                // as a null dir, free is cleared and monitors are always included, so earlier
                // values for those are overwritten. For example, isPathDefault true with path
                // D:\shots still stores dir null.
                if (screenshotsEnabled)
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    updater.SetScreenshotsSettings(
                        new ScreenshotsSettings(
                            enabled: true,
                            dir: isPathDefault ? null : path,
                            free: null,
                            keepDays: daysLimitValue,
                            includeMonitors: true)
                    );
                    await updater.CommitAsync();
                }
                else
                {
                    // Disabling touches only the enabled flag, so the stored dir and keep-days
                    // remain as they were.
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    updater.SetScreenshotsEnabled(screenshotsEnabled);
                    await updater.CommitAsync();
                }
            }
        }

    }

    public class ScreenshotsSettingsViewModel
    {
        public bool Enabled { get; set; }
        public string Dir { get; set; }
        public int? KeepDays { get; set; }
    }
}
