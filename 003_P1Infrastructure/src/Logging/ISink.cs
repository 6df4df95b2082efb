using Serilog;
using Serilog.Events;

namespace P1Infrastructure.Logging
{
    public interface ISink
    {
        /// <summary>
        /// Receives Serilog's own LogEvent, not this project's LogEventLevel scale.
        /// </summary>
        void Emit(LogEvent logEvent);
    }
}
