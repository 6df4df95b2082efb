/*
 * Code-behind of the hardware synchronization window; only loads its declared layout.
 */
namespace InSight.UiMain.UiCamera.Dialogs
{
    public partial class CameraHwSynchSetupView
    {
        public CameraHwSynchSetupView()
        {
            InitializeComponent();
        }
    }
}
