using Caliburn.Micro;

namespace InSight.UiImagesPanel
{
    /// <summary>
    /// The images panel; iXTrigger's bootstrapper registers it with its container and shows it
    /// nowhere.
    /// </summary>
    public class ImagesPanelViewModel : Screen
    {
    }
}
