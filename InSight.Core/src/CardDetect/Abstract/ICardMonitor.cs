using System;
using System.Collections.Generic;

namespace InSight.CardDetect.Abstract
{
    /// <summary>
    /// Watches for memory cards and USB drives being inserted or removed.
    /// </summary>
    public interface ICardMonitor
    {
        event EventHandler DeviceInserted;
        event EventHandler DeviceRemoved;

        void Start();
        void Stop();

        IEnumerable<DriveInformation> GetExternalDrives();
    }
}
