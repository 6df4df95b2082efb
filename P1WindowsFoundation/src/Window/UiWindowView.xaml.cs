/*
 * Code-behind for a WPF user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace P1WindowsFoundation.Window
{
    public partial class UiWindowView : UserControl
    {
        public UiWindowView()
        {
            InitializeComponent();
        }
    }
}
