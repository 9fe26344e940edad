/*
 * Signs in CyveTor users from an HTTP Basic header. The header is decoded to a username and
 * password, and the lowercased username is looked up as a CyveTor user key. The stored hash is
 * then checked against the password. On success the principal's NameIdentifier claim holds the
 * user id, which UserAccessor parses back into the user. A challenge adds the Basic realm header.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication;

/// <summary>
/// HTTP Basic sign-in of CyveTor users: an unlocked, active user whose stored hash matches the
/// password.
/// </summary>
public class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Basic";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing header, another scheme or an empty parameter gives NoResult rather than Fail,
        // so the request stays anonymous and other schemes can still apply.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
            !SchemeName.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) || header.Parameter == null)
            return AuthenticateResult.NoResult();

        string[] credentials;
        try
        {
            // A split limit of 2 cuts only at the first colon, so a password may itself contain
            // colons: "bob:a:b" gives "bob" and "a:b".
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Invalid Basic credentials.");
        }

        var users = await userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(CyveTorUser.CyveTorUserType, credentials[0].ToLowerInvariant()),
            Context.RequestAborted).ConfigureAwait(false);
        var user = users.SingleOrDefault(a => a.LockSecret == null && !a.Disabled && !a.Archived && a.Password != null);
        // Length is checked before credentials[1] is read, so a header with no colon fails here
        // instead of throwing.
        if (user == null || credentials.Length != 2 || !passwordHasher.VerifyPassword(user.Password!, credentials[1]))
            return AuthenticateResult.Fail("Invalid username or password.");

        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)],
            SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // This header makes browsers prompt for credentials on a 401.
        Response.Headers.WWWAuthenticate = "Basic realm=\"CyveTor\"";
        return base.HandleChallengeAsync(properties);
    }
}
