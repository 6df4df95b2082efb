/*
 * Code-behind of the CopyView control; it only loads its XAML markup.
 */
namespace InSight.UiMain.UiCopyView
{
    public partial class CopyView
    {
        public CopyView()
        {
            InitializeComponent();
        }
    }
}
