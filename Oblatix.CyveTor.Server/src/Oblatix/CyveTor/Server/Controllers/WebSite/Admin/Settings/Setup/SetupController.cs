/*
 * Builds client deployment settings for the admin setup screen: a GET returns the stored
 * deployment content, a check endpoint validates a proposed client account, and a POST builds a
 * new deployment file, stores it in global settings and returns it as a JSON download. Every
 * action first asserts the CreateSetup operation on the caller's token. When the snapshot's
 * authentication type is "CyveTor", accounts are looked up in the user database; otherwise they
 * are validated as Windows credentials. When the client password is not being updated, the
 * password from the stored deployment content is reused.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize, HttpGet, Route("")]
    public DeploymentFileDto Get()
    {
        // The authorization check comes before any settings are read.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // This call passes true, while CheckUser and Post pass false before they read the stored
        // server password.
        DeploymentFileHelper.ProcessDeploymentContent(deploymentFile, true);
        return deploymentFile;
    }

    [Authorize, HttpGet, Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            // A null or empty username is reported Invalid before the settings are touched.
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            var settings = _globalAppSettings.GetSnapshot();

            if (settings.AuthenticationType() == "CyveTor")
            {
                var userType = "CyveTor";
                // Keys are lowercased, so "Alice" and "alice" find the same record.
                var normalizedKey = clientUsername.ToLower();

                var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All
                        .WithUserTypeAndKey(userType, normalizedKey),
                    cancellationToken);
                if (serverUsers.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }

                // Exactly one unlocked match (LockSecret null) gives Valid, and matches that are
                // all locked give Forbidden. Two or more unlocked matches make SingleOrDefault
                // throw, and the catch below returns Invalid.
                var serverUser = serverUsers
                    .Where(a => a.LockSecret == null).SingleOrDefault();
                return serverUser != null ? ClientValidStatus.Valid : ClientValidStatus.Forbidden;
            }
            else
            {
                // A name such as "CORP\alice" splits into two parts; "alice" or "a\b\c" give one
                // or three parts and are Invalid.
                var split = clientUsername.Split("\\");
                if (split.Length != 2)
                {
                    return ClientValidStatus.Invalid;
                }

                // Without an update, the caller's password is replaced by the stored server
                // password, which is null when the stored content has no server section.
                if (!updateClientPassword)
                {
                    var deploymentContent = settings.GetDeploymentContent();
                    DeploymentFileHelper.ProcessDeploymentContent(deploymentContent, false);

                    clientPassword = deploymentContent?.Server?.Password;
                }


                return CheckWindowsUser(split[0], split[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
            }
        }
        catch (Exception ex)
        {
            // Any failure, including duplicate unlocked users, is logged and reported as Invalid
            // rather than as an error.
            _logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string? password)
    {
        // A domain equal to the machine name, ignoring case, is checked against local accounts;
        // any other value is treated as a domain. A connection or lookup failure is logged and
        // returns false.
        var contextType =
            domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
        try
        {
            using var context = new PrincipalContext(contextType, domain);
            return context.ValidateCredentials(username, password);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }

    [Authorize, HttpPost, Route("")]
    public async Task<object> Post([FromForm] SetupPostViewModel model, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // The file starts empty, and only the sections the form supplies are filled in.
        var deploymentFile = new DeploymentFileDto();

        // The data directory is set only for the "custom" option with a non-empty folder;
        // otherwise Paths stays unset.
        if (model.DataFolderOption == "custom")
        {
            if (!string.IsNullOrEmpty(model.DataFolder))
            {
                deploymentFile.Paths = new ClientSettingsPathsDto
                {
                    DataDir = model.DataFolder
                };
            }
        }

        // The server section is written only when the trimmed URL is non-blank; otherwise the
        // username and password fields are ignored.
        if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
        {
            var server = new ClientSettingsServerDto();

            server.Url = model.ServerUrl.Trim();
            if (_globalAppSettings.GetSnapshot().AuthenticationType() == "CyveTor")
            {
                if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                {
                    server.Username = model.ClientUsername.Trim();
                    var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All
                            .WithUserTypeAndKey("CyveTor", model.ClientUsername.ToLower()),
                        CancellationToken.None);
                    var serverUser = serverUsers
                        .Where(a => a.LockSecret == null).SingleOrDefault();
                    // The access token comes from the single unlocked user and stays null when
                    // none matches.
                    server.AccessToken = serverUser?.Token;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                {
                    server.Username = model.ClientUsername.Trim();
                    if (!string.IsNullOrEmpty(server.Username))
                    {
                        // The password comes from the form only when an update is requested;
                        // otherwise it is carried over from the stored deployment content.
                        if (model.UpdateClientPassword)
                        {
                            server.Password = model.ClientPassword;
                        }
                        else
                        {
                            var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                            DeploymentFileHelper.ProcessDeploymentContent(deploymentContent, false);
                            server.Password = deploymentContent?.Server?.Password;
                        }
                    }
                    else
                    {
                        server.Password = null;
                    }

                }
            }

            deploymentFile.Server = server;
        }

        DeploymentFileHelper.AssertExists(deploymentFile);


        // Changes made through the updater are persisted only by CommitAsync, and the updater is
        // disposed when the method returns.
        using var settings = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        // This is set before storing, so both the saved content and the downloaded copy carry
        // "forbid".
        deploymentFile._override = "forbid";

        settings.SetDeploymentContent(deploymentFile);

        await settings.CommitAsync(CancellationToken.None);

        {
            // The output is indented and camelCased, and null values are dropped, so unset
            // sections such as Paths are left out of the download.
            var settingsJson =
                Json(deploymentFile, new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                });
            Response.ContentType = MediaTypes.ApplicationJson;
            // The attachment header makes the browser save the response as a file instead of
            // showing it.
            Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorTrackerSettings.json");
            return settingsJson;
        }
    }
}
