using System;

namespace P1Infrastructure.Utils
{
    /// <summary>
    /// The application's version; a missing version counts as 0.0.0.0.
    /// </summary>
    public static class SemanticVersion
    {
        public static Version Version { get; private set; } = new Version(0, 0, 0, 0);

        public static void InitVersion(Version version)
        {
            Version = version ?? new Version(0, 0, 0, 0);
        }
    }
}
