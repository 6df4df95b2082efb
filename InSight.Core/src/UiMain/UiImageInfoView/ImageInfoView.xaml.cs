/*
 * Code-behind of the ImageInfoView control; it only loads its XAML markup.
 */
namespace InSight.UiMain.UiImageInfoView
{
    public partial class ImageInfoView
    {
        public ImageInfoView()
        {
            InitializeComponent();
        }
    }
}
