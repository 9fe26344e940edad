using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Plugins.PluginSettings;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Products;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Common;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Products;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Server.Products.Synchronization;
using Oblatix.CyveTor.Shared.LeaveOfAbsence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Users
{
	public class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly LicenseService _licenseReader;
		private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
        public bool CanEditUsers => true;

		public UserService(
            IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase
		)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            // LicenseService is resolved from the service provider instead of being injected
            // directly.
            _licenseReader = serviceProvider.GetRequiredService<LicenseService>();
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
		}

		public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            var user = await _userDatabase.GetAsync(userId, cancellationToken);
            // Deleting an unknown id throws rather than doing nothing.
            if (user == null)
            {
                throw new InvalidOperationException("User with this id doesn't exist");
            }

            // The delete runs inside a user context scope built from the user being deleted, so it
            // executes as that user.
            using (_userContextScopeFactory.Create(new AppUserContext(AppUser.Identity, user)))
            {
                await _userDatabase.DeleteAsync(userId, cancellationToken);
            }
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            // With multitenancy on, timeline owners are removed through the configured database
            // rather than through the service; the cast assumes GetConfiguredDatabase returns an
            // ITimelineDatabase.
            var timelineDatabase = _multitenancySettings.IsMultitenancyEnabled
                ? (ITimelineDatabase) _timelineService.GetConfiguredDatabase()
                : null;

            foreach (var user in await _userDatabase.GetAllAsync(cancellationToken))
            {
                // Only users that are deleted and have never been active (LastActive is null) are
                // cleaned up; deleted users with activity keep their references.
                if (user.IsDeleted && user.LastActive == null)
                {
                    await _teamDatabase.RemoveTeamReferencesAsync(user, cancellationToken);
                    await _serverRoleDatabase.RemoveAllRolesAsync(user.Id, cancellationToken);
                    await _userDatabase.RemoveUserReferenceFromWindowsUserAsync(user.Id, cancellationToken);
                    await _leaveTypeDatabase.RemoveLeaveTypeReferencesAsync(user.Id, cancellationToken);
                    await _leaveService.RemoveLeaveReferencesAsync(user.Id, cancellationToken);
                    await _annualLeaveDatabase.RemoveAnnualLeaveReferencesAsync(user.Id, cancellationToken);

                    if (timelineDatabase != null)
                    {
                        await timelineDatabase.RemoveTimelineOwnersAsync(user.Id, cancellationToken);
                    }
                    else
                    {
                        await _timelineService.RemoveTimelineOwnersAsync(user.Id, cancellationToken);
                    }

                    await _tagCombinationListDatabase.RemoveUserReferencesAsync(user.Id, cancellationToken);
                }
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            var userSources = await _windowsUserFinder.SearchWindowsGroupsAndUsers();
            foreach (var user in users)
            {
                // Users that belong to a Windows group, and users without a SID, are skipped; only
                // individual Windows users matched by SID get their full name refreshed.
                if (!user.WindowsGroupId.HasValue)
                {
                    if (user.WindowsSid != null)
                    {
                        var userSource = userSources.FirstOrDefault(x => x.WindowsUser.Sid == user.WindowsSid);
                        if (userSource != null)
                        {
                            // Writes only when the directory name differs, which avoids needless
                            // database updates.
                            if (user.FullName != userSource.WindowsUser.FullName)
                            {
                                await _userDatabase.UpdateFullNameAsync(user.Id, userSource.WindowsUser.FullName, cancellationToken);
                            }
                        }
                    }
                }
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAllAsync(cancellationToken);

            // Only deleted users whose CyveTorUsername appears more than once among deleted
            // users are renamed, and every member of such a group is renamed, not all but one.
            // Non-deleted users are never touched.
            foreach (var user in users.Where(u => u.IsDeleted).GroupBy(u => u.CyveTorUsername).Where(g => g.Count() > 1).SelectMany(g => g))
            {
                // Appends the first 8 hex characters of a new Guid, so "jane" becomes something
                // like "jane.3f9a0c1b". Collisions are unlikely but not checked.
                var udid = Guid.NewGuid().ToString().Substring(0, 8);
                var newUsername = $"{user.CyveTorUsername}.{udid}";
                await _userDatabase.RenameDeletedUserAsync(user.Id, newUsername, cancellationToken);
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            var result = new List<ServerUser>();
            foreach (var userSource in userSources)
            {
                var serverUser = await GetOrCreateUserAsync(userSource, cancellationToken);
                result.Add(serverUser.User);
            }
            return result.ToArray();
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            // The lock key combines the source type and its SourceId, so concurrent calls for the
            // same source serialize the lookup and insert and cannot create the user twice, while
            // different sources, or a Windows and a local source sharing an id, do not block each
            // other.
            using (await _getOrCreateUserLock.LockAsync(userSource.GetType() + "$" + userSource.SourceId, cancellationToken))
            {
                ServerUser user;
                // With multitenancy on, local users are looked up by user name within this
                // server's tenant; other sources go through GetAsync, which also applies the
                // tenant for Windows users.
                if (_multitenancySettings.IsMultitenancyEnabled && userSource is CyveTorUser)
                {
                    user = (await _userDatabase.GetByCyveTorUserNameAndTenantIdAsync(userSource.UserName, _multitenancySettings.ThisServerTenantSubdomain, cancellationToken));
                }
                else
                {
                    user = await GetAsync(userSource, cancellationToken);
                }
                if (user == null)
                {
                    user = await CreateUserAsync(userSource, cancellationToken);
                    // UserWasChanged is true only when a new user was created; an existing user is
                    // returned unchanged.
                    return new GetOrCreateUserResult
                    {
                        User = user,
                        UserWasChanged = true
                    };
                }
                return new GetOrCreateUserResult
                {
                    User = user,
                    UserWasChanged = false
                };
            }
        }

        public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            if (userSource is WindowsUser windowsUser)
            {
                Stopwatch findByWindowsUserStopwatch = new();
                findByWindowsUserStopwatch.Start();
                // Looks up by SID first, then falls back to domain plus user name, both scoped to
                // this server's tenant.
                var user = await _userDatabase.GetByWindowsSidAndTenantIdAsync(windowsUser.Sid, _multitenancySettings.ThisServerTenantSubdomain, cancellationToken);
                if (user == null)
                {
                    user = await _userDatabase.GetByWindowsDomainAndUsernameAndTenantIdAsync(windowsUser.Domain, windowsUser.UserName, _multitenancySettings.ThisServerTenantSubdomain, cancellationToken);
                }
            
                findByWindowsUserStopwatch.Stop();
                if (findByWindowsUserStopwatch.ElapsedMilliseconds > 99999) // slow loading of users from AD
                {
                    _logger.LogWarning($"Found user by windows user source in {findByWindowsUserStopwatch.ElapsedMilliseconds} ms; sid '{windowsUser.Sid}', domain '{windowsUser.Domain}', username '{windowsUser.UserName}'");
                }

                return user;
            }

            if (userSource is CyveTorUser cyveTorUser)
            {
                Stopwatch findByCyveTorUserStopwatch = new();
                findByCyveTorUserStopwatch.Start();
                var user = _multitenancySettings.IsMultitenancyEnabled ? 
                    await _userDatabase.GetByCyveTorUserNameAndTenantIdAsync(cyveTorUser.UserName, _multitenancySettings.ThisServerTenantSubdomain, cancellationToken) :
                    await _userDatabase.GetByCyveTorUserNameAsync(cyveTorUser.UserName, cancellationToken);

                findByCyveTorUserStopwatch.Stop();
                if (findByCyveTorUserStopwatch.ElapsedMilliseconds > 10000)
                {

                    _logger.LogWarning($"Found user by cyvetor user source in {findByCyveTorUserStopwatch.ElapsedMilliseconds} ms; user name '{cyveTorUser.UserName}'");
                }
                return user;
            }

            // Any source type other than WindowsUser or CyveTorUser is rejected.
            throw new ApplicationException("UserSource type not supported");
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
        {
            // On the super admin tenant the tenant id stored is SuperAdminSubdomain; on any other
            // tenant it is this server's tenant subdomain.
            var signManageServerUrl = _multitenancySettings.ThisServerTenantSubdomain == _multitenancySettings.SuperAdminTenantSubdomain ? 
                _multitenancySettings.SuperAdminSubdomain :
                _multitenancySettings.ThisServerTenantSubdomain;
            
            // Windows users get the tenant id in the same insert. Other sources are inserted
            // without one and, with multitenancy on, have it set in a second call, so a failure
            // between the two leaves a user with no tenant id.
            if (_multitenancySettings.IsMultitenancyEnabled && cyveTorUser is WindowsUser)
            {
                return (await _userDatabase.AddUserAsync(cyveTorUser, signManageServerUrl, cancellationToken));
            }

            var user = await _userDatabase.AddUserAsync(cyveTorUser, null, cancellationToken);
            if (_multitenancySettings.IsMultitenancyEnabled)
            {
                var sw = Stopwatch.StartNew();
                await _userDatabase.SetTenantIdToUserAsync(user.Id, signManageServerUrl, cancellationToken);
                sw.Stop();
                if (sw.ElapsedMilliseconds > 1000)
                {
                    _logger.LogWarning($"Adding tenant id to user is slow; {sw.ElapsedMilliseconds} ms");
                }
            }
            return user;
        }

        public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            // GetAsync returns null for an unknown user, so serverUser.Id throws a
            // NullReferenceException here.
            var serverUser = await GetAsync(user, cancellationToken);
            return await _userDatabase.UnlockUserAsync(serverUser.Id, cancellationToken);
        }

		public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			var serverUser = await GetAsync(user, cancellationToken);
			return await _userDatabase.LockUserAsync(serverUser.Id, cancellationToken);
		}

		public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
        {
            var serverUser = await _userDatabase.GetAsync(userId, cancellationToken);
            // A null team means the first team returned by the database; First throws if there are
            // no teams.
            if (primaryTeamId == null)
            {
                primaryTeamId = (await _teamDatabase.GetAllAsync(cancellationToken)).First().Id;
            }

            var teams = await _userDatabase.GetTeamsAsync(serverUser.Id, cancellationToken);
            // The user is added to the team first when not already a member, so the primary team
            // is always one the user belongs to.
            if (!teams.Exists(x => x.Id == primaryTeamId))
            {
                serverUser = await _userDatabase.AddTeamAsync(serverUser.Id, primaryTeamId.Value, cancellationToken);
            }
            var newUser = await _userDatabase.SetPrimaryTeamAsync(serverUser.Id, primaryTeamId.Value, cancellationToken);
            
            // Returns the updated user only if the primary team changed; otherwise the copy read
            // before SetPrimaryTeamAsync is returned.
            if (serverUser.PrimaryTeamId != primaryTeamId.Value)
                return newUser;
            else
                return serverUser;
        }

        public async Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
        {
            var user = await GetAsync(cyveTorUser, cancellationToken);
            // The hash is computed from the user's Recovery_Tokens and passed to
            // RemovePasswordAsync along with the user id.
            var passwordHash = await _passwordHasher.HashPasswordAsync(user.Recovery_Tokens, null, cancellationToken);
            var newUser = await _userDatabase.RemovePasswordAsync(user.Id, passwordHash, cancellationToken);
            return newUser;
        }
	}
}
