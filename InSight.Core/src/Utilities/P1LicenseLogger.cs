using P1License;
using Logger = P1Infrastructure.Logging.Logger;

namespace InSight.Utilities
{
    /// <summary>
    /// Passes the licence library's messages on to the application log.
    /// </summary>
    public class P1LicenseLogger : ILicenseLogger
    {
        public void LogDebug(string message)
        {
            Logger.LogDebug("P1License: " + message);
        }

        public void LogWarning(string message)
        {
            Logger.LogWarning("P1License: " + message);
        }
    }
}
