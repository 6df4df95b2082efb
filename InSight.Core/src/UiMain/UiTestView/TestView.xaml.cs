/*
 * Code-behind of the TestView control; it only loads its XAML markup.
 */
namespace InSight.UiMain.UiTestView
{
    public partial class TestView
    {
        public TestView()
        {
            InitializeComponent();
        }
    }
}
