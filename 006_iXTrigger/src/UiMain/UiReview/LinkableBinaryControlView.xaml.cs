using System.Windows.Controls;

namespace iXTrigger.UiMain.UiReview
{
    public partial class LinkableBinaryControlView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML markup; the view model is bound from outside.
        /// </summary>
        public LinkableBinaryControlView()
        {
            InitializeComponent();
        }
    }
}
