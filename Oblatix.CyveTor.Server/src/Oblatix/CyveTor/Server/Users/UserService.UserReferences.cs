/*
 * Removes a user's data from the server and then deletes the user record itself. The first group
 * of deletions runs inside a user context scope built from the user, an unset authorization token
 * and that user's settings scopes: timelines, server roles, leaves, notifications and annual leave
 * entries, plus tenant-wide leave types and tag combination lists when multitenancy is enabled.
 * The rest runs after that scope is disposed: team memberships, work times, screenshots,
 * user-scoped settings and productivity and category data in global settings.
 */
using Oblatix.CyveTor.Server.AppSettings;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RemoveAllUserReferences"))
        {
            using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId))))
            {
                await RemoveUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                // All annual leave entries are loaded and filtered in memory by user id; if none
                // match, the loop below does nothing.
                var leaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(x => x.UserId == user.UserId).ToArray();
                foreach (var leave in leaves)
                {
                    // Each delete is passed CancellationToken.None, so cancelling the outer token
                    // does not interrupt these per-entry deletions.
                    await _annualLeaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);
                }

                if (_multitenancySettings.Enabled)
                {
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken);
                }
            }

            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach (var team in teams)
            {
                // Only teams that list the user as a member are saved, with the team returned by
                // RemoveMember.
                if (team.Members.Any(m => m.UserId == user.UserId))
                {
                    await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }
            }
            await RemoveUserWorkTimesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

            using (var settings = await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], null, cancellationToken).ConfigureAwait(false))
            {
                // Every root key in the user's settings scope is marked for deletion on the
                // updater, and CommitAsync then persists them together.
                foreach (var setting in settings.GetAllRootKeys())
                {
                    settings.Delete(setting);
                }
                await settings.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            using (var settings = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
            {
                settings.CollectProductivityAndCategoryUserGarbage(user.UserId, _logger);
                await settings.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // The user record is deleted only after every reference above has been removed.
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }
}
