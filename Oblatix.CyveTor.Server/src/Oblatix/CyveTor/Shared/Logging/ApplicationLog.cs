using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.CyveTor.Shared.Logging;

/// <summary>
/// The log of code that has no logger of its own; the start points it at the application's
/// logging.
/// </summary>
public static class ApplicationLog
{
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void WriteError(Exception exception)
    {
        Logger.LogError(exception, "{Message}", exception.Message);
    }

    public static void WriteInfo(string message)
    {
        Logger.LogInformation("{Message}", message);
    }
}
