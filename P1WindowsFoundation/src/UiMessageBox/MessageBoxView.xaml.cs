/*
 * Code-behind of the message box view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace P1WindowsFoundation.UiMessageBox
{
    public partial class MessageBoxView : UserControl
    {
        public MessageBoxView()
        {
            InitializeComponent();
        }
    }
}
