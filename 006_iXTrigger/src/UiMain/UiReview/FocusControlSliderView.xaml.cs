using System.Windows.Controls;
using InSight.UiMain.UiReview;

namespace iXTrigger.UiMain.UiReview
{
    public partial class FocusControlSliderView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML markup; the view model is bound from outside.
        /// </summary>
        public FocusControlSliderView()
        {
            InitializeComponent();
        }
    }
}
