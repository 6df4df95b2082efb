/*
 * Code-behind of the licence view; it only loads its XAML.
 */
namespace InSight.UiLicense
{
    public partial class LicenseView
    {
        public LicenseView()
        {
            InitializeComponent();
        }
    }
}
