namespace InSight.Camera.Services
{
    /// <summary>
    /// The service for setting the cameras' clocks, made once by CameraServicesFactory.
    /// </summary>
    public class CameraTimeSyncService
    {
    }
}
