/*
 * Routes the program's log calls to the "Main" ApplicationLog. MainLogSetup creates the folder and
 * a new log under that name, which replaces and disposes any earlier one. Every Log method goes
 * through Write, which looks the log up on each call, so calls made before setup are dropped
 * silently.
 */
using System;
using System.IO;

namespace P1Infrastructure.Logging
{
    /// <summary>
    /// The application's log facade: writes to the "Main" ApplicationLog once MainLogSetup has run;
    /// before that messages are dropped. Arguments are applied with string.Format.
    /// </summary>
    public static class Logger
    {
        private const string MainLogName = "Main";

        public static void MainLogSetup(string folder, string prefix, string fileName)
        {
            Directory.CreateDirectory(folder);
            new ApplicationLog(MainLogName, Path.Combine(folder, fileName), prefix);
        }

        public static void LogDebug(string format, params object[] args)
        {
            Write(LogEventLevel.Debug, null, format, args);
        }

        public static void LogInformation(string format, params object[] args)
        {
            Write(LogEventLevel.Information, null, format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Write(LogEventLevel.Warning, null, format, args);
        }

        public static void LogError(string message)
        {
            Write(LogEventLevel.Error, null, message, null);
        }

        public static void LogError(string message, Exception exception)
        {
            Write(LogEventLevel.Error, exception, message, null);
        }

        private static void Write(LogEventLevel level, Exception exception, string format, object[] args)
        {
            if (!ApplicationLog.Logs.TryGetValue(MainLogName, out var log))
            {
                return;
            }
            // Arguments are applied only when there are some, so a message with braces and no
            // arguments is written as it is; ("{0} of {1}", 3, 5) gives "3 of 5".
            var text = args == null || args.Length == 0 ? format ?? "" : string.Format(format ?? "", args);
            // The finished text is the one property of a fixed template, so braces in it are not
            // read as Serilog placeholders.
            log.SerilogLogger.Write((Serilog.Events.LogEventLevel)level, exception, "{Message:l}", text);
        }
    }
}
