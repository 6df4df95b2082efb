namespace InSight.Camera.Services
{
    /// <summary>
    /// The service for the cameras' properties, made once by CameraServicesFactory. The camera
    /// screens are handed it and only pass it on.
    /// </summary>
    public class CameraPropertyService
    {
    }
}
