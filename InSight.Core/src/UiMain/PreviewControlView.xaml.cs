/*
 * Code-behind of the preview status control; only loads its declared layout.
 */
namespace InSight.UiMain
{
    public partial class PreviewControlView
    {
        public PreviewControlView()
        {
            InitializeComponent();
        }
    }
}
