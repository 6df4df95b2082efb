/*
 * Code-behind for a view that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace iXTrigger.UiMain.UiReview
{
    public partial class LinkableControlView : UserControl
    {
        public LinkableControlView()
        {
            InitializeComponent();
        }
    }
}
