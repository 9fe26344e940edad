namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Finds Windows accounts; Windows only.
/// </summary>
public interface IWindowsUserFinder
{
    WindowsUser Find(string username);
    WindowsUser FindBySecurityId(string securityIdentifier);
}
