using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;

namespace P1WindowsFoundation.UiMessageBox
{
    /// <summary>
    /// One message box: title, message or content, and the buttons of its button set.
    /// </summary>
    public class MessageBoxViewModel : Screen
    {
        public MessageBoxViewModel(string title, string message, MessageBoxButton buttons, object content)
        {
            DisplayName = title;
            Message = message;
            Buttons = buttons;
            MessageContent = content;
        }

        public string Message { get; }

        public MessageBoxButton Buttons { get; }

        public object MessageContent { get; }

        /// <summary>
        /// The button pressed; None when the box was closed without an answer.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public Task Ok()
        {
            return Answer(MessageBoxResult.OK, true);
        }

        public Task Yes()
        {
            return Answer(MessageBoxResult.Yes, true);
        }

        public Task No()
        {
            return Answer(MessageBoxResult.No, false);
        }

        private Task Answer(MessageBoxResult result, bool dialogResult)
        {
            Result = result;
            return TryCloseAsync(dialogResult);
        }
    }
}
