/*
 * Creates users, deactivates them on deletion, changes a user's email, and answers whether a
 * current user may perform an operation on a given user, all against the shared user database.
 * Each method finds or builds a ServerUser, gets back changed copies from calls such as Update,
 * Archive or Deactivate, reassigns them, and then saves the result. Creation and the permission
 * check both ask whether the user count is below the license limit.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ChangeUserEmailAsync"))
            {
                // The lookup is by id, and SingleOrDefault throws if more than one record matches.
                ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
                var user = users.SingleOrDefault();
                if (user == null)
                {
                    throw new NotFoundException($"User with id {userId} could not be found.");
                }

                // Only users of type "CyveTor" may have their email changed. A user of any other
                // type is reported as not found, even though a record exists.
                if (user.UserType != "CyveTor")
                {
                    throw new UserNotFoundException();
                }

                // The email is passed both as given and lower-cased, so a null email throws here.
                user = user.Update(email, user.Name, email.ToLower());
                // A user that has a password gets two freshly generated tokens, each encrypted
                // with TripleDesCipher, while the existing password is kept.
                if (user.Password != null)
                {
                    user = user.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
                }

                await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
                _logger.LogInformation($"User updated: {user.UserId}" +
                                       $",{user.UserKey}" +
                                       $",{user.Username}");

            }
        }

        public async Task<bool> IsUserAllowedOperationAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken)
        {
            string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            // The allowed operations depend on the authentication type, on who is asking and on
            // the license headroom, so the same target user can get different answers for
            // different callers.
            var usersAllowedOperationsBuilder = new UsersAllowedOperationsBuilder(
                        new UserAllowedOperationsBuilder(
                            authenticationType,
                            currentUserId,isUserCountBelowLicenseLimit
                        )
            );
             
            return usersAllowedOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }

        public async Task<ServerUser> CreateUserAsync(Shared.Users.IUserSource cyveTorUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.CreateUserAsync"))
            {
                // The cast throws if the source is not a CyveTorUser.
                var user = (Shared.Users.CyveTorUser)cyveTorUser;
                // The user is rejected before any encryption or database work if the lock secret
                // or username is empty or the email fails validation.
                if (string.IsNullOrEmpty(user.LockSecret) ||
                    string.IsNullOrEmpty(user.Username) ||
                    !user.ValidateEmail())
                {
                    throw new ArgumentException("CreateUser arguments are invalid or missing.");
                }

                string secret = TripleDesCipher.Encrypt(user.LockSecret);
                Shared.Users.ServerUser serverUser = ServerUser.CreateNew("CyveTor", user.UserKey, user.Username, user.DisplayName, null, null, null, secret, 1, null);
                bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                // Reaching the license limit does not stop creation. The new user is archived and
                // still saved.
                if (!isUserCountBelowLicenseLimit)
                {
                    serverUser = serverUser.Archive();
                }

                serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
                return serverUser;
            }
        }

        public async Task<ServerUser> DeleteUserAsync(Shared.Users.ServerUser serverUser, CancellationToken cancellationToken)
        {
            // The user is matched by type and key rather than by id.
            ServerUser[] userResult = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = userResult.SingleOrDefault();
            if (user == null)
            {
                // Returns null when no user matches, instead of throwing.
                return null;
            }

            // Deleting a user deactivates the stored record and saves it.
            var disabledUser = user.Deactivate();
            return await _userDatabase.SaveAsync(disabledUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
