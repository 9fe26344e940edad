/*
 * Renames case-insensitive duplicate usernames and resets user passwords in the user database.
 * RenameDuplicateUsernamesAsync keeps one account per duplicate group and saves the others under
 * suffixed names. ResetPasswordAsync and ResetPasswordHardAsync share one flow. They validate the
 * supplied fields, load the single user matching type and key, hash the new password, encrypt the
 * token and cookie secret with TripleDesCipher, and save the updated user. Only ResetPasswordAsync
 * also requires the supplied reset secret to match the stored one.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    /// <inheritdoc />
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RenameDuplicateUsernames"))
        {
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken)
                .ConfigureAwait(false);

            // Grouping ignores case, so "Bob" and "bob" collide. The "desktop_cyvetor" account is
            // left out entirely, and only groups with two or more accounts remain.
            var grouped = users
                .Where(u => !u.Username.Equals("desktop_cyvetor", StringComparison.OrdinalIgnoreCase))
                .GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToArray())
                .Where(kvp => kvp.Value.Length > 1);

            foreach (var (group, serverUsers) in grouped)
            {
                // A Windows account is looked up by the group key only when the authentication
                // type is "Windows"; otherwise windowsUser stays null.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                                            ? _windowsUserFinder.Find(group)
                                            : null;

                var windowsDisplayName = windowsUser is null ? null : (await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken)).Name;
                // Prefers the account whose display name equals the Windows display name.
                // Otherwise it falls back to the group's first account, which follows database
                // order because GroupBy keeps source order.
                var activeUser = windowsUser is not null
                                         ? serverUsers.FirstOrDefault(su => su.DisplayName == windowsDisplayName) ?? serverUsers[0]
                                         : serverUsers[0];

                var index = 0;

                foreach (var serverUser in serverUsers.Where(su => su != activeUser))
                {
                    // The suffix counts up from an empty one. With "Bob", "bob" and "BOB" and
                    // "Bob" kept, the others become "bob_old" and "BOB_old1", each keeping its own
                    // casing.
                    var username = $"{serverUser.Username}_old{(index == 0 ? "" : index.ToString())}";
                    index++;

                    await _userDatabase.SaveAsync(
                        serverUser.Update(username, serverUser.DisplayName, serverUser.UserKey),
                        cancellationToken).ConfigureAwait(false);

                    ApplicationLog.WriteInfo($"User with id {serverUser.UserId} renamed from {serverUser.Username} to {username}.");
                }
            }
        }
    }

    /// <inheritdoc />
    public async Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordAsync"))
        {
            if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || string.IsNullOrEmpty(cyveTorUser.Password)
                                                                       || string.IsNullOrEmpty(cyveTorUser.Token)
                                                                       || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
                throw new ArgumentException("ResetPassword arguments are missing.");


            var response = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                cancellationToken).ConfigureAwait(false);

            // SingleOrDefault throws if more than one user matches the type and key.
            var serverUser = response.SingleOrDefault();

            // Returns null rather than throwing in three cases: the user is missing, has no stored
            // reset secret, or the decrypted stored secret differs from the supplied one.
            if (serverUser is null || serverUser.PasswordResetSecret is null ||
                !SecretsEqual(TripleDesCipher.Decrypt(serverUser.PasswordResetSecret), cyveTorUser.PasswordResetSecret)) return null;

            var hashPassword = _passwordHasher.HashPassword(cyveTorUser.Password);
            var token= TripleDesCipher.Encrypt(cyveTorUser.Token);
            var cookie = TripleDesCipher.Encrypt(cyveTorUser.CookieSecret);
            var newServerUser = serverUser.ResetPassword(hashPassword, token, cookie);

            return await _userDatabase.SaveAsync(newServerUser, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task<ServerUser?> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordHardAsync"))
        {
            if (string.IsNullOrEmpty(cyveTorUser.Password)
                || string.IsNullOrEmpty(cyveTorUser.Token)
                || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
                throw new ArgumentException("ResetPasswordHard arguments are missing.");

            var response = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                cancellationToken).ConfigureAwait(false);

            var serverUser = response.SingleOrDefault();

            // Unlike ResetPasswordAsync, no reset secret is required or checked, so any matching
            // user is reset.
            if (serverUser == null) return null;

            var hashPassword = _passwordHasher.HashPassword(cyveTorUser.Password);
            var token = TripleDesCipher.Encrypt(cyveTorUser.Token);
            var cookie = TripleDesCipher.Encrypt(cyveTorUser.CookieSecret);
            var newServerUser = serverUser.ResetPasswordHard(hashPassword, token, cookie);

            return await _userDatabase.SaveAsync(newServerUser, cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool SecretsEqual(string? stored, string? supplied)
    {
        // Two nulls count as equal, and a single null counts as unequal.
        if (stored is null || supplied is null) return stored == supplied;

        // FixedTimeEquals returns false for byte arrays of different lengths. Otherwise it
        // compares every byte, so the time taken does not reveal where the secrets first differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(stored),
            Encoding.UTF8.GetBytes(supplied));
    }
}
