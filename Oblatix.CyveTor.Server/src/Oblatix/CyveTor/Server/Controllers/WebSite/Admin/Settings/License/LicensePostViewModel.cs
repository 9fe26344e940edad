/*
 * Body of the license POST; the type chooses between license and trial.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicensePostViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
    }
}
