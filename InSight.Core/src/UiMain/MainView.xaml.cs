/*
 * Code-behind of the main window; InitializeComponent builds its declared layout.
 */
using System.Windows;

namespace InSight.UiMain
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}
