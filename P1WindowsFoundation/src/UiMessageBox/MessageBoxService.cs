using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using P1Infrastructure.Localization;

namespace P1WindowsFoundation.UiMessageBox
{
    /// <summary>
    /// Shows message boxes as dialogs through the window manager, on the UI thread, with title and
    /// message localised under the given categories.
    /// </summary>
    public class MessageBoxService
    {
        private readonly IWindowManager _windowManager;
        private readonly string _titleCategory;
        private readonly string _messageCategory;

        public MessageBoxService(IWindowManager windowManager, string titleCategory, string messageCategory)
        {
            _windowManager = windowManager;
            _titleCategory = titleCategory;
            _messageCategory = messageCategory;
        }

        public async Task<MessageBoxResult> ShowAsync(string title, string message, MessageBoxButton buttons, object content)
        {
            var viewModel = new MessageBoxViewModel(Strings.Lookup(_titleCategory, title), Strings.Lookup(_messageCategory, message), buttons, content);
            await Execute.OnUIThreadAsync(() => _windowManager.ShowDialogAsync(viewModel));
            return viewModel.Result;
        }
    }
}
