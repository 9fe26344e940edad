/*
 * Serves the admin license settings under ui-api/license. A GET returns the stored license as a
 * view model, a check GET validates a name and key pair without saving it, and a POST stores
 * either a keyed license or the trial state. Every action first tests the EditSettings permission
 * through the injected token accessor. Reads go through the license service and the client
 * settings repository, and writes go through the settings updater.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License
{
    /// <summary>
    /// Immutable answer of the check action; a null ErrorMessage means the pair passed, with the
    /// date and quantity taken from the validation result.
    /// </summary>
    public class LicenseCheckResult
    {
        public string ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }

        public LicenseCheckResult(string errorMessage, DateTime ?freeUpgradeExpirationDate, int ?quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        /// <summary>
        /// Shared instances; Null, with all three fields null, is what callers without EditSettings
        /// receive.
        /// </summary>
        public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);

        /// <summary>
        /// Returned when the repository's Validate gives null for the trimmed pair.
        /// </summary>
        public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);

        public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
    }

    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
         
        private readonly IClientSettingsRepository _licenseDataProvider;
        private readonly LicenseService _licenseReader;
        private readonly LicenseSettingsUpdater _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        /// <summary>
        /// GetRequiredService throws when a type is not registered, so a missing registration fails
        /// while the controller is being built rather than inside an action.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider =
                serviceProvider.GetRequiredService<IClientSettingsRepository>();

            _licenseWriter = serviceProvider.GetRequiredService<LicenseSettingsUpdater>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseService>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel? Get()
        {
            // Without EditSettings the action returns null instead of throwing, so the client gets
            // an empty response.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return null; 

            var siteLicense = _licenseReader.GetLicense();
            if (siteLicense == null)
                return null;

            // A license whose Kind is the default value counts as trial, and only the seat count
            // is sent, with no name, key or date.
            if (siteLicense.License.Kind == default)
                return new LicenseViewModel { LicenseType = "trial", Quantity = siteLicense.TrialUsageData.SeatCount };

            // ValidUntil is a date-only value; converting it at midnight gives a DateTime, and a
            // null ValidUntil stays null.
            return new LicenseViewModel 
            { 
                LicenseType = "license", 
                LicenseName = siteLicense.License.Code, 
                LicenseKey = siteLicense.License.Label,
                FreeUpgradeExpirationDate = siteLicense.TrialUsageData.ValidUntil?.ToDateTime(TimeOnly.MinValue),
                Quantity = siteLicense.TrialUsageData.SeatCount
            };
        }

        [Authorize]
        [HttpGet]
        [Route("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {

            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return LicenseCheckResult.Null;


            // Both inputs are trimmed so stray spaces around a pasted key don't fail validation,
            // and ?. lets a missing query parameter pass as null instead of throwing.
            var checkResult = _licenseDataProvider.Validate(licenseName?.Trim(), licenseKey?.Trim());
            if (checkResult is null)
                return LicenseCheckResult.InvalidLicenseKey;

            if (checkResult.IsActive)
                return LicenseCheckResult.Expired;

            // Success case: null message, upgrade date at midnight of ValidUntil, seat count as
            // quantity.
            return new LicenseCheckResult(null, checkResult.ValidUntil?.ToDateTime(TimeOnly.MinValue), checkResult.SeatCount);
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            LicenseKey license;
            // Only the two known types lead to a write; any other value, null included, returns
            // without changing the stored license.
            switch (viewModel.LicenseType)
            {
                case "license":
                    license = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                case "trial":
                    // Trial is stored as the empty key.
                    license = LicenseKey.Empty;
                    break;
                default:
                    return;
            }
            await _licenseWriter.UpdateLicenseAsync(license, cancellationToken);
        }

    }
}
