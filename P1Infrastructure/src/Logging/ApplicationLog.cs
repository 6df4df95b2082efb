using System.Collections.Concurrent;
using System.Collections.Generic;
using Serilog;
using Serilog.Extensions.Logging;

namespace P1Infrastructure.Logging
{
    /// <summary>
    /// A named file log; Logs holds every log by name ("Main" is the application's log). _mslog is
    /// the same log as a Microsoft.Extensions.Logging logger for libraries that take one.
    /// </summary>
    public class ApplicationLog
    {
        public static IDictionary<string, ApplicationLog> Logs { get; } = new ConcurrentDictionary<string, ApplicationLog>();

        public Microsoft.Extensions.Logging.ILogger _mslog;

        internal Serilog.Core.Logger SerilogLogger { get; }

        internal ApplicationLog(string name, string filePath, string prefix)
        {
            var template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] " +
                           (prefix ?? "").Replace("{", "{{").Replace("}", "}}") +
                           "{Message:l}{NewLine}{Exception}";
            SerilogLogger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(filePath, outputTemplate: template)
                .CreateLogger();
            _mslog = new SerilogLoggerFactory(SerilogLogger).CreateLogger(name);

            if (Logs.TryGetValue(name, out var previous))
            {
                previous.SerilogLogger.Dispose();
            }
            Logs[name] = this;
        }
    }
}
