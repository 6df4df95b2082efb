using System;
using System.Collections.Generic;
using P1Infrastructure.DataEvents;

namespace InSight.EventGroups
{
    /// <summary>
    /// The persisted camera settings and camera screen options, each an observable value that
    /// DataEventStorage keeps.
    /// </summary>
    public class CameraEventGroup
    {
        public DataEvent<bool> AddCapturedImagesToProject { get; } = new DataEvent<bool>(true);

        /// <summary>
        /// The network cameras the user added: (name, IP address).
        /// </summary>
        public DataEvent<List<Tuple<string, string>>> IpCameraList { get; } = new DataEvent<List<Tuple<string, string>>>(new List<Tuple<string, string>>());

        /// <summary>
        /// Ids of the cameras that get a tab and a connection.
        /// </summary>
        public DataEvent<List<string>> ExpectedCameraList { get; } = new DataEvent<List<string>>(new List<string>());

        public DataEvent<uint> CaptureIntervalMs { get; } = new DataEvent<uint>(2000);
        public DataEvent<uint> CaptureIntervalMinMs { get; } = new DataEvent<uint>(500);
        public DataEvent<uint> CaptureIntervalMaxMs { get; } = new DataEvent<uint>(60000);

        public DataEvent<bool> AutoExpect { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> UiShowAdvancedSettings { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> LinkEnabled { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> EnableIntervalTriggering { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> KeepAutoExposureImages { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> EnableImageIdLog { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> EnableExifLog { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> EnableHwSynchronization { get; } = new DataEvent<bool>(false);

        /// <summary>
        /// Number of camera tiles the review shows at once: 1 or 4.
        /// </summary>
        public DataEvent<int> Layout { get; } = new DataEvent<int>(1);
        public DataEvent<bool> ShowFocusControls { get; } = new DataEvent<bool>(true);

        /// <summary>
        /// Id of the camera whose trigger output releases the others when hardware synchronization is on.
        /// </summary>
        public DataEvent<string> LeadCamera { get; } = new DataEvent<string>("");
        public DataEvent<bool> GpsTimeIsUTC { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> EnableNoGpsAlarm { get; } = new DataEvent<bool>(true);

        public DataEvent<bool> InvertIsoControl { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> InvertAvControl { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> InvertTvControl { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> InvertExposureCompensationControl { get; } = new DataEvent<bool>(false);
    }
}
