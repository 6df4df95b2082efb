using System.Security.Cryptography;


namespace P1Infrastructure.Utils
{
    /// <summary>
    /// Mutable value type: assigning or passing it copies all five public fields.
    /// </summary>
    public struct ApplicationVersion
    {
        public int major;
        public int minor;
        public int build;
        public string releaseType;
        public string copyright;

    }
}
