/*
 * Code-behind of the info bar view; it only loads its XAML.
 */
namespace InSight.UiMain
{
    public partial class InfoBarView
    {
        public InfoBarView()
        {
            InitializeComponent();
        }
    }
}
