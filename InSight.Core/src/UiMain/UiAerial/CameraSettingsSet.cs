namespace InSight.UiMain.UiAerial
{
    /// <summary>
    /// The one settings set the camera tabs of a camera settings page share.
    /// </summary>
    public class CameraSettingsSet
    {
    }
}
