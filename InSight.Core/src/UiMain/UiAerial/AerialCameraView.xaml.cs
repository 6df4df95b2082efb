/*
 * Code-behind of one camera tab's view; only loads its declared layout.
 */
using System.Windows.Controls;

namespace InSight.UiMain.UiAerial
{
    public partial class AerialCameraView : UserControl
    {
        public AerialCameraView()
        {
            InitializeComponent();
        }
    }
}
