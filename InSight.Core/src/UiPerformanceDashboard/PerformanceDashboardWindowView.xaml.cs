/*
 * Code-behind for the performance dashboard window; it only loads its XAML layout.
 */
namespace InSight.UiPerformanceDashboard
{
    public partial class PerformanceDashboardWindowView
    {
        public PerformanceDashboardWindowView()
        {
            InitializeComponent();
        }
    }
}
