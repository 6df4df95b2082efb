namespace InSight.UiMain.UiAerial
{
    /// <summary>
    /// The page of all camera tabs together.
    /// </summary>
    public class AerialAllCameraViewModel
    {
    }
}
