using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiCommon;

namespace P1WindowsFoundation.Window
{
    /// <summary>
    /// A plain top-level window around any content view model.
    /// </summary>
    public class UiWindowViewModel : UiWindow
    {
        public UiWindowViewModel(IPreviewKeyboardHandler keyboardHandler, string windowId, string title, object content)
            : base(windowId, title, keyboardHandler)
        {
            WindowContent = content;
        }

        public object WindowContent { get; }
    }
}
