// Stand-in for the camera device SDK (P1.CameraSdk), which can't be had here: the handle of an
// opened camera. No camera is attached, so Sdk never hands one out; had it done so, every device
// operation would report the camera as gone, and none of its events is ever raised.
namespace P1.CameraSdk
{
    public sealed class Camera : IDisposable
    {
        internal Camera(CameraInfo info)
        {
            SerialNumber = info.SerialNumber;
            Name = info.Name;
        }

        public string SerialNumber { get; }
        public string Name { get; }

#pragma warning disable CS0067 // no device stands behind a handle to raise these
        /// <summary>Raised with the id of a property whose value the camera changed.</summary>
        public event Action<uint>? PropertyChanged;
        public event Action<bool>? ReadyForCaptureChanged;
        /// <summary>Raised when a captured image is stored in the camera and can be downloaded.</summary>
        public event Action<CapturedImage>? ImageAvailable;
        public event Action? Disconnected;
#pragma warning restore CS0067

        public bool IsReadyForCapture => false;

        public bool HasProperty(uint propertyId)
        {
            throw Gone();
        }

        public PropertyValue GetProperty(uint propertyId)
        {
            throw Gone();
        }

        public PropertyRange GetPropertyRange(uint propertyId)
        {
            throw Gone();
        }

        public void SetProperty(uint propertyId, PropertyValue value)
        {
            throw Gone();
        }

        /// <summary>Releases the shutter; the image is announced through ImageAvailable.</summary>
        public void TriggerCapture()
        {
            throw Gone();
        }

        public void DownloadImage(CapturedImage image, string path)
        {
            throw Gone();
        }

        /// <summary>Copies the camera's log files into folder and returns their paths.</summary>
        public IReadOnlyList<string> DownloadLogs(string folder)
        {
            throw Gone();
        }

        public void Close()
        {
            _closed = true;
        }

        public void Dispose()
        {
            Close();
        }

        private CameraSdkException Gone()
        {
            return new CameraSdkException(_closed ? $"Camera {SerialNumber} was closed" : $"Camera {SerialNumber} is not connected");
        }

        private bool _closed;
    }

    public sealed class CapturedImage
    {
        public CapturedImage(string fileName, int sequenceNumber)
        {
            FileName = fileName;
            SequenceNumber = sequenceNumber;
        }

        public string FileName { get; }
        public int SequenceNumber { get; }
    }
}
