/*
 * Code-behind of the alarm view; it only loads its XAML.
 */
namespace InSight.UIAlarms
{
    public partial class AlarmView
    {
        public AlarmView()
        {
            InitializeComponent();
        }
    }
}
