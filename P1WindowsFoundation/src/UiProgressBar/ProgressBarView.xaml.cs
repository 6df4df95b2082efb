/*
 * Code-behind of the progress bar view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace P1WindowsFoundation.UiProgressBar
{
    public partial class ProgressBarView : UserControl
    {
        public ProgressBarView()
        {
            InitializeComponent();
        }
    }
}
