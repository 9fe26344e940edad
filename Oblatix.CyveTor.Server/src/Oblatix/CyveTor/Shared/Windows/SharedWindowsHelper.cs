namespace Oblatix.CyveTor.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain that this machine's account belongs to.
    /// </summary>
    public static string GetMachineNetBiosDomain()
    {
        return Environment.UserDomainName;
    }
}
