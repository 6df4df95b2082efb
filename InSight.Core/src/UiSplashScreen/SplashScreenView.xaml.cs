/*
 * Code-behind for the splash window; it only loads its XAML layout.
 */
using System.Windows;

namespace InSight.UiSplashScreen
{
    public partial class SplashScreenView : Window
    {
        public SplashScreenView()
        {
            InitializeComponent();
        }
    }
}
