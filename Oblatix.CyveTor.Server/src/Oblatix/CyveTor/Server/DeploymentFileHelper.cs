using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Prepares deployment and licensing settings on their way into and out of the stored settings.
/// </summary>
public static class DeploymentFileHelper
{
    /// <summary>
    /// The licence is stored encrypted, as the server's other secrets.
    /// </summary>
    public static void ApplyLicensing(ClientSettingsLicensingDto licensing)
    {
        if (licensing.License != null)
            licensing.License = TripleDesCipher.Encrypt(licensing.License);
    }

    /// <summary>
    /// Reads back the licence that ApplyLicensing stored.
    /// </summary>
    public static void ufv(ClientSettingsLicensingDto? licensing)
    {
        if (licensing?.License != null)
            licensing.License = TripleDesCipher.Decrypt(licensing.License);
    }

    /// <summary>
    /// For the browser (forBrowser true) the stored client password is left out; read for the
    /// server's own use, the content stays whole.
    /// </summary>
    public static void ProcessDeploymentContent(DeploymentFileDto? deploymentFile, bool forBrowser)
    {
        if (forBrowser && deploymentFile?.Server != null)
            deploymentFile.Server.Password = null;
    }

    /// <summary>
    /// A deployment file must set a server or a data folder.
    /// </summary>
    public static void AssertExists(DeploymentFileDto deploymentFile)
    {
        if (deploymentFile.Server == null && deploymentFile.Paths == null)
            throw new ArgumentValidationException("The deployment file holds no settings.");
    }

    /// <summary>
    /// Marks a stored legacy deployment file as forced on the trackers; for the browser
    /// (forBrowser true) without its passwords.
    /// </summary>
    public static void AddForceConfig(JsonDeploymentFile deploymentFile, bool forBrowser)
    {
        deploymentFile._override = "forbid";
        if (!forBrowser)
            return;
        if (deploymentFile.Server != null)
            deploymentFile.Server.Password = null;
        if (deploymentFile.Database != null)
            deploymentFile.Database.Password = null;
    }

    /// <summary>
    /// The force mark is not stored; AddForceConfig adds it where the file is read.
    /// </summary>
    public static void RemoveForceConfigOnSetup(JsonDeploymentFile deploymentFile)
    {
        deploymentFile._override = null;
    }
}
