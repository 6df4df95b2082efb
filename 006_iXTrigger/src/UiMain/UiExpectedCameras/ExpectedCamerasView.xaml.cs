using System.Windows.Controls;

namespace iXTrigger.UiMain.UiExpectedCameras
{
    public partial class ExpectedCamerasView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; bindings come from the view model.
        /// </summary>
        public ExpectedCamerasView()
        {
            InitializeComponent();
        }
    }
}
