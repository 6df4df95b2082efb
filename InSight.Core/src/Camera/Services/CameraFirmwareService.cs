namespace InSight.Camera.Services
{
    /// <summary>
    /// The service for the cameras' firmware, made once by CameraServicesFactory.
    /// </summary>
    public class CameraFirmwareService
    {
    }
}
