/*
 * Represents a Windows account as a user source keyed by its security identifier string, with the
 * account name as its username. An optional delegate, given the SID and a token, supplies a
 * display name when user details are built; without it the display name stays null. Create builds
 * an instance from a WindowsIdentity and refuses null or anonymous identities.
 */
using System.Collections.Immutable;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IUserSource
    {
        private readonly Func<string, CancellationToken, Task<string>> _getDisplayNameBySidAsync;
        public string UserType => "Windows";
        public string UserKey { get; }
        public string Username { get; }

        public WindowsUser(
            string securityId,
            string username,
            Func<string, CancellationToken, Task<string>> getDisplayNameBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
        }

        public static WindowsUser Create(
            WindowsIdentity windowsIdentity,
            Func<string, CancellationToken, Task<string>> getDisplayNameBySidAsync = null)
        {
            if (windowsIdentity == null)
                throw new ArgumentNullException(nameof(windowsIdentity));
            if (windowsIdentity.User == null)
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

            return new WindowsUser(
                windowsIdentity.User.ToString(), 
                windowsIdentity.Name, 
                getDisplayNameBySidAsync);
        }

        /// <summary>
        /// The delegate gets a token that cancels when the caller's token does or when the timeout
        /// elapses, whichever comes first; with a 5-second timeout the token cancels after 5
        /// seconds even if the caller waits longer, which ends the lookup only if the delegate
        /// honors the token.
        /// </summary>
        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            string displayName = null;
            if (_getDisplayNameBySidAsync != null)
            {
                using (var timeoutTokenSource = new CancellationTokenSource())
                using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutTokenSource.Token))
                {
                    timeoutTokenSource.CancelAfter(timeout);
                    displayName = await _getDisplayNameBySidAsync(
                        UserKey,
                        linkedTokenSource.Token);
                }
            }

            return new UserDetails(
                new[] { UserType },
                UserKey,
                Username,
                new Dictionary<string, string>(0),
                ImmutableList<string>.Empty,
                displayName);
        }
    }
}
