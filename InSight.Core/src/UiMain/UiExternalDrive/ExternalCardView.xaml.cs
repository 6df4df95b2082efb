/*
 * Code-behind of the ExternalCardView control; it only loads its XAML markup.
 */
namespace InSight.UiMain.UiExternalDrive
{
    public partial class ExternalCardView
    {
        public ExternalCardView()
        {
            InitializeComponent();
        }
    }
}
