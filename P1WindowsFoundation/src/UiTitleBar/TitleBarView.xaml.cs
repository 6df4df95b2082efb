/*
 * Code-behind of the title bar view; besides loading its XAML, it lets a left-button drag on the
 * bar move the hosting window.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace P1WindowsFoundation.UiTitleBar
{
    public partial class TitleBarView : UserControl
    {
        public TitleBarView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Dragging the title bar moves its window.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                System.Windows.Window.GetWindow(this)?.DragMove();
            }
        }
    }
}
