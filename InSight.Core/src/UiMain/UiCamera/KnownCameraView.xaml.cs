/*
 * Code-behind of one known camera list entry; only loads its declared layout.
 */
using System.Windows.Controls;

namespace InSight.UiMain.UiCamera
{
    public partial class KnownCameraView : UserControl
    {
        public KnownCameraView()
        {
            InitializeComponent();
        }
    }
}
