using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace P1WindowsFoundation.UiResourceMonitor
{
    /// <summary>
    /// Interaction logic for ResourceMonitorView.xaml
    /// </summary>
    public partial class ResourceMonitorView : UserControl
    {
        /// <summary>
        /// Code-behind only builds the XAML tree; all other behaviour lives in the markup and its
        /// bound view model.
        /// </summary>
        public ResourceMonitorView()
        {
            InitializeComponent();
        }
    }
}
