/*
 * Code-behind of the HelpView control; it only loads its XAML markup.
 */
namespace InSight.UiMain.UiHelpView
{
    public partial class HelpView
    {
        public HelpView()
        {
            InitializeComponent();
        }
    }
}
