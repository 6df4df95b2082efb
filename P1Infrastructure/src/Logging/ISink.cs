/*
 * Declares one method that receives Serilog log events one at a time.
 */
using Serilog;
using Serilog.Events;

namespace P1Infrastructure.Logging
{
    public interface ISink
    {
        void Emit(LogEvent logEvent);
    }
}
