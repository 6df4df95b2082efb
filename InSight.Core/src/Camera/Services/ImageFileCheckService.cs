using System;
using System.IO;
using System.Threading.Tasks;
using InSight.Camera.Alarms;
using InSight.CaptureManagement;
using InSight.ImageFiles;

namespace InSight.Camera.Services
{
    /// <summary>
    /// Checks every image the cameras deliver: with EnableNoGpsCheck on, an image without a GPS
    /// position raises the camera's no-GPS alarm, and one with a position resets it.
    /// </summary>
    public class ImageFileCheckService
    {
        public const string NoGpsAlarmId = "NoGps";
        private const double CoordinateZeroLimit = 0.0001;
        private readonly CameraManager _cameraManager;

        public ImageFileCheckService(CameraManager cameraManager)
        {
            _cameraManager = cameraManager;
            cameraManager.CaptureManager.ImageReceived += OnImageReceived;
        }

        public bool EnableNoGpsCheck { get; set; }

        /// <summary>
        /// Missing coordinates are stored as 0, so a position counts as missing when latitude,
        /// longitude and altitude are all about 0.
        /// </summary>
        private static bool HasGpsPosition(ImageMetaData metaData)
        {
            return Math.Abs(metaData.Latitude) >= CoordinateZeroLimit || Math.Abs(metaData.Longitude) >= CoordinateZeroLimit ||
                   Math.Abs(metaData.Altitude) >= CoordinateZeroLimit;
        }

        private void OnImageReceived(CaptureImageReceivedEventArgs args)
        {
            if (!EnableNoGpsCheck)
            {
                return;
            }
            var source = _cameraManager.CameraList.TryGetValue(args.CameraId, out var cameraProxy) ? cameraProxy.NiceName : args.CameraId;
            Task.Run(() => CheckGps(_cameraManager.AlarmManager, source, args.FullPath));
        }

        private static void CheckGps(AlarmManager alarmManager, string source, string fullPath)
        {
            if (HasGpsPosition(new ImageMetaData(fullPath)))
            {
                alarmManager.ResetAlarm(source, NoGpsAlarmId);
            }
            else
            {
                alarmManager.RaiseAlarm(source, NoGpsAlarmId, "No GPS data in " + Path.GetFileName(fullPath));
            }
        }
    }
}
