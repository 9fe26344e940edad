/*
 * Holds the state shared by every part of the partial UserService: the collaborators it is given
 * at construction and one keyed lock. The other parts read these fields, so lookups, saves and
 * deletes all go through the same user database, settings and licence service. The constructor
 * only stores what it receives and does no work of its own.
 */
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
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Users
{
	public partial class UserService : IUserService
    {
        /// <summary>
        /// The store every UserService part reads users from and saves them to; its queries filter
        /// by user type and key or by user id.
        /// </summary>
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        /// <summary>
        /// Consulted only under Windows authentication, to resolve a user's UserKey as a security
        /// id when refreshing names.
        /// </summary>
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        /// <summary>
        /// Hashes the new password in UnlockUserAsync; the token and cookie secret are encrypted
        /// instead.
        /// </summary>
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        /// <summary>
        /// Supplies the authentication type that decides which operations a user gets and whether
        /// the directory is queried, and the updaters used to clear a deleted user's settings.
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        /// <summary>
        /// Lets DeleteAllUserReferencesAsync run its first steps as the user being deleted.
        /// </summary>
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly LicenseService _licenseReader;
		/// <summary>
		/// Shared by all calls on this instance and keyed in GetOrCreateUserAsync by the user's
		/// type and key.
		/// </summary>
		private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
        /// <summary>
        /// A fixed true, so this service always reports that users can be edited.
        /// </summary>
        public bool CanEditUsers => true;

		/// <summary>
		/// Takes the service provider only to resolve LicenseService; the provider itself is not
		/// kept.
		/// </summary>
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
	}
}
