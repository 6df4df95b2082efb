/*
 * Code-behind for the log generation control; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace iXTrigger.UiMain.UiGenerateLogs
{
    public partial class GenerateLogsView : UserControl
    {
        public GenerateLogsView()
        {
            InitializeComponent();
        }
    }
}
