/*
 * Removes a user and the data tied to them, and clears a user's password for a reset. Deletion
 * looks the user up by id, saves the result of marking it deleted only when the user exists and is
 * not yet deleted, and then clears its references. Timelines owned by the user and the user's
 * custom work-time entries in app settings are removed by separate methods. The reset path checks
 * the reset secret and date, refuses locked users, and saves the user with the secret encrypted.
 */
using System.Security.Claims;
using System.Threading;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

// ReSharper disable once CheckNamespace
namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteAsync(
        int userId,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.Delete"))
        {
            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                .ConfigureAwait(false);
            var user = users.SingleOrDefault();
            // Skipping missing or already-deleted users makes repeated calls do nothing, so
            // references are cleared only once per deletion.
            if (user != null && !user.Deleted)
            {
                user = await _userDatabase
                    .SaveAsync(
                        user.Delete(),
                        cancellationToken)
                    .ConfigureAwait(false);
                // Passes the user returned by SaveAsync, so reference cleanup sees the saved,
                // deleted state rather than the earlier instance.
                await DeleteAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task RemoveUserTimelinesAsync(
        int userId,
        CancellationToken cancellationToken)
    {
        // Loads every timeline and filters by owner in memory, then deletes each match one by one
        // with the "DeleteUser" reason.
        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(x => x.OwnerId == userId);
        foreach (var timeline in timelines)
        {
            await _timelineService.DeleteTimelineAsync(
                    timeline.TimelineKey,
                    "DeleteUser",
                    cancellationToken: cancellationToken
            ).ConfigureAwait(false);
        }
    }

    public async Task RemoveUserWorkTimesAsync(
        int userId,
        CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot(null, false);
        // With OpenID Connect and multitenancy enabled the default updater is used, otherwise the
        // global-scope one. Both are obtained with CancellationToken.None, so only the commit
        // honours cancellation.
        using (var globalAppSettings =
               snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.Get<bool>("multitenancy.enabled")
                   ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                   : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            var settings = globalAppSettings.GetWorkTimeCustomWorkTime();
            var toRemove = settings
                .Where(x => x.UserId == userId)
                .ToArray();
            // Commits only when entries matched, so settings are not rewritten for users without
            // custom work times.
            if (toRemove.Any())
            {
                settings.RemoveRange(toRemove);
                globalAppSettings.SetWorkTimeCustomWorkTime(settings);
                await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task<ServerUser?> ForgetPasswordAsync(
        CyveTorUser cyveTorUser,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ForgetPasswordAsync"))
        {
            // Both the reset secret and the date are required; an empty secret counts as missing.
            if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) ||
                cyveTorUser.PasswordResetDate == null)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            var users = await _userDatabase
                .GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                    cancellationToken
                ).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            // Returns null without saving for an unknown user or one with a non-empty lock secret;
            // more than one match makes SingleOrDefault throw.
            if (user == null || !string.IsNullOrEmpty(user.LockSecret))
            {
                return null;
            }

            // The reset secret is stored encrypted, and the saved user from SaveAsync is returned.
            var clearedUser = user.ForgetPassword(
                TripleDesCipher.Encrypt(cyveTorUser.PasswordResetSecret),
                cyveTorUser.PasswordResetDate.Value);
            return await _userDatabase
                .SaveAsync(clearedUser, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
