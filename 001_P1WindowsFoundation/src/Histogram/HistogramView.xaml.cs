using System.Windows.Controls;

namespace P1WindowsFoundation.Histogram
{
    /// <summary>
    /// Interaction logic for HistogramView.xaml
    /// </summary>
    public partial class HistogramView : UserControl
    {
        /// <summary>
        /// The view holds no content; the markup declares an empty control.
        /// </summary>
        public HistogramView()
        {
            InitializeComponent();
        }
    }
}
