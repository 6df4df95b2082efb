namespace InSight.Camera.Services
{
    /// <summary>
    /// The service for setting the cameras' clocks, made once by CameraServicesFactory. The camera
    /// screens are handed it and only pass it on.
    /// </summary>
    public class CameraTimeSyncService
    {
    }
}
