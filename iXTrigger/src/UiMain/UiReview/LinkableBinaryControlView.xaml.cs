/*
 * Code-behind for a view that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace iXTrigger.UiMain.UiReview
{
    public partial class LinkableBinaryControlView : UserControl
    {
        public LinkableBinaryControlView()
        {
            InitializeComponent();
        }
    }
}
