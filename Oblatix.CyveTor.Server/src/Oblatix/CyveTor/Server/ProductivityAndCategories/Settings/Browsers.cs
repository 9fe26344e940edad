/*
 * Decides whether an application key names a web browser by taking the key's process part and
 * looking it up in a fixed set of browser process names. Desktop and mobile package names are both
 * included.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public static class Browsers
{
    /// <summary>
    /// Each base name is expanded to three entries, such as "safari", "safari.exe" and
    /// "safari.app". Matching ignores case, so "Chrome.EXE" also counts as a browser.
    /// </summary>
    private static readonly IReadOnlySet<string> BrowserProcesses = new[]
            {
                "arc",
                "brave", "com.brave.browser",
                "chrome", "com.android.chrome",
                "firefox", "org.mozilla.firefox",
                "google chrome",
                "iexplore",
                "microsoft edge", "microsoftedge", "msedge", "com.microsoft.emmx",
                "opera", "com.opera.browser", "com.opera.gx",
                "safari",
                "vivaldi", "com.vivaldi.browser",
                "waterfox", "net.waterfox.android.release"
            }.SelectMany(a => new[] { a, $"{a}.exe", $"{a}.app" }).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static bool IsBrowser(string applicationKey)
    {
        return BrowserProcesses.Contains(GetProcess(applicationKey));
    }

    private static string GetProcess(string applicationKey)
    {
        // Only Item1 of SplitFirst(";") is used as the process name, so anything after the
        // separator has no effect on the lookup.
        return applicationKey.SplitFirst(";").Item1;
    }
}
