/*
 * Code-behind for the expected cameras control; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace iXTrigger.UiMain.UiExpectedCameras
{
    public partial class ExpectedCamerasView : UserControl
    {
        public ExpectedCamerasView()
        {
            InitializeComponent();
        }
    }
}
