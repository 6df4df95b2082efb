using System.Windows.Controls;
using System.Windows.Input;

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

        private void OnFocusSliderPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (DataContext as FocusControlSliderViewModel)?.OnFocusSliderPreviewMouseLeftButtonDown(sender, e);
        }
    }
}
