/*
 * Code-behind of the process buttons control; only loads its declared layout.
 */
namespace InSight.UiMain
{
    public partial class ProcessControlView
    {
        public ProcessControlView()
        {
            InitializeComponent();
        }
    }
}
