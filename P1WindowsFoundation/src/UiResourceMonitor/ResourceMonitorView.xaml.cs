/*
 * Code-behind for the resource monitor view, which only builds the control's elements defined in
 * its XAML.
 */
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
        public ResourceMonitorView()
        {
            InitializeComponent();
        }
    }
}
