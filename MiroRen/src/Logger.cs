/*
 * Static wrapper over one shared ILogger. Until Setup stores an instance, every Log call is
 * skipped by the null-conditional call.
 */
using Microsoft.Extensions.Logging;

namespace MiroRen;

public static class Logger
{
    private static ILogger? _logger;

    public static void Setup(ILogger logger)
    {
        _logger = logger;
    }

    public static void LogDebug(string msg) => _logger?.LogDebug(msg);
    public static void LogInformation(string msg) => _logger?.LogInformation(msg);
    public static void LogWarning(string msg) => _logger?.LogWarning(msg);
    public static void LogError(string msg) => _logger?.LogError(msg);
}
