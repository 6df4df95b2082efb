/*
 * Code-behind of the SettingsView control; it only loads its XAML markup.
 */
namespace InSight.UiMain.UiSettingsView
{
    public partial class SettingsView
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
