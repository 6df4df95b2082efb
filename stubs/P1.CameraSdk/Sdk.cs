// Stand-in for the camera device SDK (P1.CameraSdk), which can't be had here. No camera is
// attached: discovery finds none, a USB camera can't be opened and an IP camera can't be reached.
// Nothing here touches the network or any device.
using System.Net;
using System.Reflection;

namespace P1.CameraSdk
{
    public sealed class Sdk
    {
        private Sdk()
        {
        }

        public static Sdk Get { get; } = new Sdk();

        public Version GetVersion()
        {
            return typeof(Sdk).Assembly.GetName().Version ?? new Version(0, 0, 0);
        }

        /// <summary>
        /// The source revision the stand-in was built from (the part after '+' of its
        /// informational version), empty when the build recorded none.
        /// </summary>
        public string GetBuildHash()
        {
            var version = typeof(Sdk).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            var plus = version.IndexOf('+');
            return plus < 0 ? "" : version.Substring(plus + 1);
        }

        public string GetBuildDate()
        {
            var location = typeof(Sdk).Assembly.Location;
            return string.IsNullOrEmpty(location) || !File.Exists(location) ? "" : File.GetLastWriteTimeUtc(location).ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// The cameras attached by USB. The stand-in has no USB bus with cameras on it.
        /// </summary>
        public IReadOnlyList<CameraInfo> FindUsbCameras()
        {
            return Array.Empty<CameraInfo>();
        }

        public Camera OpenUsbCamera(string serialNumber)
        {
            throw new CameraSdkException($"No USB camera with serial number {serialNumber} is attached");
        }

        /// <summary>
        /// Fails as for a camera that does not answer: the stand-in has no camera on any network.
        /// </summary>
        public Camera OpenIpCamera(string ipAddress)
        {
            if (!IPAddress.TryParse(ipAddress, out _))
            {
                throw new CameraSdkException($"\"{ipAddress}\" is not an IP address");
            }
            throw new CameraSdkException($"No camera answers at {ipAddress}");
        }
    }

    public sealed class CameraInfo
    {
        public CameraInfo(string serialNumber, string name)
        {
            SerialNumber = serialNumber;
            Name = name;
        }

        public string SerialNumber { get; }
        public string Name { get; }
    }

    public class CameraSdkException : Exception
    {
        public CameraSdkException(string message)
            : base(message)
        {
        }
    }
}
