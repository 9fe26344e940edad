/*
 * Resolves Windows accounts by name or by security identifier into WindowsUser instances and looks
 * up their display names. Both lookups translate to an NTAccount to get the account name and wire
 * GetDisplayNameAsync into the resulting user, so its details can include a display name. Display
 * names are searched first on the local machine and then in the domain, on a thread-pool thread.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Windows;

namespace Oblatix.CyveTor.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        [SupportedOSPlatform("windows")]
        public WindowsUser Find(string username)
        {
            // Names without a backslash or an at sign get the machine's NetBIOS domain as a
            // prefix, so name becomes DOMAIN\name; qualified names are used as given.
            var fullUsername = username.Contains('\\') || username.Contains('@')
                ? username
                : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
            var ntAccount = new NTAccount(fullUsername);
            try
            {
                return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
            }
            catch (SystemException)
            {
                // Any SystemException from translation, such as an unmapped account, is reported
                // as not found.
                return null;
            }
        }

        [SupportedOSPlatform("windows")]
        public WindowsUser FindBySecurityId(string securityIdentifier)
        {
            // An unmapped SID returns null; a malformed string throws from the SecurityIdentifier
            // constructor.
            return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
        }

        [SupportedOSPlatform("windows")]
        public Task<string> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            return Task.Run(
                () =>
                {
                    // The try also covers the cancellation checks, so a cancellation after the
                    // work starts is logged and yields null rather than a cancelled task.
                    try
                    {
                        var contexts = new[] { ContextType.Machine, ContextType.Domain };

                        foreach (var contextType in contexts)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            var displayName = GetDisplayName(securityIdentifier, contextType);

                            cancellationToken.ThrowIfCancellationRequested();

                            if (displayName != null)
                                return displayName;
                        }
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                    }
                    return null;
                },
                cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private string GetDisplayName(string identifier, ContextType type)
        {
            try
            {
                using var context = new PrincipalContext(type);
                using var user = UserPrincipal.FindByIdentity(context, identifier);
                if (user != null)
                {
                    return user.DisplayName;
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser FindByIdentityReference(IdentityReference identityReference)
        {
            try
            {
                var ntAccount = identityReference.Translate(typeof(NTAccount));
                return new WindowsUser(
                    identityReference.ToString(), 
                    ntAccount.Value, 
                    GetDisplayNameAsync);
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}
