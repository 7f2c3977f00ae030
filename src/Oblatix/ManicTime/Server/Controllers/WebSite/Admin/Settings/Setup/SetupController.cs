using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup {

    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [Route("")]
        [Authorize]
        [HttpGet]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var settings = _globalAppSettings.GetSnapshot();
            var fileContent = settings.GetDeploymentContent();
            // ProcessPassword is applied with true before the content goes back to the browser;
            // the account check below uses false.
            DeploymentFileHelper.ProcessPassword(fileContent, true);
            return fileContent;
        }

        [Route("checkUser")]
        [Authorize]
        [HttpGet]
        public async Task<object> CheckUser(
            string clientUsername,
            string clientPassword,
            bool updateClientPassword,
            CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            try
            {
                if (string.IsNullOrEmpty(clientUsername))
                {
                    return ClientValidStatus.Invalid;
                }

                var settings = _globalAppSettings.GetSnapshot();
                if (settings.AuthenticationType() == "ManicTime")
                {
                    // The name is lowercased before lookup, so Alice and alice find the same
                    // records.
                    var allUsers = await _userDatabase.GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                        cancellationToken);
                    if (allUsers.Length == 0)
                    {
                        return ClientValidStatus.Invalid;
                    }
                    // A user counts as unlocked when LockSecret is null, so matches with none
                    // unlocked give Locked. If two matches are both unlocked, SingleOrDefault
                    // throws, and the catch below turns that into Invalid.
                    var user = allUsers.SingleOrDefault(a => a.LockSecret == null);
                    return user != null ? ClientValidStatus.Valid : ClientValidStatus.Locked;
                }
                else
                {
                    var arr = clientUsername.Split('\\');
                    if (arr.Length != 2)
                    {
                        return ClientValidStatus.Invalid;
                    }

                    // Without a new password from the caller, the password already stored in the
                    // deployment content's server section is checked instead. If that content or
                    // its server is null, a null password is passed.
                    if (!updateClientPassword)
                    {
                        var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                        DeploymentFileHelper.ProcessPassword(deploymentContent, false);
                        var server = deploymentContent?.Server;
                        clientPassword = server?.Password;
                    }

                    var valid = CheckWindowsUser(arr[0], arr[1], clientPassword);
                    return valid ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
                }
            }
            catch (Exception e)
            {
                // Database or Windows lookup failures end here too, logged with the submitted name
                // rather than surfacing as an error response.
                _logger.LogError(e, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        /// <summary>
        /// Returns true only when the Windows principal context accepts the credentials. A domain
        /// part matching this machine's name selects local accounts, and anything else is treated
        /// as a domain name. Context creation or validation failures are logged and yield false.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string domain, string user, string password)
        {
            var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
            try
            {
                using var principalContext = new PrincipalContext(contextType, domain);
                return principalContext.ValidateCredentials(user, password);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking Windows user {user}", user);
                return false;
            }
        }

        [Route("")]
        [Authorize]
        [HttpPost]
        public object Post(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            Response.ContentType = MediaTypes.ApplicationJson;
            // Makes the browser save the body as a named attachment file instead of displaying it.
            Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

            var content = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
            var clientSettingsServerDto = content.Server ??= new ClientSettingsServerDto();
            clientSettingsServerDto.Url ??= $"{Request.Scheme}://{Request.Host}";

            // The download is always marked with _override set to forbid; null properties are
            // dropped and names are camel-cased in the indented output.
            content._override = "forbid";
            return Json(content, new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });

        }
    }
}
