/*
 * Code-behind of the about page; only loads its declared layout.
 */
namespace InSight.UiMain.UiAboutView
{
    public partial class AboutView
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
