// Stand-in for the P1License licence library's logging hook: the library reports what it does
// through the logger the program sets.
namespace P1License
{
    public interface ILicenseLogger
    {
        void LogDebug(string message);

        void LogWarning(string message);
    }

    public static class Logger
    {
        internal static ILicenseLogger? Current { get; private set; }

        public static void SetLogger(ILicenseLogger logger)
        {
            Current = logger;
        }
    }
}
