using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.Profiling;

public static class Profiler
{
    /// <summary>
    /// Times the work until the result is disposed and logs it at debug level.
    /// </summary>
    public static IDisposable Task(string name)
    {
        return new ProfilerTask(name, Stopwatch.StartNew());
    }

    private sealed record ProfilerTask(string Name, Stopwatch Stopwatch) : IDisposable
    {
        public void Dispose()
        {
            ApplicationLog.Logger.LogDebug("{Task} took {Milliseconds} ms", Name, Stopwatch.ElapsedMilliseconds);
        }
    }
}
