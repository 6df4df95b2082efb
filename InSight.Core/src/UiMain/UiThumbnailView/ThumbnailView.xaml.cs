/*
 * Code-behind of the ThumbnailView user control; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace InSight.UiMain.UiThumbnailView
{
    public partial class ThumbnailView : UserControl
    {
        public ThumbnailView()
        {
            InitializeComponent();
        }
    }
}
