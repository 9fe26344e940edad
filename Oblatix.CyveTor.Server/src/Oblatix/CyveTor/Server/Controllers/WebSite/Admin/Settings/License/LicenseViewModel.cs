/*
 * Data returned by the license GET; trial responses fill only type and quantity, keyed licenses
 * also fill name, key and upgrade date.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
    }
}
