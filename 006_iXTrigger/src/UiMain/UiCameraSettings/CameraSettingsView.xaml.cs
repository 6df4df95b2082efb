using System.Windows.Controls;

namespace iXTrigger.UiMain.UiCameraSettings
{
    public partial class CameraSettingsView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; bindings come from the view model.
        /// </summary>
        public CameraSettingsView()
        {
            InitializeComponent();
        }
    }
}
