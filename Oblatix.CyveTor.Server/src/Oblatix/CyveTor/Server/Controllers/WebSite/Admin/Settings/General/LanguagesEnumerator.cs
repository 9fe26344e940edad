using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.CyveTor.Server.TranslationServices;
using System.Linq;
using Microsoft.Extensions.Logging;
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General
{
    /// <summary>
    /// Lists the interface languages that have translations, as culture code plus English name for
    /// the admin settings page.
    /// </summary>
    public class LanguagesEnumerator
    {
        private readonly TranslationService _translationService;
        private readonly ILogger<LanguagesEnumerator> _logger;

        public LanguagesEnumerator(TranslationService translationService, ILogger<LanguagesEnumerator> logger)
        {
            _translationService = translationService;
            _logger = logger;
        }

        public LanguageModel[] GetAllLanguages()
        {
            // Invalid codes become null and are filtered out before mapping; the result is ordered
            // by English name, not by code.
            return _translationService.GetLanguages()
                .Select(GetCultureInfo)
                .Where(a => a != null)
                .Select(a => new LanguageModel{ShortName = a.Name, LongName = a.EnglishName })
                .OrderBy(a => a.LongName)
                .ToArray();
        }

        private System.Globalization.CultureInfo GetCultureInfo(string cultureName)
        {
            try
            {
                return System.Globalization.CultureInfo.GetCultureInfo(cultureName);
            }
            catch (Exception e)
            {
                // An unrecognized code is logged and skipped rather than thrown, so one bad
                // translation entry cannot break the whole list.
                _logger.LogError(e, "Culture for file '" + cultureName + "' not found.");
                return null;
            }
        }
    }
}
