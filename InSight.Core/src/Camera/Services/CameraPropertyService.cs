namespace InSight.Camera.Services
{
    /// <summary>
    /// The service for the cameras' properties, made once by CameraServicesFactory.
    /// </summary>
    public class CameraPropertyService
    {
    }
}
