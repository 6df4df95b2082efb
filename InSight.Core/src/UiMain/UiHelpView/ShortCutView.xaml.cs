/*
 * Code-behind of the ShortCutView control; it only loads its XAML markup.
 */
namespace InSight.UiMain.UiHelpView
{
    public partial class ShortCutView
    {
        public ShortCutView()
        {
            InitializeComponent();
        }
    }
}
