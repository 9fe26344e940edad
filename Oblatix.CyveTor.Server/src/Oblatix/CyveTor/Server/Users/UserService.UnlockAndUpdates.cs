/*
 * Loads a single user record from the user database, applies one change through that record's own
 * method, and saves the returned record; each step runs inside a named profiler task. Unlocking
 * checks a stored lock secret, then stores a hashed password plus an encrypted token and cookie
 * secret. The other methods set the primary team, record a mail error, or refresh the username and
 * display name from a Windows directory lookup. Lookups use SingleOrDefault, so more than one
 * matching record throws.
 */
using Oblatix.CyveTor.Server.AppSettings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using System;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UnlockUserAsync"))
            {
                // The cast throws if the caller passes any other IUserSource type, and all four
                // fields must be non-empty before the database is touched.
                var u = (CyveTorUser)user;
                if (String.IsNullOrEmpty(u.LockSecret)
                    || String.IsNullOrEmpty(u.Password)
                    || String.IsNullOrEmpty(u.Token)
                    || String.IsNullOrEmpty(u.CookieSecret))
                    throw new ArgumentException("UnlockUser arguments are missing.");

                // The user is matched by type and key, not by id, and this lookup ignores the
                // caller's cancellation token; only the save below honours it.
                var existing = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                                                                               .WithUserTypeAndKey(u.UserType, u.UserKey), CancellationToken.None)
                                                  .ConfigureAwait(false))
                                                  .SingleOrDefault();

                // A missing user, a user with no lock secret, or a lock secret that does not match
                // after decryption all return null instead of throwing, so callers cannot tell
                // these cases apart.
                if (existing == null
                    || existing.LockSecret == null
                    || existing.LockSecret.Decrypt() != u.LockSecret)
                    return null;

                // Only the hash of the password is passed on, while the token and cookie secret
                // are encrypted so they can be decrypted later, as the lock secret is above.
                var passwordHash = _passwordHasher.HashPassword(u.Password);
                var encryptedToken = u.Token.Encrypt();
                var encryptedCookieSecret = u.CookieSecret.Encrypt();
                var result = existing.Unlock(passwordHash, encryptedToken, encryptedCookieSecret);
                // The record returned by the save is the one handed back to the caller.
                result = await _userDatabase.SaveAsync(result, cancellationToken)
                                   .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.SetPrimaryTeamAsync"))
            {
                var existing = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                                                                               .WithUserIds(userId), cancellationToken)
                                                  .ConfigureAwait(false)).SingleOrDefault();
                // A null primaryTeamId is passed through unchanged to SetPrimaryTeamId, while an
                // unknown user id returns null.
                if (existing == null)
                    return null;

                existing = existing.SetPrimaryTeamId(primaryTeamId);
                existing = await _userDatabase.SaveAsync(existing, cancellationToken)
                                   .ConfigureAwait(false);
                return existing;
            }
        }


        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.SetMailErrorAsync"))
            {
                var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                                                                          .WithUserIds(userId), cancellationToken)
                                               .ConfigureAwait(false)).SingleOrDefault();
                // Unlike the unlock and team methods, an unknown id throws here instead of
                // returning null.
                if (user == null)
                    throw new ArgumentException($"User with id {userId} could not be found.");

                // Mail errors are recorded only for "CyveTor" users that still hold a lock
                // secret; any other state throws.
                if (user.UserType != "CyveTor")
                    throw new InvalidOperationException("Invalid user type");
                if (String.IsNullOrEmpty(user.LockSecret))
                    throw new InvalidOperationException("Invalid user active status.");

                user = user.SetMailError(mailError);
                // The saved record is not returned, so callers get no result beyond completion or
                // an exception.
                await _userDatabase.SaveAsync(user, cancellationToken)
                                   .ConfigureAwait(false);
            }
        }


        public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateNameFromActiveDirectory"))
            {
                // Directory lookup happens only when the current settings snapshot reports Windows
                // authentication, with the user key used as the security id; otherwise the method
                // does nothing.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                    : null;

                if (windowsUser != null)
                {
                    // The lookup of user details is limited to thirty seconds.
                    var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                    var updatedDisplayName = userDetails?.Name;
                    // Saving happens only when the directory supplies a different display name or
                    // the username differs; a null directory name keeps the current display name.
                    if ((updatedDisplayName != null && user.DisplayName != updatedDisplayName) || user.Username != windowsUser.Username)
                        await _userDatabase.SaveAsync(user.Update(windowsUser.Username, updatedDisplayName ?? user.DisplayName, user.UserKey), cancellationToken)
                                           .ConfigureAwait(false);
                }
            }
        }
    }
}
