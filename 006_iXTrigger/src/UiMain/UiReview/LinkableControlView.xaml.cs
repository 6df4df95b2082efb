using System.Windows.Controls;

namespace iXTrigger.UiMain.UiReview
{
    public partial class LinkableControlView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML markup; the view model is bound from outside.
        /// </summary>
        public LinkableControlView()
        {
            InitializeComponent();
        }
    }
}
