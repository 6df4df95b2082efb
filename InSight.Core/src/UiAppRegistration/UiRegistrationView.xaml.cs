/*
 * Code-behind of the registration user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace InSight.UiAppRegistration
{
    public partial class UiRegistrationView : UserControl
    {
        public UiRegistrationView()
        {
            InitializeComponent();
        }
    }
}
