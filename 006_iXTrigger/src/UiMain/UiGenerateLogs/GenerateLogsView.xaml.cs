using System.Windows.Controls;

namespace iXTrigger.UiMain.UiGenerateLogs
{
    public partial class GenerateLogsView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; bindings come from the view model.
        /// </summary>
        public GenerateLogsView()
        {
            InitializeComponent();
        }
    }
}
