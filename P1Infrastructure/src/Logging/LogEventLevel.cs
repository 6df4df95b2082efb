/*
 * Lists log severities in ascending order, from Verbose at zero to Fatal at five.
 */
namespace P1Infrastructure.Logging
{
    public enum LogEventLevel
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
