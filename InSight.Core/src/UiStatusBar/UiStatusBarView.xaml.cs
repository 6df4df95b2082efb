/*
 * Code-behind for the messages window; it only loads its XAML layout.
 */
namespace InSight.UiStatusBar
{
    public partial class UiStatusBarView
    {
        public UiStatusBarView()
        {
            InitializeComponent();
        }
    }
}
