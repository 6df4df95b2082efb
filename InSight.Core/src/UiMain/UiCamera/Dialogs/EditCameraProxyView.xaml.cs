/*
 * Code-behind of the network camera dialog; it only loads its declared layout.
 */
using System.Windows.Controls;

namespace InSight.UiMain.UiCamera.Dialogs
{
    public partial class EditCameraProxyView : UserControl
    {
        public EditCameraProxyView()
        {
            InitializeComponent();
        }
    }
}
