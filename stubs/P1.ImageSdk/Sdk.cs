// Stand-in for the vendor raw-image SDK (P1.ImageSdk), which can't be had here: the SDK-wide
// statics. Version, build hash and build date are those of this stand-in assembly. There is no
// GPU here, so CUDA is reported unsupported and selecting it throws.
using System.Reflection;

namespace P1.ImageSdk
{
    public static class Sdk
    {
        public enum Architecture
        {
            CPU,
            CUDA,
            Cpu = CPU,
            SSE2 = CPU,
            Cuda = CUDA,
            Accelerated = CUDA
        }

        public enum LogMessageLevel
        {
            Error,
            Warning,
            Information,
            Debug,
            Info = Information
        }

        private const string NoCudaReason = "No CUDA device: this SDK stand-in runs on the CPU only";

        private static readonly object _lock = new();
        private static bool _initialized;
        private static Architecture _architecture = Architecture.CPU;
        private static int _threadPoolThreadCount = Environment.ProcessorCount;
        private static Action<LogMessageLevel, string>? _loggingHandler;

        public static void Initalize()
        {
            lock (_lock)
            {
                _initialized = true;
            }
            Log(LogMessageLevel.Information, $"Initialized, version {GetVersion()}, architecture {_architecture}");
        }

        public static Version GetVersion()
        {
            return typeof(Sdk).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// The commit part of the assembly's informational version ("1.0.0+hash"), or "" when
        /// the build recorded none.
        /// </summary>
        public static string GetBuildHash()
        {
            var informational = typeof(Sdk).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            int plus = informational.IndexOf('+');
            return plus < 0 ? "" : informational.Substring(plus + 1);
        }

        public static string GetBuildDate()
        {
            var location = typeof(Sdk).Assembly.Location;
            return string.IsNullOrEmpty(location) ? "" : File.GetLastWriteTimeUtc(location).ToString("yyyy-MM-dd");
        }

        public static bool IsCudaSupported(out string reason)
        {
            reason = NoCudaReason;
            return false;
        }

        public static void SetArchitecture(Architecture architecture)
        {
            lock (_lock)
            {
                if (!_initialized)
                {
                    throw new InvalidOperationException("Sdk.Initalize must be called before SetArchitecture");
                }
                if (architecture != Architecture.CPU)
                {
                    throw new NotSupportedException($"Architecture {architecture} is not available. {NoCudaReason}");
                }
                _architecture = architecture;
            }
            Log(LogMessageLevel.Information, $"Architecture set to {architecture}");
        }

        public static void SetLoggingHandler(Action<LogMessageLevel, string> handler)
        {
            _loggingHandler = handler;
        }

        public static void SetThreadPoolThreadCount(int count)
        {
            if (count < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, "At least one thread is needed");
            }
            _threadPoolThreadCount = count;
            Log(LogMessageLevel.Debug, $"Thread pool size set to {_threadPoolThreadCount}");
        }

        private static void Log(LogMessageLevel level, string message)
        {
            _loggingHandler?.Invoke(level, message);
        }
    }
}
