/*
 * Adapts Caliburn.Micro's ILog to the application Logger, prefixing info and warning text with
 * "Cal:" and logging exceptions under a fixed message.
 */
using Caliburn.Micro;
using P1Infrastructure.Logging;
using System;

namespace P1WindowsFoundation.Logging
{
    // Caliburn logger routed to our logging framework
    public class CaliburnLogger : ILog
    {
        /// <summary>
        /// The type passed in is ignored, so all sources log alike.
        /// </summary>
        public CaliburnLogger(Type type)
        {
        }

        public void Error(Exception exception)
        {
            Logger.LogError("CaliburnException", exception);
        }

        public void Info(string format, params object[] args)
        {
            // string.Format throws if the format string names more placeholders than args
            // supplies.
            Logger.LogInformation("Cal:{0}", string.Format(format, args));
        }

        public void Warn(string format, params object[] args)
        {
            Logger.LogWarning("Cal:{0}", string.Format(format, args));
        }
    }
}
