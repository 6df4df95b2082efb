/*
 * Code-behind for the camera settings control; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace iXTrigger.UiMain.UiCameraSettings
{
    public partial class CameraSettingsView : UserControl
    {
        public CameraSettingsView()
        {
            InitializeComponent();
        }
    }
}
