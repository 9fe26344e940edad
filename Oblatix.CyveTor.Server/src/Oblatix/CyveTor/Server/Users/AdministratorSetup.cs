/*
 * Seeds the first administrator account, and only while the user database returns no users. It
 * reads the configured username and password, saves a new CyveTor user with the password hashed,
 * and adds the saved user's id to the administrators through the role database. Once any user
 * exists the method returns at once, so changing the configured credentials later has no effect
 * here.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// On a start with no users at all, creates the administrator that the configuration names
/// (CyveTor:AdminUsername, CyveTor:AdminPassword) in the Administrators role.
/// </summary>
public class AdministratorSetup(IConfiguration configuration, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
    PasswordHasher passwordHasher, ILogger<AdministratorSetup> logger)
{
    public async Task EnsureAdministratorAsync(CancellationToken cancellationToken)
    {
        if ((await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Length > 0)
            return;

        var username = configuration["CyveTor:AdminUsername"];
        var password = configuration["CyveTor:AdminPassword"];
        // The username needs text other than white space, while a password made only of spaces is
        // accepted. If either is missing, the method only logs a warning and creates no user.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            logger.LogWarning("No users and no CyveTor:AdminUsername and CyveTor:AdminPassword: nobody can sign in.");
            return;
        }

        // The lower-cased username goes into the first name argument and the configured spelling
        // into the next two. The id needed by the role step comes from the saved user that
        // SaveAsync returns.
        var user = await userDatabase.SaveAsync(
            ServerUser.CreateNew(CyveTorUser.CyveTorUserType, username.ToLowerInvariant(), username, username, passwordHasher.HashPassword(password)),
            cancellationToken).ConfigureAwait(false);
        await serverRoleDatabase.AddAdministratorAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Administrator {Username} created.", username);
    }
}
