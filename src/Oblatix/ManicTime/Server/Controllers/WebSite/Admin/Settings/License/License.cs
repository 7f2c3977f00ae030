/*
 * Serves the admin license settings API under ui-api/license. A GET returns the stored license for
 * display, a check endpoint validates a typed name and key without saving, and a POST saves either
 * a license or a switch back to trial. Each action first asks the request's token for the
 * edit-settings operation. GET and check return an empty result when it is missing, while POST
 * asserts it.
 */
using System.ComponentModel;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	/// <summary>
	/// Result of validating a key. A null ErrorMessage with date and quantity filled means the key
	/// passed, and the shared static instances carry the fixed message codes sent to the client.
	/// </summary>
	public class LicenseCheckResult
	{
		// ReSharper disable MemberCanBePrivate.Global
		public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
		{
			ErrorMessage = errorMessage;
			FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
			Quantity = quantity;
		}

		public string ErrorMessage { get; }
		public DateTime? FreeUpgradeExpirationDate { get; }
		public int? Quantity { get; }

		// ReSharper restore MemberCanBePrivate.Global

		public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
		public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
		public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
		public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);
	}

	[Route("ui-api/license")]
	public class LicenseController : Controller
	{
		private readonly LicenseDataProvider _licenseDataProvider;
		private readonly LicenseStatusProvider _licenseReader;
		private readonly LicenseSettingsUpdater _licenseWriter;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		/// <summary>
		/// The three license services are resolved from the container here. GetRequiredService
		/// throws if any of them is not registered, and then the controller cannot be built.
		/// </summary>
		public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
		{
			_licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
			_licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
			_licenseWriter = serviceProvider.GetRequiredService<LicenseSettingsUpdater>();
			_authorizationTokenAccessor = authorizationTokenAccessor;
		}

		[Authorize]
		[HttpGet]
		public LicenseViewModel Get()
		{
			// if the user does not have edit settings permission, do not show detailed license information
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
				return null;

			var data = _licenseReader.GetStatus();
			// A null status means there is nothing to show, so the action returns null just as it
			// does for an unauthorized user.
			if (data is null)
				return null;

			// A saved license whose Kind is the type's default value is reported as trial with
			// only the seat limit. Name, key, expiry and label are left null.
			if (data.SavedLicense.Kind == default)
				return new LicenseViewModel()
				{
					LicenseType = "trial",
					Quantity = data.CurrentLicenseData.Limit
				};
			return new LicenseViewModel()
			{
				LicenseType = "license",
				LicenseName = data.SavedLicense.First,
				LicenseKey = data.SavedLicense.Second,
				FreeUpgradeExpirationDate = data.CurrentLicenseData.Date?.ToDateTime(TimeOnly.MinValue),
				Quantity = data.CurrentLicenseData.Limit,
				LicenseKeyHash = data.CurrentLicenseData.Label
			};
		}

		[Authorize]
		[HttpGet, Route("check")]
		public LicenseCheckResult Check(string licenseName, string licenseKey)
		{
			// if the user does not have edit settings permission, do not show detailed license information
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
				return LicenseCheckResult.Null;

			try
			{
				// Inputs are trimmed so whitespace pasted around the key does not fail validation.
				// Null inputs pass through as null.
				var licenseData = _licenseDataProvider.GetLicenseData(licenseName?.Trim(), licenseKey?.Trim());
				if (licenseData is null)
					return LicenseCheckResult.InvalidLicenseKey;
				if (licenseData.IsActive)
					return LicenseCheckResult.Expired;
				return new LicenseCheckResult(null, licenseData.Date?.ToDateTime(TimeOnly.MinValue), licenseData.Limit);
			}
			catch (Infralution.SHA1EncryptionNotSupportedException)
			{
				// This library exception is mapped to its own result code instead of surfacing as
				// a server error.
				return LicenseCheckResult.SHA1NotSupported;
			}
		}

		[Authorize]
		[HttpPost]
		public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
			LicenseKey requestData;
			// "license" builds a key from the posted name and key, and "trial" stores the empty
			// key. Any other type returns without changing anything.
			switch (viewModel.LicenseType)
			{
				case "license":
					requestData = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
					break;
				case "trial":
					requestData = LicenseKey.Empty;
					break;
				default:
					return;
			}
			await _licenseWriter.UpdateLicenseAsync(requestData, cancellationToken);
		}
	}

	public class LicensePostViewModel
	{
		public string LicenseType { get; set; }
		public string LicenseName { get; set; }
		public string LicenseKey { get; set; }
	}

	public class LicenseViewModel
	{
		public string LicenseType { get; set; }
		public string LicenseName { get; set; }
		public string LicenseKey { get; set; }
		public DateTime? FreeUpgradeExpirationDate { get; set; }
		public int? Quantity { get; set; }
		public string LicenseKeyHash { get; set; }
	}
}

internal class LicenseDetails : License
{
	private string _licenseKey;
	private int _quantity;
	private string _licenseName;

	public LicenseDetails(string licenseKey, int quantity, string licenseName)
	{
		_licenseKey = licenseKey;
		_quantity = quantity;
		_licenseName = licenseName;
	}

	public override string LicenseKey => _licenseKey;

	public string LicenseName => _licenseName;

	public int Quantity => _quantity;

	public override void Dispose()
	{
	}
}
