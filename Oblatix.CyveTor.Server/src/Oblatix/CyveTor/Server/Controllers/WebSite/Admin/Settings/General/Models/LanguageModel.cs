namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models
{
    /// <summary>
    /// A language by culture code (ShortName) and English name (LongName).
    /// </summary>
    public class LanguageModel
    {
        public string ShortName { get; set; }
        public string LongName { get; set; }
    }
}
