/*
 * Passes the focus slider's preview left-button press to the data context when it is a
 * FocusControlSliderViewModel; any other data context ignores the press.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace iXTrigger.UiMain.UiReview
{
    public partial class FocusControlSliderView : UserControl
    {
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
