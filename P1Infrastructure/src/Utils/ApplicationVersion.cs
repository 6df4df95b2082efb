namespace P1Infrastructure.Utils
{
    public struct ApplicationVersion
    {
        public int major;
        public int minor;
        public int build;
        public string releaseType;
        public string copyright;
    }
}
